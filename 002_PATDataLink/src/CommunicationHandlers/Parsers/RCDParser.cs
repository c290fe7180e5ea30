/*
 * Decodes meter byte frames from RCD and RCD IEC procedures into lists of Result values and check
 * error codes. Two predicates classify a frame by length and CRC: 4 bytes for status, 26 for
 * measurement. The status parsers unpack packed bit fields, the UbRe parsers read a 4-byte float,
 * the IaTa parsers read two 16-bit little-endian counts, and the init-error parsers map a single
 * code byte. The IEC region repeats the same layouts but tags results with RCDIEC_ parameters and
 * error members. Only the status parsers recheck the CRC; the other parsers expect the caller to
 * pass a long enough array.
 */
using System;
using System.Collections.Generic;
using PATDataLink.CommunicationHandlers.EventArgsHandlers;
using PATDataLink.CommunicationHandlers.Procedures;
using PATDataLink.CycleRedundancyCheck;

namespace PATDataLink.CommunicationHandlers.Parsers {
    /// <summary>
    /// Holds no state, so one instance can serve every call.
    /// </summary>
    internal class RCDParser {
        public RCDParser() {
        }

        /// <summary>
        /// Length is tested first, so a frame of any other length is rejected without a CRC pass. A
        /// 4-byte frame passes only if CRC.Check accepts it.
        /// </summary>
        public bool IsRCDStatusResponse(byte[] data) {
            if (data.Length != 4)
                return false;

            if (CRC.Check(data)) {
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Same test as IsRCDStatusResponse, applied to 26-byte frames; no frame can satisfy both,
        /// since the lengths differ.
        /// </summary>
        public bool IsMeasurementResponse(byte[] data) {
            if (data.Length != 26)
                return false;

            if (CRC.Check(data)) {
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when CRC.Check fails, so callers should classify the
        /// frame with IsRCDStatusResponse first. After the check, only bytes 0 and 1 are read.
        /// </summary>
        public List<Result> ParseRCDStatusResponse(byte[] data) {
            if (!CRC.Check(data))
                throw new InvalidOperationException();

            List<Result> procedureResult = new List<Result>();

            // Example: data[0] = 0xA3 (1010 0011) gives flag 1, meter mode (0x20 >> 5) = 1 and
            // measurement type 3, with bit 4 never read. data[1] = 0x52 gives status error 5 and
            // process status 2.
            int IsNewMeasurementAvailable = (data[0] & 0b10000000) >> 7;
            int MeterModeInt = (data[0] & 0b01100000) >> 5;
            int MeasurementTypeInt = data[0] & 0b00001111;
            int StatusErrorInt = (data[1] & 0b11110000) >> 4;
            int ProcessStatusInt = data[1] & 0b00001111;

            bool IsNewMeasurementAvailableBool;
            if (IsNewMeasurementAvailable == 1)
                IsNewMeasurementAvailableBool = true;
            else
                IsNewMeasurementAvailableBool = false;

            procedureResult.Add(new Result(Parameter.Status_IsNewMeasurementAvailable, ResultType.Bool, UnitType.NoUnit, IsNewMeasurementAvailableBool));
            // Casting an int to an enum does not validate it, so a meter mode of 0 to 3 or a
            // measurement type of 0 to 15 with no defined member passes through as a bare number.
            procedureResult.Add(new Result(Parameter.Status_MeterMode, ResultType.MeterMode, UnitType.NoUnit, (CommunicationHandler.MeterMode)MeterModeInt));
            procedureResult.Add(new Result(Parameter.Status_MeasurementType, ResultType.MeasurementType, UnitType.NoUnit, (CommunicationHandler.MeasurementType)MeasurementTypeInt));
            procedureResult.Add(new Result(Parameter.Status_ProcessStatus, ResultType.Int, UnitType.NoUnit, ProcessStatusInt));
            // Results always come out in the same order: flag, mode, type, process status, then
            // status error. The status error stays a raw int rather than a ProcedureErrorType.
            procedureResult.Add(new Result(Parameter.RCD_StatusError, ResultType.Int, UnitType.NoUnit, StatusErrorInt));

            return procedureResult;
        }

        /// <summary>
        /// Makes no CRC or length check and reads bytes 0 to 3, so the caller must pass at least
        /// four bytes.
        /// </summary>
        public List<Result> ParseUbReMeasurementResponse(byte[] data) {
            List<Result> procedureResult = new List<Result>();
            byte[] floatBytes = new byte[4];
            float REUncorrected;

            floatBytes[0] = data[0];
            floatBytes[1] = data[1];
            floatBytes[2] = data[2];
            floatBytes[3] = data[3];

            // BitConverter uses the machine's byte order, so on a little-endian host data[0] is
            // the least significant byte of the IEEE 754 single.
            REUncorrected = System.BitConverter.ToSingle(floatBytes, 0);

            procedureResult.Add(new Result(Parameter.RCD_REUncorrected, ResultType.Float, UnitType.Ω, REUncorrected));

            return procedureResult;
        }

        public List<Result> ParseIaTaMeasurementResponse(byte[] data) {
            List<Result> procedureResult = new List<Result>();
            float IaPeak = 0;
            float Ta = 0;

            // When both bytes equal 238, the result is positive infinity. Otherwise the two bytes
            // form a little-endian unsigned count computed in int, so it reaches at most 65535
            // without overflow and scales to 0 to 6.5535 A. Example: data[4] = 16 and data[5] = 39
            // give 16 + 39 * 256 = 10000, which is 1.0 A.
            if (data[4] == 238 && data[5] == 238)
                IaPeak = float.PositiveInfinity;
            else
                IaPeak = Convert.ToSingle(Convert.ToInt16(data[4]) + Convert.ToInt16(data[5]) * 256) / 10000; //[A]

            // Ta uses bytes 6 and 7 with the same layout, 238 check and 1/10000 scale, giving
            // seconds. For example, 0xE8 then 0x03 gives 1000, which is 0.1 s.
            if (data[6] == 238 && data[7] == 238)
                Ta = float.PositiveInfinity;
            else
                Ta = Convert.ToSingle(Convert.ToInt16(data[6]) + Convert.ToInt16(data[7]) * 256) / 10000;    //[s]

            procedureResult.Add(new Result(Parameter.RCD_IA, ResultType.Float, UnitType.A, IaPeak));
            procedureResult.Add(new Result(Parameter.RCD_TA, ResultType.Float, UnitType.s, Ta));

            return procedureResult;
        }

        /// <summary>
        /// Reads only data[0], with no CRC check. Codes 0, 2, 3, 4, 7, 8 and 9 map to their
        /// CheckError members, and every other byte value yields RCD_CheckError_Unknown.
        /// </summary>
        public ProcedureErrorEventArgs.ProcedureErrorType ParseRCDInitError(byte[] data) {
            byte errorCode = data[0];
            switch (errorCode) {
                case 0:
                    return ProcedureErrorEventArgs.ProcedureErrorType.RCD_CheckError0_NoErrors;
                case 2:
                    return ProcedureErrorEventArgs.ProcedureErrorType.RCD_CheckError2_ULNInvalid;
                case 3:
                    return ProcedureErrorEventArgs.ProcedureErrorType.RCD_CheckError3_fInvalid;
                case 4:
                    return ProcedureErrorEventArgs.ProcedureErrorType.RCD_CheckError4_UNPEInvalid;
                case 7:
                    return ProcedureErrorEventArgs.ProcedureErrorType.RCD_CheckError7_ULPEInvalid;
                case 8:
                    return ProcedureErrorEventArgs.ProcedureErrorType.RCD_CheckError8_Overheated;
                case 9:
                    return ProcedureErrorEventArgs.ProcedureErrorType.RCD_CheckError9_NetworkError;
                default:
                    return ProcedureErrorEventArgs.ProcedureErrorType.RCD_CheckError_Unknown;
            }
        }

        #region IEC

        /// <summary>
        /// Same bit layout and CRC rule as ParseRCDStatusResponse; only the last result uses
        /// RCDIEC_StatusError instead of RCD_StatusError.
        /// </summary>
        public List<Result> ParseRCDIECStatusResponse(byte[] data) {
            if (!CRC.Check(data))
                throw new InvalidOperationException();

            List<Result> procedureResult = new List<Result>();

            int IsNewMeasurementAvailable = (data[0] & 0b10000000) >> 7;
            int MeterModeInt = (data[0] & 0b01100000) >> 5;
            int MeasurementTypeInt = data[0] & 0b00001111;
            int StatusErrorInt = (data[1] & 0b11110000) >> 4;
            int ProcessStatusInt = data[1] & 0b00001111;

            bool IsNewMeasurementAvailableBool;
            if (IsNewMeasurementAvailable == 1)
                IsNewMeasurementAvailableBool = true;
            else
                IsNewMeasurementAvailableBool = false;

            procedureResult.Add(new Result(Parameter.Status_IsNewMeasurementAvailable, ResultType.Bool, UnitType.NoUnit, IsNewMeasurementAvailableBool));
            procedureResult.Add(new Result(Parameter.Status_MeterMode, ResultType.MeterMode, UnitType.NoUnit, (CommunicationHandler.MeterMode)MeterModeInt));
            procedureResult.Add(new Result(Parameter.Status_MeasurementType, ResultType.MeasurementType, UnitType.NoUnit, (CommunicationHandler.MeasurementType)MeasurementTypeInt));
            procedureResult.Add(new Result(Parameter.Status_ProcessStatus, ResultType.Int, UnitType.NoUnit, ProcessStatusInt));
            procedureResult.Add(new Result(Parameter.RCDIEC_StatusError, ResultType.Int, UnitType.NoUnit, StatusErrorInt));

            return procedureResult;
        }

        /// <summary>
        /// Same 4-byte float decoding and precondition as ParseUbReMeasurementResponse, tagged with
        /// RCDIEC_REUncorrected.
        /// </summary>
        public List<Result> ParseUbReIECMeasurementResponse(byte[] data) {
            List<Result> procedureResult = new List<Result>();
            byte[] floatBytes = new byte[4];
            float REUncorrected;

            floatBytes[0] = data[0];
            floatBytes[1] = data[1];
            floatBytes[2] = data[2];
            floatBytes[3] = data[3];

            REUncorrected = System.BitConverter.ToSingle(floatBytes, 0);

            procedureResult.Add(new Result(Parameter.RCDIEC_REUncorrected, ResultType.Float, UnitType.Ω, REUncorrected));

            return procedureResult;
        }

        /// <summary>
        /// Same byte positions, 238 check and scaling as ParseIaTaMeasurementResponse; the results
        /// use the RCDIEC_IA and RCDIEC_TA parameters.
        /// </summary>
        public List<Result> ParseIaTaIECMeasurementResponse(byte[] data) {
            List<Result> procedureResult = new List<Result>();
            float IaPeak = 0;
            float Ta = 0;

            if (data[4] == 238 && data[5] == 238)
                IaPeak = float.PositiveInfinity;
            else
                IaPeak = Convert.ToSingle(Convert.ToInt16(data[4]) + Convert.ToInt16(data[5]) * 256) / 10000; //[A]

            if (data[6] == 238 && data[7] == 238)
                Ta = float.PositiveInfinity;
            else
                Ta = Convert.ToSingle(Convert.ToInt16(data[6]) + Convert.ToInt16(data[7]) * 256) / 10000;    //[s]

            procedureResult.Add(new Result(Parameter.RCDIEC_IA, ResultType.Float, UnitType.A, IaPeak));
            procedureResult.Add(new Result(Parameter.RCDIEC_TA, ResultType.Float, UnitType.s, Ta));

            return procedureResult;
        }

        /// <summary>
        /// Same code table as ParseRCDInitError but returning RCDIEC_ members; unlisted codes give
        /// RCDIEC_CheckError_Unknown.
        /// </summary>
        public ProcedureErrorEventArgs.ProcedureErrorType ParseRCDIECInitError(byte[] data) {
            byte errorCode = data[0];
            switch (errorCode) {
                case 0:
                    return ProcedureErrorEventArgs.ProcedureErrorType.RCDIEC_CheckError0_NoErrors;
                case 2:
                    return ProcedureErrorEventArgs.ProcedureErrorType.RCDIEC_CheckError2_ULNInvalid;
                case 3:
                    return ProcedureErrorEventArgs.ProcedureErrorType.RCDIEC_CheckError3_fInvalid;
                case 4:
                    return ProcedureErrorEventArgs.ProcedureErrorType.RCDIEC_CheckError4_UNPEInvalid;
                case 7:
                    return ProcedureErrorEventArgs.ProcedureErrorType.RCDIEC_CheckError7_ULPEInvalid;
                case 8:
                    return ProcedureErrorEventArgs.ProcedureErrorType.RCDIEC_CheckError8_Overheated;
                case 9:
                    return ProcedureErrorEventArgs.ProcedureErrorType.RCDIEC_CheckError9_NetworkError;
                default:
                    return ProcedureErrorEventArgs.ProcedureErrorType.RCDIEC_CheckError_Unknown;
            }
        }

        #endregion
    }
}
