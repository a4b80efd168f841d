/*
 * Keeps a list of group-to-nickname pairs and gives the display nickname for a group. When a group
 * has no pair, its own ToString text is used.
 */
using System.Collections.Generic;
using System.Linq;

namespace TordeZo.BuildingAcoustics.Core
{
    public class Mapping
    {
        public List<GroupNickname> List { get; set; } = new List<GroupNickname>();

        public static Mapping CreateDefault()
        {
            var mapping = new Mapping();
            foreach (var group in Groups.Mapped)
            {
                mapping.List.Add(new GroupNickname(group, group.ToString()));
            }
            return mapping;
        }

        public void CopyFrom(Mapping mapping)
        {
            if(mapping == null)
            {
                // Null input resets the list to the defaults instead of keeping the current
                // nicknames.
                List.Clear();
                List.AddRange(CreateDefault().List);
            }
            else
            {
                // Only groups already in this list get their nickname updated; groups found only
                // in the source are not added.
                foreach (var groupNickname in mapping.List)
                {
                    var m = List.FirstOrDefault(x => x.Group == groupNickname.Group);
                    if (m != null)
                        m.Nickname = groupNickname.Nickname;
                }
            }
        }

        public string GetNickname(Group group)
        {
            var m = List.FirstOrDefault(x => x.Group == group);
            return m != null ? m.Nickname : group.ToString();
        }
    }
}
