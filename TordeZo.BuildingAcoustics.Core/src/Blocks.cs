using System;
using System.Collections.Generic;
using System.Linq;

namespace TordeZo.BuildingAcoustics.Core
{
    public static class Blocks
    {
        public static readonly Block NonAssigned = new Block(Group.NA, 0);

        /// <summary>
        /// Blocks imported from another project, each of a group of its own.
        /// </summary>
        public static readonly Block AirborneDifference = new Block(Group.D, 0);
        public static readonly Block ReferenceLevel = new Block(Group.LnComma0, 0);
        public static readonly Block ReferenceLiCommaFmax = new Block(Group.LiCommaFmaxComma0, 0);
        public static readonly Block ReferenceRPrimemax = new Block(Group.RPrimemax, 0);
        public static readonly Block ReferenceRPrimeF = new Block(Group.RPrimeF, 0);
        public static readonly Block ReferenceDnCommaeCommaF = new Block(Group.DnCommaeCommaF, 0);
        public static readonly Block ReferenceRPrime = new Block(Group.RPrimeM, 0);

        /// <summary>
        /// The blocks a measurement can be assigned to under the last settings given to
        /// RefreshAssignable. Higher positions come first and BC2 before C2, so that no file prefix
        /// is matched inside a longer one.
        /// </summary>
        public static List<Block> Assignable { get; private set; } = new List<Block>();

        public static void RefreshAssignable(int positions, StandardFamily family, StandardPart part, SoundSource source, MeasurementMethod method, double sourceRoomVolume, double receivingRoomVolume, Unit unit = Unit.Meters)
        {
            var corner = family.SupportsCorner(part, source, method);
            var descending = Enumerable.Range(1, Math.Max(positions, 0)).Reverse().ToList();
            var list = new List<Block>();

            if (part != StandardPart.Impact)
                list.AddRange(descending.Select(pos => new Block(Group.L1, pos)));
            else if (family == StandardFamily.Din4109)
                list.Add(new Block(Group.L1, 0));

            list.AddRange(descending.Select(pos => new Block(Group.L2, pos)));

            if (corner && part != StandardPart.Impact && Units.ToCubicMeters(unit, sourceRoomVolume) < 24.5)
                list.AddRange(descending.Select(pos => new Block(Group.C1, pos)));

            if (corner && Units.ToCubicMeters(unit, receivingRoomVolume) < 24.5)
            {
                list.Add(new Block(Group.BC2, 0));
                list.AddRange(descending.Select(pos => new Block(Group.C2, pos)));
            }

            list.Add(new Block(Group.B2, 0));
            list.Add(new Block(Group.T2, 0));
            Assignable = list;
        }
    }
}
