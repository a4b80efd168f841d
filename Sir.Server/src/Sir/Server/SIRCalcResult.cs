using System;
using System.Collections.Generic;
using System.Text;
using static Sir.Server.GeneratedCode.Structs;
using Sir.Server.GeneratedCode.Enums;

namespace Sir.Server
{
    /// <summary>
    /// Holds one calculation result and serialises it for the client. ResultType SETTINGS marks
    /// that no result is present.
    /// </summary>
    internal class SIRCalcResult
    {
        //Type of currently displayed Results, or SETTINGS in case of no results
        CDotNetSvrSIRCalcResult _result;

        internal float[] Results
        {
            get => _result.SData.Results;
            set => _result.SData.Results = value;
        }

        internal float[] ShiftedReference
        {
            get => _result.SData.ShiftedReference;
            set => _result.SData.ShiftedReference = value;
        }

        internal float Rating
        {
            get => _result.SData.Rating;
            set => _result.SData.Rating = value;
        }

        internal int[] SpectrumAdaptionTermsValues
        {
            get => _result.SData.SpectrumAdaptionTermsValues;
            set => _result.SData.SpectrumAdaptionTermsValues = value;
        }

        internal CSiSpectrumAdaptionTerms.Enum[] SpectrumAdaptionTermsTypes
        {
            get => _result.SData.SpectrumAdaptionTermsTypes;
            set => _result.SData.SpectrumAdaptionTermsTypes = value;
        }

        internal int SpectrumAdaptionTermsCount
        {
            get => _result.SData.SpectrumAdaptionTermsCount;
            set => _result.SData.SpectrumAdaptionTermsCount = value;
        }

        internal CSiTopMenuSelect.Enum ResultType
        {
            get => _result.SData.ResultType;
            set => _result.SData.ResultType = value;
        }

        public SIRCalcResult()
        {
            _result = new CDotNetSvrSIRCalcResult();
            Clear();
        }

        internal CDotNetSvrSIRCalcResult Result { get => _result; set => _result = value; }

        /// <summary>
        /// Only ResultType is checked, so band arrays that still hold values count as empty once
        /// the type is SETTINGS.
        /// </summary>
        internal bool IsEmpty { get => _result.SData.ResultType == CSiTopMenuSelect.Enum.SETTINGS; }

        /// <summary>
        /// Resets to the no-result state. It assumes the band arrays hold at least 21 entries and
        /// the adaptation-term arrays at least 8.
        /// </summary>
        internal void Clear()
        {
            _result.SData.ResultType = CSiTopMenuSelect.Enum.SETTINGS;
            for (int i = 0; i < 21; i++)
            {
                //Sets all value elements to -0 (informs client that there is no value
                //for that element (range 50 -3350 hz). -0 is used instead of NAN values
                //because CMS does not support processing of NAN values.
                _result.SData.Results[i] = -0.0F;
                _result.SData.ShiftedReference[i] = -0.0F;
            }

            // Rating uses the same -0 "no value" marker as the band values.
            _result.SData.Rating = -0.0F; //See fix 'sync0040/.../spcad/server_slm:fixDev_CAD'
            for (int i = 0; i < 8; i++)
            {
                // Adaptation terms with type OFF and value 0 are how the client sees an unused
                // slot.
                _result.SData.SpectrumAdaptionTermsValues[i] = 0;
                _result.SData.SpectrumAdaptionTermsTypes[i] = CSiSpectrumAdaptionTerms.Enum.OFF;
            }

            _result.SData.SpectrumAdaptionTermsCount = 0;
        } // internal void Clear()

        /**
         * \brief   Stores values in buffer position offset...offset+Size-1
         * \param   buffer Byte array
         * \param   offset Index to first element in byte array to be used for storage
         * \return  True if everything ok, false if runtime error occured (see console output).
         */
        internal bool ToBuffer(Byte[] buffer, ref int offset)
        {
            // Any exception is logged and reported as false. Offset may already have moved past
            // part of a write when that happens.
            try
            {
                // The bound check relies on Size matching the bytes written below: 21*4 + 21*4 + 4
                // + 8*4 + 8*4 + 4 + 4 = 244. Changing the write sequence means
                // CDotNetSvrSIRCalcResult.Size must change with it.
                if (
                    (buffer == null)
                    || ((buffer.Length - offset) < SIRCalcResult.Size))
                    return false;

                // Offset is advanced by reference so that the caller can pack further data
                // directly after this record.
                for (int k = 0; k < 21; k++)
                { //-- Save current Results
                    (BitConverter.GetBytes(Single.IsNaN(Results[k]) ? -0.0F : Results[k])).CopyTo(buffer, offset); offset += sizeof(float);
                }
                //convert and copy ShiftedReference values to byte array with offset
                for (int k = 0; k < 21; k++) //Save current ShiftedReference
                {
                    (BitConverter.GetBytes(Single.IsNaN(ShiftedReference[k]) ? -0.0F : ShiftedReference[k])).CopyTo(buffer, offset); offset += sizeof(float);
                }
                (BitConverter.GetBytes(Single.IsNaN(Rating) ? -0.0F : Rating)).CopyTo(buffer, offset); offset += sizeof(float);
                for (int k = 0; k < 8; k++)
                {//Save current SpectrumAdaptationTerms
                    (BitConverter.GetBytes(Single.IsNaN(SpectrumAdaptionTermsValues[k]) ? 0 : SpectrumAdaptionTermsValues[k])).CopyTo(buffer, offset); offset += sizeof(int);
                }
                // The enum values are sent as their raw unsigned numbers, so renumbering
                // CSiSpectrumAdaptionTerms changes what the client decodes.
                for (int k = 0; k < 8; k++)
                {   //-- Save current SpectrumAdaptionTerms types
                    (BitConverter.GetBytes((UInt32)SpectrumAdaptionTermsTypes[k])).CopyTo(buffer, offset); offset += sizeof(UInt32);
                }
                //Save current SpectrumAdaptationTerms count
                (BitConverter.GetBytes(SpectrumAdaptionTermsCount)).CopyTo(buffer, offset); offset += sizeof(int);
                //-- Save current result type
                (BitConverter.GetBytes((Int32)(ResultType))).CopyTo(buffer, offset); offset += sizeof(Int32);
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("SIRCalcResult.ToBuffer: " + e.Message);
                return false;
            }
        }//internal bool ToBuffer(Byte[] buffer, ref int offset)

        static int Size { get => CDotNetSvrSIRCalcResult.Size; }

    } // class SIRCalcResult
} // namespace Sir.Server
