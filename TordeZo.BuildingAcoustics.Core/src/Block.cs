/*
 * Identifies a measurement or result block by group and position, and derives its plot colour,
 * display name and file prefix from them. The file-based constructor classifies an imported file.
 * Files that are not third-octave become NA, RT60 files become T2, and others take the first
 * assignable block whose prefix occurs in the file name. Otherwise the block stays NA.
 */
using OxyPlot;

namespace TordeZo.BuildingAcoustics.Core
{
    public class Block
    {
        public Group Group { get; }
        public int Position { get; }
        public OxyColor Color => GetColor();

        public Block(Group group, int position = 0)
        {
            Group = group;
            Position = position;
        }

        /// <summary>
        /// Matching is by substring and the first hit wins. When two prefixes both occur in a name,
        /// the order of Blocks.Assignable decides which block is chosen.
        /// </summary>
        public Block(bool isRt60, bool is1ThirdOctave, string filename, Mapping mapping)
        {
            Group = Group.NA;
            Position = 0;
            if (!is1ThirdOctave)
            {
                return;
            }

            if (isRt60)
            {
                Group = Group.T2;
                Position = 0;
                return;
            }

            foreach (var block in Blocks.Assignable)
            {
                if (filename.Contains(block.ToFilePrefix(mapping)))
                {
                    Group = block.Group;
                    Position = block.Position;
                    return;
                }
            }
        }

        private OxyColor GetColor()
        {
            switch (Group)
            {
                case Group.NA:
                    return OxyColors.Gray;

                case Group.L1:
                    // Position 0 and odd positions get the base colour, and even positions get the
                    // darker one; for example, positions 1 and 3 are red, and 2 and 4 are dark
                    // red.
                    return Position == 0 || Position % 2 == 1 ? OxyColors.Red : OxyColors.DarkRed;
                case Group.C1:
                    return Position == 0 || Position % 2 == 1 ? OxyColors.Orange : OxyColors.DarkGoldenrod;
                case Group.L2:
                    return Position == 0 || Position % 2 == 1 ? OxyColors.DodgerBlue : OxyColors.SlateBlue;
                case Group.C2:
                    return Position == 0 || Position % 2 == 1 ? OxyColors.DeepSkyBlue : OxyColors.CornflowerBlue;
                case Group.B2:
                    return OxyColors.Green;
                case Group.BC2:
                    return OxyColors.LimeGreen;
                case Group.T2:
                    return OxyColors.Magenta;
                case Group.D:
                    // D uses black for position 0, dark grey for odd positions and dim grey for
                    // even ones.
                    return Position == 0 ? OxyColors.Black : Position % 2 == 1 ? OxyColors.DarkGray : OxyColors.DimGray;

                // All result groups are drawn in black.
                case Group.DnT:
                case Group.Dn:
                case Group.RPrime:
                case Group.LPrimenT:
                case Group.LPrimen:
                case Group.NR:
                case Group.NNR:
                case Group.ATL:
                case Group.ISPL:
                case Group.ANISPL:
                case Group.RTNISPL:
                case Group.DlsComma2m:
                case Group.DlsComma2mComman:
                case Group.DlsComma2mCommanT:
                case Group.RPrime45Degree:
                case Group.OINR:
                case Group.AOITL:
                case Group.DnCommae:
                case Group.R:
                case Group.Ln:
                case Group.LPrimeiCommaFmaxCommaVCommaT:
                case Group.DeltaL:
                case Group.D2m:
                case Group.D2mComman:
                case Group.D2mCommanT:
                case Group.G:
                case Group.LiCommaFmax:
                case Group.DeltaLr:
                case Group.LnComma0:
                case Group.LiCommaFmaxComma0:
                case Group.LiCommaFmaxCommaVCommaT:
                case Group.LPrimeiCommaFmax:
                case Group.DnCommaeCommaM:
                case Group.RPrimemax:
                case Group.RPrimeF:
                case Group.DnCommaeCommaF:
                case Group.D45DegreeCommanT:
                case Group.RPrimeM:
                    return OxyColors.Black;
                default:
                    // Any group not listed throws, so a new Group value must be added here before
                    // its Color is read.
                    throw new System.ArgumentOutOfRangeException(nameof(Group), Group, null);
            }
        }

        public string GetName(Mapping mapping)
        {
            // Position 0 gives the nickname alone. Any other position appends " - " and the
            // number, for example " - 3", before Const.Prime is applied.
            return Const.Prime(mapping.GetNickname(Group) + (Position == 0 ? string.Empty : " - " + Position));
        }

        public string GetNameWithSubscript(Mapping mapping, int angle, MeasurementMethod measurementMethod)
        {
            // Groups without a subscript template fall back to the plain name, which ignores angle
            // and measurementMethod.
            if (!Groups.NamesWithSubscript.ContainsKey(Group))
            {
                return GetName(mapping);
            }

            return Const.SubstitutePlaceholder(Groups.NamesWithSubscript[Group], measurementMethod, angle);
        }

        /// <summary>
        /// Unlike GetName, the position is joined without spaces, for example "-2". This is the
        /// form that the file-based constructor searches for in file names.
        /// </summary>
        public string ToFilePrefix(Mapping mapping) => mapping.GetNickname(Group) + (Position == 0 ? string.Empty : "-" + Position);
    }
}
