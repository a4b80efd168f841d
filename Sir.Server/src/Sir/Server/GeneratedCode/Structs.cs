/*
 * Declares fixed-size data containers for a calculation setup, per-measurement averages,
 * calculation results, byte strings and round-trip timing stamps. Each nested class pairs a static
 * Size byte count with an _SData struct, and a public SData field holds one instance. Where _SData
 * has a parameterless constructor, it allocates every array at its fixed length and sets the
 * scalars. The composite sizes come from their parts: measurement data is Count() times the
 * 88-byte average, and the results block is four 244-byte results.
 */
using System;


using Sir.Server.GeneratedCode;
using Sir.Server.GeneratedCode.Enums;

namespace Sir.Server.GeneratedCode
{
    public class Structs
    {
        public Structs()
        {
        }

        /// <summary>
        /// Size is a hand-kept constant of 48 and is not computed from the fields, so adding or
        /// resizing a field leaves it unchanged.
        /// </summary>
        public class CDotNetSvrSIRCalcSetup
        {
            public static int Size
            {
                get
                {
                    return 48;
                }
            }

            /// <summary>
            /// This struct has no constructor, so every field starts at zero, and each enum field
            /// starts at its underlying value 0.
            /// </summary>
            public struct _SData
            {
                public CSiStandard.Enum Standard;
                public CSiPartitionType.Enum PartitionType;
                public CSiImpactSource.Enum ImpactSource;
                public CSiFacadeMethod.Enum FacadeMethod;
                public CTwelfthSpectrumOctRes.Enum OctaveResolution;
                public float SourceRoomVolume;
                public float ReceiveRoomVolume;
                public float PartitionAreaSize;
                public CRT60TMeas.Enum RtType;
                public UInt32 StartBandIndex;
                public UInt32 StopBandIndex;
                public CNumOfSpeakerPositions.Enum NumSpeakerPos;
            }

            /// <summary>
            /// SData is a field holding a struct, so setup.SData.Standard = x changes it in place,
            /// but copying SData to a local and editing the local leaves the object unchanged.
            /// </summary>
            public _SData SData;


        };

        public class CDotNetSvrSIRMeasAverage
        {
            public static int Size
            {
                get
                {
                    return 88;
                }
            }

            public struct _SData
            {
                public CSiBaseMeasurement.Enum MeasurementType;
                public float[] MeasurementValues;

                /// <summary>
                /// Sets the type to OFF and allocates 21 zeroed values; the length 21 is a literal
                /// repeated in the result arrays below.
                /// </summary>
                public _SData()
                {
                    MeasurementType = CSiBaseMeasurement.Enum.OFF;

                    MeasurementValues = new float[21];
                    for (int i = 0; i < 21; i++)
                    {
                        MeasurementValues[i] = 0;
                    }
                }
            }

            public _SData SData = new _SData();
        };

        public class CDotNetSvrSIRMeasData
        {
            /// <summary>
            /// GetNames returns one entry per named constant, so the count is the number of names
            /// less one; an enum with 5 names gives 4.
            /// </summary>
            public static int Count()
            {
                return System.Enum.GetNames(typeof(CSiBaseMeasurement.Enum)).Length - 1;
            }

            public static int Size
            {
                get
                {
                    // With Count() at 4, Size is 4 × 88 = 352 bytes.
                    return Count() * CDotNetSvrSIRMeasAverage.Size;
                }
            }

            public struct _SData
            {
                public CDotNetSvrSIRMeasAverage._SData[] MeasurementAverages;

                public _SData()
                {
                    // Creating an array does not run _SData's constructor, so each element starts
                    // with MeasurementValues null and MeasurementType at the enum's zero value
                    // until an element is assigned.
                    MeasurementAverages = new CDotNetSvrSIRMeasAverage._SData[CDotNetSvrSIRMeasData.Count()];
                }
            }

            public _SData SData = new _SData();
        };

        public class CDotNetSvrSIRCalcResult
        {
            public static int Size
            {
                get
                {
                    return 244;
                }
            }

            public struct _SData
            {
                public float[] Results;
                public float[] ShiftedReference;

                public float Rating;
                public int[] SpectrumAdaptionTermsValues;
                public CSiSpectrumAdaptionTerms.Enum[] SpectrumAdaptionTermsTypes;
                public int SpectrumAdaptionTermsCount;

                public CSiTopMenuSelect.Enum ResultType;

                /// <summary>
                /// Results and ShiftedReference get 21 slots each and both adaption-term arrays get
                /// 8; a newly created array already holds zeros. SpectrumAdaptionTermsCount starts
                /// at 0.
                /// </summary>
                public _SData()
                {
                    Results = new float[21];
                    Results.Initialize();

                    ShiftedReference = new float[21];
                    ShiftedReference.Initialize();

                    Rating = 0;
                    SpectrumAdaptionTermsValues = new int[8];
                    SpectrumAdaptionTermsValues.Initialize();
                    SpectrumAdaptionTermsTypes = new CSiSpectrumAdaptionTerms.Enum[8];
                    SpectrumAdaptionTermsTypes.Initialize();
                    SpectrumAdaptionTermsCount = 0;

                    ResultType = CSiTopMenuSelect.Enum.SETTINGS;
                }
            }

            public _SData SData = new _SData();
        };

        public class CDotNetSvrSIRCalcResults
        {
            public static int Size
            {
                get
                {
                    // Four results of 244 bytes give 976.
                    return 4 * CDotNetSvrSIRCalcResult.Size;
                }
            }

            public struct _SData
            {
                public CDotNetSvrSIRCalcResult._SData[] FullResults;

                public _SData()
                {
                    // As with the measurement averages, the four elements are not constructed, so
                    // their arrays stay null until each element is assigned.
                    FullResults = new CDotNetSvrSIRCalcResult._SData[4];
                }
            }

            public _SData SData = new _SData();
        }

        public class CString
        {
            public static int Size
            {
                get
                {
                    return 116;
                }
            }

            public struct _SData
            {
                public byte[] String;

                public _SData()
                {
                    // Size and the buffer length are both 116 and must change together.
                    String = new byte[116];
                    for (int i = 0; i < 116; i++)
                    {
                        String[i] = 0;
                    }
                }
            }

            public _SData SData = new _SData();
        }

        public class CLongString
        {
            public static int Size
            {
                get
                {
                    return 500;
                }
            }

            public struct _SData
            {
                public byte[] String;

                public _SData()
                {
                    String = new byte[500];
                    for (int i = 0; i < 500; i++)
                    {
                        String[i] = 0;
                    }
                }
            }

            public _SData SData = new _SData();
        }

        public class CRoundtripTiming
        {
            public static int Size
            {
                get
                {
                    // 136 is 4 bytes for each of the two ints plus 16 × 8 bytes for the Int64
                    // stamps.
                    return 136;
                }
            }

            public struct _SData
            {
                public int i32QueryCount;
                public int i32Alignment;
                public Int64[] i64TimeStamp;

                public _SData()
                {
                    i32QueryCount = 0;
                    i32Alignment = 0;
                    i64TimeStamp = new Int64[16];
                    for (int i = 0; i < 16; i++)
                    {
                        i64TimeStamp[i] = 0;
                    }
                }
            }

            public _SData SData = new _SData();
        }
    }
}
