/*
 * Pairs a measurement group with an editable nickname and a fixed, localized description.
 */
using TordeZo.BuildingAcoustics.Core.Mvvm;

namespace TordeZo.BuildingAcoustics.Core;

public class GroupNickname : BindableBase
{
    public Group Group { get; }

    private string _nickname;
    public string Nickname
    {
        get => _nickname;
        set => SetProperty(ref _nickname, value);
    }

    public string Description { get; }

    public GroupNickname(Group group, string nickname)
    {
        Group = group;
        // Goes through the setter, so SetProperty runs during construction.
        Nickname = nickname;
        // Seven groups get a resource text; any other group falls back to its enum name.
        Description = group switch
        {
            Group.L1 => Properties.Resources.Enum_Group_L1,
            Group.L2 => Properties.Resources.Enum_Group_L2,
            Group.B2 => Properties.Resources.Enum_Group_B2,
            Group.T2 => Properties.Resources.Enum_Group_T2,
            Group.C1 => Properties.Resources.Enum_Group_C1,
            Group.C2 => Properties.Resources.Enum_Group_C2,
            Group.BC2 => Properties.Resources.Enum_Group_BC2,
            _ => group.ToString()
        };
    }

}
