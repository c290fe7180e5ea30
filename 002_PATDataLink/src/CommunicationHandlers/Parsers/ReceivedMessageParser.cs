/*
 * Turns raw byte frames from a serial link into lists of Result records, each carrying a parameter
 * tag, a value kind, a unit and the value. Two Parse overloads pick a private decoder: one by the
 * measurement type the caller says is active, after requiring exactly 26 bytes, and the other by a
 * static request type with no length check. Measurement decoders read consecutive 4-byte floats
 * starting at offset 0 and scale a few of them. The status, version, external and date/time
 * decoders instead unpack bit fields, single-byte characters, hex text and BCD digits. Two
 * predicates recognize acknowledge and negative acknowledge frames by their leading bytes, and
 * since the class keeps no fields, each call depends only on its arguments.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PATDataLink.CommunicationHandlers.EventArgsHandlers;


namespace PATDataLink.CommunicationHandlers.Parsers
{
    /// <summary>
    /// Declares no fields, so one instance can decode any number of frames and its methods need no
    /// particular call order.
    /// </summary>
    class ReceivedMessageParser
    {
        //Constructor
        public ReceivedMessageParser()
        {
        }

        #region "Public Methods"

        //--<summary>Parser according to current measurement type</summary>
        public List<Result> Parse(CommunicationHandler.MeasurementType measurementType, PATSerialPortFrameEventArgs args)
        {
            
            // if expected length not met, then return
            if (args.Data.Length !=26)
            {
                // A frame of any other length yields an empty list rather than an exception, so an
                // empty result marks a rejected frame; bytes 24 and 25 of an accepted frame are
                // not read by any measurement decoder below.
                return new List<Result>();
            }
            
            // The decoder is chosen from the caller's measurement type, not from anything in the
            // frame, so a 26-byte frame decoded under the wrong type still produces floats, only
            // tagged with the wrong parameters.
            switch (measurementType)
            {
                case CommunicationHandler.MeasurementType.RPE:
                    return ParseRPEMeasurementResult(args.Data);
                case CommunicationHandler.MeasurementType.RISO:
                    return ParseRISOMeasurementResult(args.Data);
                case CommunicationHandler.MeasurementType.ISUB:
                    return ParseISUBMeasurementResult(args.Data);
                case CommunicationHandler.MeasurementType.HV:
                    return ParseHVTestMeasurementResult(args.Data);
                case CommunicationHandler.MeasurementType.IDELTA:
                    return ParseIDELTAMeasurementResult(args.Data);
                case CommunicationHandler.MeasurementType.IPE:
                    return ParseIPEMeasurementResult(args.Data);
                case CommunicationHandler.MeasurementType.IT:
                    return ParseITMeasurementResult(args.Data);
                case CommunicationHandler.MeasurementType.S:
                    return ParseSMeasurementResult(args.Data);
                case CommunicationHandler.MeasurementType.RLN:
                    return ParseRLNMeasurementResult(args.Data);
                case CommunicationHandler.MeasurementType.IEC:
                    return ParseIECMeasurementResult(args.Data);
                case CommunicationHandler.MeasurementType.MonitorMode:
                    return ParseMonitorMeasurementResult(args.Data);
                default:
                    // Any measurement type without a case here, including an integer cast to the
                    // enum that matches no listed member, ends in a plain Exception with no
                    // message.
                    throw new Exception();
            }
        }

        //--<summary>Parser according to static request type</summary>
        public List<Result> Parse(StaticResultEventArgs.StaticResultType resultType, PATSerialPortFrameEventArgs args)
        {
            // Unlike the measurement overload this one checks no length; each decoder reads fixed
            // positions, so a frame shorter than 2 bytes for status, 6 for date/time or 23 for
            // version throws IndexOutOfRangeException, while external responses accept any length.
            switch (resultType)
            {
                case StaticResultEventArgs.StaticResultType.Version:
                    return ParseVersionRequest(args.Data);
                case StaticResultEventArgs.StaticResultType.Status:
                    return ParseStatusRequest(args.Data);
                case StaticResultEventArgs.StaticResultType.ExternalAdapter:
                    return ParseExternalResponse(args.Data);
                case StaticResultEventArgs.StaticResultType.DateTime:
                    return ParseDateTimeResponse(args.Data);
                default:
                    throw new Exception();
            }
        }

        //Check whether data is acknowledge frame
        public bool IsAcknowledge(byte[] data)
        {
            // Requires exactly three bytes with 0x06 first; the other two bytes are not inspected,
            // and a longer frame that starts with 0x06 returns false.
            if (data.Length == 3 && data[0] == 0x06)
            {
                return true;
            }
            return false;
        }

        //Check whether data is negative acknowledge frame
        public bool IsNotAcknowledge(byte[] data)
        {
            // The guard keeps the three indexed reads below in range, so frames shorter than three
            // bytes are never treated as negative acknowledges.
            if (data.Length < 3)
            {
                return false;
            }

            //real frame NACK
            if (data[0] == 0x21 && data[1] == 0x43 && data[2] == 0x34)
            {
                // Only the first three bytes are compared, so a frame of any length of three or
                // more that starts with this prefix counts as a negative acknowledge.
                return true;
            }

            return false;
        }
        #endregion


        #region "Private Methods"

        /// <summary>
        /// Reads three floats, at offsets 0, 4 and 8, and returns them in that order with ohm, volt
        /// and ampere units.
        /// </summary>
        private List<Result> ParseRPEMeasurementResult(byte[] data)
        {
            List<Result> results = new List<Result>();

            float rpe, u, i;

            // Each field is copied into its own 4-byte array and decoded by BitConverter.ToSingle,
            // which reads in the machine's byte order, so on a little-endian PC byte 0 is taken as
            // the least significant byte; every float field in this class uses the same
            // copy-and-decode pattern.
            byte[] rpeBytes = new byte[4];
            rpeBytes[0] = data[0];
            rpeBytes[1] = data[1];
            rpeBytes[2] = data[2];
            rpeBytes[3] = data[3];
            rpe = BitConverter.ToSingle(rpeBytes, 0);

            byte[] uBytes = new byte[4];
            uBytes[0] = data[4];
            uBytes[1] = data[5];
            uBytes[2] = data[6];
            uBytes[3] = data[7];
            u = BitConverter.ToSingle(uBytes, 0);

            byte[] iBytes = new byte[4];
            iBytes[0] = data[8];
            iBytes[1] = data[9];
            iBytes[2] = data[10];
            iBytes[3] = data[11];
            i = BitConverter.ToSingle(iBytes, 0);

            // Entries follow the frame order and each carries its Parameter tag, so consumers can
            // find a value either by position or by tag.
            results.Add(new Result(Parameter.RPE_RPE, ResultType.Float, UnitType.Ω, rpe));
            results.Add(new Result(Parameter.RPE_U, ResultType.Float, UnitType.V, u));
            results.Add(new Result(Parameter.RPE_I, ResultType.Float, UnitType.A, i));

            return results;
        }

        /// <summary>
        /// Same layout as the RPE decoder, three floats at offsets 0, 4 and 8 with ohm, volt and
        /// ampere units; only the Parameter tags differ.
        /// </summary>
        private List<Result> ParseRISOMeasurementResult(byte[] data)
        {
            List<Result> results = new List<Result>();

            float riso, uIso, iIso;

            byte[] risoBytes = new byte[4];
            risoBytes[0] = data[0];
            risoBytes[1] = data[1];
            risoBytes[2] = data[2];
            risoBytes[3] = data[3];
            riso = BitConverter.ToSingle(risoBytes, 0);

            byte[] uIsoBytes = new byte[4];
            uIsoBytes[0] = data[4];
            uIsoBytes[1] = data[5];
            uIsoBytes[2] = data[6];
            uIsoBytes[3] = data[7];
            uIso = BitConverter.ToSingle(uIsoBytes, 0);

            byte[] iIsoBytes = new byte[4];
            iIsoBytes[0] = data[8];
            iIsoBytes[1] = data[9];
            iIsoBytes[2] = data[10];
            iIsoBytes[3] = data[11];
            iIso = BitConverter.ToSingle(iIsoBytes, 0);

            results.Add(new Result(Parameter.RISO_RISO, ResultType.Float, UnitType.Ω, riso));
            results.Add(new Result(Parameter.RISO_UISO, ResultType.Float, UnitType.V, uIso));
            results.Add(new Result(Parameter.RISO_IISO, ResultType.Float, UnitType.A, iIso));

            return results;
        }

        /// <summary>
        /// Reads only two floats, at offsets 0 and 4; bytes 8 onward of the 26-byte frame are
        /// ignored.
        /// </summary>
        private List<Result> ParseISUBMeasurementResult(byte[] data)
        {
            List<Result> results = new List<Result>();

            float iSub, u;

            byte[] iSubBytes = new byte[4];
            iSubBytes[0] = data[0];
            iSubBytes[1] = data[1];
            iSubBytes[2] = data[2];
            iSubBytes[3] = data[3];
            iSub = BitConverter.ToSingle(iSubBytes, 0);

            byte[] uBytes = new byte[4];
            uBytes[0] = data[4];
            uBytes[1] = data[5];
            uBytes[2] = data[6];
            uBytes[3] = data[7];
            u = BitConverter.ToSingle(uBytes, 0);

            results.Add(new Result(Parameter.ISUB_ISUB, ResultType.Float, UnitType.A, iSub));
            results.Add(new Result(Parameter.ISUB_U, ResultType.Float, UnitType.V, u));

            return results;
        }

        /// <summary>
        /// Reads six floats covering bytes 0 through 23, the widest layout here along with the S
        /// decoder.
        /// </summary>
        private List<Result> ParseHVTestMeasurementResult(byte[] data)
        {
            List<Result> results = new List<Result>();

            float uMax, u, iLeak, uLn, uPri, pwm;

            byte[] uMaxBytes = new byte[4];
            uMaxBytes[0] = data[0];
            uMaxBytes[1] = data[1];
            uMaxBytes[2] = data[2];
            uMaxBytes[3] = data[3];
            uMax = BitConverter.ToSingle(uMaxBytes, 0);

            byte[] uBytes = new byte[4];
            uBytes[0] = data[4];
            uBytes[1] = data[5];
            uBytes[2] = data[6];
            uBytes[3] = data[7];
            u = BitConverter.ToSingle(uBytes, 0);

            byte[] iLeakBytes = new byte[4];
            iLeakBytes[0] = data[8];
            iLeakBytes[1] = data[9];
            iLeakBytes[2] = data[10];
            iLeakBytes[3] = data[11];
            iLeak = BitConverter.ToSingle(iLeakBytes, 0);

            byte[] uLnBytes = new byte[4];
            uLnBytes[0] = data[12];
            uLnBytes[1] = data[13];
            uLnBytes[2] = data[14];
            uLnBytes[3] = data[15];
            uLn = BitConverter.ToSingle(uLnBytes, 0);

            byte[] uPriBytes = new byte[4];
            uPriBytes[0] = data[16];
            uPriBytes[1] = data[17];
            uPriBytes[2] = data[18];
            uPriBytes[3] = data[19];
            uPri = BitConverter.ToSingle(uPriBytes, 0);

            byte[] pwmBytes = new byte[4];
            pwmBytes[0] = data[20];
            pwmBytes[1] = data[21];
            pwmBytes[2] = data[22];
            pwmBytes[3] = data[23];
            pwm = BitConverter.ToSingle(pwmBytes, 0);
            // The sixth field is divided by 100 before storage and reported without a unit, so a
            // raw 50.0 becomes 0.5; no other field in this decoder is scaled.
            pwm = pwm / 100;

            results.Add(new Result(Parameter.HV_UMax, ResultType.Float, UnitType.V, uMax));
            results.Add(new Result(Parameter.HV_U, ResultType.Float, UnitType.V, u));
            results.Add(new Result(Parameter.HV_I, ResultType.Float, UnitType.A, iLeak));
            results.Add(new Result(Parameter.HV_ULN, ResultType.Float, UnitType.V, uLn));
            results.Add(new Result(Parameter.HV_UPRI, ResultType.Float, UnitType.V, uPri));
            results.Add(new Result(Parameter.HV_PWM, ResultType.Float, UnitType.NoUnit, pwm));

            return results;
        }
        
        /// <summary>
        /// Two floats at offsets 0 and 4, current then voltage; the layout is identical to the IPE
        /// decoder.
        /// </summary>
        private List<Result> ParseIDELTAMeasurementResult(byte[] data)
        {
            List<Result> results = new List<Result>();

			float iDelta, u;

            byte[] iDeltaBytes = new byte[4]; 
            iDeltaBytes[0] = data[0];
            iDeltaBytes[1] = data[1];
            iDeltaBytes[2] = data[2];
            iDeltaBytes[3] = data[3];
            iDelta = BitConverter.ToSingle(iDeltaBytes, 0);

            byte[] uBytes = new byte[4];
            uBytes[0] = data[4];
            uBytes[1] = data[5];
            uBytes[2] = data[6];
            uBytes[3] = data[7];
            u = BitConverter.ToSingle(uBytes, 0);

            results.Add(new Result(Parameter.IDELTA_IDELTA, ResultType.Float, UnitType.A, iDelta));
            results.Add(new Result(Parameter.IDELTA_U, ResultType.Float, UnitType.V, u));

            return results;
        }

        /// <summary>
        /// Identical layout to the IDELTA decoder, two floats at offsets 0 and 4; only the
        /// Parameter tags differ.
        /// </summary>
        private List<Result> ParseIPEMeasurementResult(byte[] data)
        {
            List<Result> results = new List<Result>();

            float iPE, u;

            byte[] iPEBytes = new byte[4];
            iPEBytes[0] = data[0];
            iPEBytes[1] = data[1];
            iPEBytes[2] = data[2];
            iPEBytes[3] = data[3];
            iPE = BitConverter.ToSingle(iPEBytes, 0);

            byte[] uBytes = new byte[4];
            uBytes[0] = data[4];
            uBytes[1] = data[5];
            uBytes[2] = data[6];
            uBytes[3] = data[7];
            u = BitConverter.ToSingle(uBytes, 0);

            results.Add(new Result(Parameter.IPE_IPE, ResultType.Float, UnitType.A, iPE));
            results.Add(new Result(Parameter.IPE_U, ResultType.Float, UnitType.V, u));

            return results;
        }

        /// <summary>
        /// A single float from bytes 0-3 makes up the whole result; the remaining 22 bytes of the
        /// frame are unused.
        /// </summary>
        private List<Result> ParseITMeasurementResult(byte[] data)
        {
            List<Result> results = new List<Result>();

            float it;

            byte[] iTBytes = new byte[4];
            iTBytes[0] = data[0];
            iTBytes[1] = data[1];
            iTBytes[2] = data[2];
            iTBytes[3] = data[3];
            it = BitConverter.ToSingle(iTBytes, 0);

            results.Add(new Result(Parameter.IT_IT, ResultType.Float, UnitType.A, it));
            
            return results;

        }

        /// <summary>
        /// Six unscaled floats at offsets 0, 4, 8, 12, 16 and 20, returned in that order with Wh,
        /// W, A, V, no unit and VA.
        /// </summary>
        private List<Result> ParseSMeasurementResult(byte[] data)
        {
            List<Result> results = new List<Result>();

            float e, p, i, u, pf, s;

            byte[] eBytes = new byte[4];
            eBytes[0] = data[0];
            eBytes[1] = data[1];
            eBytes[2] = data[2];
            eBytes[3] = data[3];
            e = BitConverter.ToSingle(eBytes, 0);

            byte[] pBytes = new byte[4];
            pBytes[0] = data[4];
            pBytes[1] = data[5];
            pBytes[2] = data[6];
            pBytes[3] = data[7];
            p = BitConverter.ToSingle(pBytes, 0);

            byte[] iBytes = new byte[4];
            iBytes[0] = data[8];
            iBytes[1] = data[9];
            iBytes[2] = data[10];
            iBytes[3] = data[11];
            i = BitConverter.ToSingle(iBytes, 0);

            byte[] uBytes = new byte[4];
            uBytes[0] = data[12];
            uBytes[1] = data[13];
            uBytes[2] = data[14];
            uBytes[3] = data[15];
            u = BitConverter.ToSingle(uBytes, 0);

            byte[] pfBytes = new byte[4];
            pfBytes[0] = data[16];
            pfBytes[1] = data[17];
            pfBytes[2] = data[18];
            pfBytes[3] = data[19];
            pf = BitConverter.ToSingle(pfBytes, 0);

            byte[] sBytes = new byte[4];
            sBytes[0] = data[20];
            sBytes[1] = data[21];
            sBytes[2] = data[22];
            sBytes[3] = data[23];
            s = BitConverter.ToSingle(sBytes, 0);

            results.Add(new Result(Parameter.POWER_E, ResultType.Float, UnitType.Wh, e));
            results.Add(new Result(Parameter.POWER_P, ResultType.Float, UnitType.W, p));
            results.Add(new Result(Parameter.POWER_I, ResultType.Float, UnitType.A, i));
            results.Add(new Result(Parameter.POWER_U, ResultType.Float, UnitType.V, u));
            results.Add(new Result(Parameter.POWER_PF, ResultType.Float, UnitType.NoUnit, pf));
            results.Add(new Result(Parameter.POWER_S, ResultType.Float, UnitType.VA, s));

            return results;

        }

        /// <summary>
        /// Same three-float layout as the RPE decoder, offsets 0, 4 and 8 with ohm, volt and ampere
        /// units.
        /// </summary>
        private List<Result> ParseRLNMeasurementResult(byte[] data)
        {
            List<Result> results = new List<Result>();

            float RLN, u, i;

            byte[] rlnBytes = new byte[4];
            rlnBytes[0] = data[0];
            rlnBytes[1] = data[1];
            rlnBytes[2] = data[2];
            rlnBytes[3] = data[3];
            RLN = BitConverter.ToSingle(rlnBytes, 0);

            byte[] uBytes = new byte[4];
            uBytes[0] = data[4];
            uBytes[1] = data[5];
            uBytes[2] = data[6];
            uBytes[3] = data[7];
            u = BitConverter.ToSingle(uBytes, 0);

            byte[] iBytes = new byte[4];
            iBytes[0] = data[8];
            iBytes[1] = data[9];
            iBytes[2] = data[10];
            iBytes[3] = data[11];
            i = BitConverter.ToSingle(iBytes, 0);

            results.Add(new Result(Parameter.RLN_RLN, ResultType.Float, UnitType.Ω, RLN));
            results.Add(new Result(Parameter.RLN_U, ResultType.Float, UnitType.V, u));
            results.Add(new Result(Parameter.RLN_I, ResultType.Float, UnitType.A, i));

            return results;

        }

        /// <summary>
        /// Reads five floats from bytes 0 through 19; bytes 20 onward are ignored.
        /// </summary>
        private List<Result> ParseIECMeasurementResult(byte[] data)
        {
            List<Result> results = new List<Result>();

            float IEC, UIEC, ULN, STEP, DELAY;

            byte[] iecBytes = new byte[4];
            iecBytes[0] = data[0];
            iecBytes[1] = data[1];
            iecBytes[2] = data[2];
            iecBytes[3] = data[3];
            IEC = BitConverter.ToSingle(iecBytes, 0);

            byte[] uIECBytes = new byte[4];
            uIECBytes[0] = data[4];
            uIECBytes[1] = data[5];
            uIECBytes[2] = data[6];
            uIECBytes[3] = data[7];
            UIEC = BitConverter.ToSingle(uIECBytes, 0);

            byte[] uLNBytes = new byte[4];
            uLNBytes[0] = data[8];
            uLNBytes[1] = data[9];
            uLNBytes[2] = data[10];
            uLNBytes[3] = data[11];
            ULN = BitConverter.ToSingle(uLNBytes, 0);

            byte[] stepBytes = new byte[4];
            stepBytes[0] = data[12];
            stepBytes[1] = data[13];
            stepBytes[2] = data[14];
            stepBytes[3] = data[15];
            STEP = BitConverter.ToSingle(stepBytes, 0);

            byte[] delayBytes = new byte[4];
            delayBytes[0] = data[16];
            delayBytes[1] = data[17];
            delayBytes[2] = data[18];
            delayBytes[3] = data[19];
            DELAY = BitConverter.ToSingle(delayBytes, 0);

            results.Add(new Result(Parameter.IEC_IEC, ResultType.Float, UnitType.NoUnit, IEC));
            results.Add(new Result(Parameter.IEC_UIEC, ResultType.Float, UnitType.V, UIEC));
            results.Add(new Result(Parameter.IEC_ULN, ResultType.Float, UnitType.V, ULN));
            results.Add(new Result(Parameter.IEC_Step, ResultType.Float, UnitType.NoUnit, STEP));
            // Only the delay is rescaled, divided by 1000 and tagged in seconds, so a raw 2500.0
            // becomes 2.5; the first and fourth fields are stored unitless and all others as read.
            results.Add(new Result(Parameter.IEC_Delay, ResultType.Float, UnitType.s, DELAY / 1000));

            return results;

        }

        /// <summary>
        /// Converts the whole payload, of any length, to uppercase hex text: BitConverter.ToString
        /// joins byte pairs with dashes, so {0x0A, 0x1B} gives "0A-1B", and removing the dashes
        /// leaves "0A1B"; an empty payload gives an empty string.
        /// </summary>
        private List<Result> ParseExternalResponse(byte[] data)
        {
            List<Result> results = new List<Result>();

            string str = BitConverter.ToString(data);
            str = str.Replace("-", "");
            results.Add(new Result(Parameter.DataBytes, ResultType.String, UnitType.NoUnit, str ));

            return results;
        }

        //Parse status frame 
        private List<Result> ParseStatusRequest(byte[] data)
        {
            List<Result> results = new List<Result>();

            // Byte 0 packs three fields: bit 7 is the new-measurement flag, bits 6-5 the meter
            // mode and bits 3-0 the measurement type, while bit 4 is not read; for example 0xE3
            // gives flag 1, mode 3 and type 3.
            int IsNew = (data[0] & 0x80) >> 7;
            int MeterMode = (data[0] & 0x60) >> 5;
            int Mtype = data[0] & 0x0F;

            // Byte 1 splits into nibbles, the high four bits an error number and the low four a
            // process status, so 0x21 gives error 2 and status 1.
            int AError = (data[1] & 0xF0) >> 4;
            int AStatus = data[1] & 0x0F;

            bool isNewValue = false;
            CommunicationHandler.MeterMode mMode;

            if (IsNew == 1)
            {
                isNewValue = true;
            }
            else
            {
                isNewValue = false;
            }

            // Only modes 0 and 3 get a named value; the two-bit values 1 and 2 fall through to
            // Unknown.
            if (MeterMode == 0)
            {
                mMode = CommunicationHandler.MeterMode.Default;
            }
            else if (MeterMode == 3)
            {
                mMode = CommunicationHandler.MeterMode.SoftwareUpdate;
            }
            else
            {
                mMode = CommunicationHandler.MeterMode.Unknown;
            }

            // Every branch above assigns both the flag and the mode, so all five results are
            // produced in this fixed order whatever the byte values are.
            results.Add(new Result(Parameter.Status_IsNewMeasurementAvailable, ResultType.Bool, UnitType.NoUnit, isNewValue));
            results.Add(new Result(Parameter.Status_MeterMode, ResultType.MeterMode, UnitType.NoUnit, mMode));
            // The raw type and error nibbles are cast straight to enums; C# accepts a cast of any
            // number, so these casts never throw, but a value with no named member passes through
            // unnamed.
            results.Add(new Result(Parameter.Status_MeasurementType, ResultType.MeasurementType, UnitType.NoUnit, (CommunicationHandler.MeasurementType)(Mtype)));
            results.Add(new Result(Parameter.Status_ProcessStatus, ResultType.Int, UnitType.NoUnit, AStatus));
            results.Add(new Result(Parameter.Status_ErrorNumber, ResultType.ErrorType, UnitType.NoUnit, (CommunicationHandler.MeterInternalErrorType)(AError)));
            return results;
        }

        //Parse version frame
        private List<Result> ParseVersionRequest(byte[] data)
        {
            // Each byte becomes one character whose code equals the byte value, and the frame is
            // read at fixed positions: 0-2 name, 3-5 PAT number, 6-11 serial, 12-14 firmware,
            // 15-16 beta, 17-18 software and 19-22 PCB, with later bytes ignored.
            List<Result> results = new List<Result>();

            string str;

            str = Convert.ToChar(data[0]).ToString() + Convert.ToChar(data[1]).ToString() + Convert.ToChar(data[2]).ToString();
            results.Add(new Result(Parameter.Version_MeterName, ResultType.String, UnitType.NoUnit, str));

            str = Convert.ToChar(data[3]).ToString() + Convert.ToChar(data[4]).ToString() + Convert.ToChar(data[5]).ToString();
            results.Add(new Result(Parameter.Version_PATNumber, ResultType.String, UnitType.NoUnit, str));

            str = Convert.ToChar(data[6]).ToString() + Convert.ToChar(data[7]).ToString() + Convert.ToChar(data[8]).ToString()
                + Convert.ToChar(data[9]).ToString() + Convert.ToChar(data[10]).ToString() + Convert.ToChar(data[11]).ToString();
            results.Add(new Result(Parameter.Version_SerialNumber, ResultType.String, UnitType.NoUnit, str));

            // The dot is added here after the first firmware character rather than read from the
            // frame, so the bytes '1', '0' and '4' become "1.04".
            str = Convert.ToChar(data[12]).ToString() + "." + Convert.ToChar(data[13]).ToString() + Convert.ToChar(data[14]).ToString();
            results.Add(new Result(Parameter.Version_Firmware, ResultType.String, UnitType.NoUnit, str));

            str = Convert.ToChar(data[15]).ToString() + Convert.ToChar(data[16]).ToString();
            results.Add(new Result(Parameter.Version_Beta, ResultType.String, UnitType.NoUnit, str));

            str = Convert.ToChar(data[17]).ToString() + Convert.ToChar(data[18]).ToString();
            results.Add(new Result(Parameter.Version_Software, ResultType.String, UnitType.NoUnit, str));

            str = Convert.ToChar(data[19]).ToString() + Convert.ToChar(data[20]).ToString()
                + Convert.ToChar(data[21]).ToString() + Convert.ToChar(data[22]).ToString();
            results.Add(new Result(Parameter.Version_PCB, ResultType.String, UnitType.NoUnit, str));

            return results;
        }
        
        /// <summary>
        /// Three floats at offsets 0, 4 and 8, tagged as two voltages and a frequency in hertz;
        /// bytes 12 onward are ignored.
        /// </summary>
        private List<Result> ParseMonitorMeasurementResult(byte[] data)
        {
            List<Result> results = new List<Result>();

            float UNLMonitor, USPMonitor, FMonitor;

            byte[] UNLMonitorBytes = new byte[4];
            UNLMonitorBytes[0] = data[0];
            UNLMonitorBytes[1] = data[1];
            UNLMonitorBytes[2] = data[2];
            UNLMonitorBytes[3] = data[3];
            UNLMonitor = BitConverter.ToSingle(UNLMonitorBytes, 0);

            byte[] USPMonitorBytes = new byte[4];
            USPMonitorBytes[0] = data[4];
            USPMonitorBytes[1] = data[5];
            USPMonitorBytes[2] = data[6];
            USPMonitorBytes[3] = data[7];
            USPMonitor = BitConverter.ToSingle(USPMonitorBytes, 0);

            byte[] FMonitorBytes = new byte[4];
            FMonitorBytes[0] = data[8];
            FMonitorBytes[1] = data[9];
            FMonitorBytes[2] = data[10];
            FMonitorBytes[3] = data[11];
            FMonitor = BitConverter.ToSingle(FMonitorBytes, 0);

            results.Add(new Result(Parameter.MonitorMode_ULN, ResultType.Float, UnitType.V, UNLMonitor));
            results.Add(new Result(Parameter.MonitorMode_UNPE, ResultType.Float, UnitType.V, USPMonitor));
            results.Add(new Result(Parameter.MonitorMode_f, ResultType.Float, UnitType.Hz, FMonitor));

            return results;
        }


        /// <summary>
        /// Decodes six packed-BCD bytes in the order year, month, day, hour, minute, second, with
        /// the high nibble as the tens digit and the low nibble as the units digit.
        /// </summary>
        private List<Result> ParseDateTimeResponse(byte[] data)
        {
            List<Result> results = new List<Result>();

            byte tensMask = 0xF0;
            byte unitsMask = 0x0F;

            // For example 0x59 gives 10*5 + 9 = 59; the year byte holds only two digits, so 2000
            // is added. Nibbles above 9 are not rejected, so 0x1A yields 10 + 10 = 20.
            int OctYY = 10*((data[0] & tensMask) >> 4) + (data[0] & unitsMask) + 2000;
            int OctMM = 10*((data[1] & tensMask) >> 4) + (data[1] & unitsMask);
            int OctDD = 10*((data[2] & tensMask) >> 4) + (data[2] & unitsMask);
            int OctHR = 10*((data[3] & tensMask) >> 4) + (data[3] & unitsMask);
            int OctMN = 10*((data[4] & tensMask) >> 4) + (data[4] & unitsMask);
            int OctSS = 10*((data[5] & tensMask) >> 4) + (data[5] & unitsMask);

            // The DateTime constructor throws ArgumentOutOfRangeException for impossible values
            // such as month 0, hour 24 or the 20 a 0x1A byte produces; the catch turns any such
            // frame into an empty list instead of letting the error reach the caller.
            try
            {
                DateTime dateTime = new DateTime(OctYY, OctMM, OctDD, OctHR, OctMN, OctSS);
                // On success the list holds exactly one DateTime entry, built with unspecified
                // kind, so no time zone is attached to the meter's clock value.
                results.Add(new Result(Parameter.DateTime, ResultType.DateTime, UnitType.NoUnit, dateTime));
                return results;
            }
            catch (Exception)
            {
                return results;
            }
        }

        #endregion
    }
}
