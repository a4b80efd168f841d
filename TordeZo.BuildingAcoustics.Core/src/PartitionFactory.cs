/*
 * Chooses and builds the Partition subclass that matches a standard family, a standard part and,
 * for impact tests in some families, the chosen sound source. Before choosing, it converts both
 * room volumes and the common partition area from feet to metres when the settings use feet, so
 * every partition is built with metric geometry. Families that share the same handling are grouped
 * into combined cases, and each group accepts only the parts listed under it. Any family or part
 * that is not listed throws ArgumentOutOfRangeException, so no partition is returned for an
 * unsupported combination.
 */
using System;
using System.Collections.Generic;

namespace TordeZo.BuildingAcoustics.Core
{
    public static class PartitionFactory
    {
        public static long[] Timestamps { get; private set; } = new long[2];

        public static Partition CreatePartition(
            StandardFamily standardFamily,
            StandardPart standardPart,
            SoundSource soundSource,
            TestArrangement testArrangement,
            MeasurementMethod measurementMethod,
            List<Measurement> measurements,
            ProjectSettings settings,
            double receivingRoomVolume,
            double sourceRoomVolume,
            double areaOfCommonPartition,
            int angleOfIncidence)
        {
            // Writes the start time in Unix milliseconds into slot 0 of the static array shared by
            // all calls.
            Timestamps[0] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // A foot is 0.3048 m, cubed for volumes and squared for the area; for example, 1000
            // ft³ becomes about 28.3 m³.
            if (settings.Unit == Unit.Feet) {
                receivingRoomVolume *= Math.Pow(0.3048, 3);
                sourceRoomVolume *= Math.Pow(0.3048, 3);
                areaOfCommonPartition *= Math.Pow(0.3048, 2);
            }

            switch (standardFamily) {
                case StandardFamily.Iso16283:
                case StandardFamily.Sia181_2020:
                case StandardFamily.Nen5077:
                case StandardFamily.Gbt19889_2020:
                    switch (standardPart) {
                        case StandardPart.Impact:
                            // The rubber-ball class is chosen only when Standards allows it for
                            // this family and part and the ball is the selected source; every
                            // other source uses the regular impact class.
                            if (Standards.SupportsRubberBall(standardFamily, standardPart) && soundSource == SoundSource.RubberBall) {
                                return new Iso16283ImpactRubberBallPartition(settings, measurements, receivingRoomVolume, standardFamily);
                            }
                            return new Iso16283ImpactPartition(settings, measurements, receivingRoomVolume, standardFamily, true);
                        case StandardPart.Airborne:
                        // Facade shares the airborne class in this group, and the part is passed
                        // on to it.
                        case StandardPart.Facade:
                            return new Iso16283AirbornePartition(settings, measurements, areaOfCommonPartition, sourceRoomVolume, receivingRoomVolume, angleOfIncidence, measurementMethod, standardFamily, standardPart);
                        default:
                            throw new ArgumentOutOfRangeException(nameof(standardPart), standardPart, null);
                    }
                case StandardFamily.Iso140:
                case StandardFamily.Gbt19889:
                case StandardFamily.Sia181:
                case StandardFamily.Iso10140:
                    switch (standardPart) {
                        case StandardPart.Impact:
                            if (Standards.SupportsRubberBall(standardFamily, standardPart) && soundSource == SoundSource.RubberBall) {
                                return new Iso16283ImpactRubberBallPartition(settings, measurements, receivingRoomVolume, standardFamily);
                            }
                            return new Iso140ImpactPartition(settings, measurements, receivingRoomVolume, standardFamily);
                        case StandardPart.Airborne:
                            return new Iso140AirbornePartition(settings, measurements, areaOfCommonPartition, sourceRoomVolume, receivingRoomVolume, standardFamily, standardPart, testArrangement);
                        // In this group Facade goes to the DocE airborne class, and only the
                        // Iso140 airborne class receives the test arrangement.
                        case StandardPart.Facade:
                            return new DocEAirbornePartition(settings, measurements, areaOfCommonPartition, sourceRoomVolume, receivingRoomVolume, standardFamily, standardPart, measurementMethod);
                        default:
                            throw new ArgumentOutOfRangeException(nameof(standardPart), standardPart, null);
                    }
                // DocE has no Facade case, so Facade throws here.
                case StandardFamily.DocE:
                    switch (standardPart) {
                        case StandardPart.Impact:
                            return new Iso140ImpactPartition(settings, measurements, receivingRoomVolume, standardFamily);
                        case StandardPart.Airborne:
                            return new DocEAirbornePartition(settings, measurements, areaOfCommonPartition, sourceRoomVolume, receivingRoomVolume, standardFamily, standardPart, measurementMethod);
                        default:
                            throw new ArgumentOutOfRangeException(nameof(standardPart), standardPart, null);
                    }
                // The ASTM classes take no family argument, and impact has no rubber-ball branch.
                case StandardFamily.Astm:
                    switch (standardPart) {
                        case StandardPart.Impact:
                            return new AstmImpactPartition(settings, measurements, receivingRoomVolume);
                        case StandardPart.Airborne:
                        case StandardPart.Facade:
                            return new AstmAirbornePartition(settings, measurements, areaOfCommonPartition, sourceRoomVolume, receivingRoomVolume, angleOfIncidence, standardPart);
                        default:
                            throw new ArgumentOutOfRangeException(nameof(standardPart), standardPart, null);
                    }
                // Din4109 has its own impact class but uses the Iso16283 airborne class for both
                // airborne and facade.
                case StandardFamily.Din4109:
                    switch (standardPart) {
                        case StandardPart.Impact:
                            return new Din4109ImpactPartition(settings, measurements, receivingRoomVolume, standardFamily);
                        case StandardPart.Airborne:
                        case StandardPart.Facade:
                            return new Iso16283AirbornePartition(settings, measurements, areaOfCommonPartition, sourceRoomVolume, receivingRoomVolume, angleOfIncidence, measurementMethod, standardFamily, standardPart);
                        default:
                            throw new ArgumentOutOfRangeException(nameof(standardPart), standardPart, null);
                    }
                // BB93 has no Facade case, so Facade throws here.
                case StandardFamily.BB93:
                    switch (standardPart) {
                        case StandardPart.Impact:
                            return new Iso16283ImpactPartition(settings, measurements, receivingRoomVolume, standardFamily, true);
                        case StandardPart.Airborne:
                            return new Iso16283AirbornePartition(settings, measurements, areaOfCommonPartition, sourceRoomVolume, receivingRoomVolume, angleOfIncidence, measurementMethod, standardFamily, standardPart);
                        default:
                            throw new ArgumentOutOfRangeException(nameof(standardPart), standardPart, null);
                    }
                default:
                    throw new ArgumentOutOfRangeException(nameof(standardFamily), standardFamily, null);
            }
        }
    }
}
