/*
 * Builds every byte frame sent to the meter and wraps each in a CommandFrame. All methods except
 * PCAdapterFrame put a one-character command code first and append the two bytes CRC.Calculate
 * returns for everything before them. Plain requests (version, status, clock read, calibration
 * date, start/read/stop measurement, update start) are only that code plus CRC, via DefaultFrame.
 * The Prepare methods share one 11-byte layout: 'P', measurement type, time, command byte,
 * settings byte, four parameter bytes, then CRC. The builder holds no state, so its methods can be
 * called in any order and from one shared instance.
 */
using PATDataLink.CommunicationHandlers;
using PATDataLink.CycleRedundancyCheck;
using PATDataLink.CommunicationHandlers.ProcedureSettings;
using PATDataLink.CommunicationHandlers.Exceptions;

namespace PATDataLink.MessageFrames.SendFrames
{
    /// <summary>
    /// Has no fields; every call builds its frame in newly allocated arrays.
    /// </summary>
    internal class SendDataFrameBuilder
    {
        public SendDataFrameBuilder()
        {

        }

        /// <summary>
        /// Produces a 3-byte frame: the command character followed by the two CRC bytes computed
        /// over that single byte.
        /// </summary>
        private CommandFrame DefaultFrame(char command)
        {
            byte[] frame = new byte[3];
            frame[0] = System.Convert.ToByte(command);

            // The CRC covers only the command byte, so the same command always yields the same
            // three bytes.
            byte[] crcBytes = CRC.Calculate(new byte[] { frame[0] });
            frame[1] = crcBytes[0];
            frame[2] = crcBytes[1];

            CommandFrame request = new CommandFrame(frame);

            return request;
        }

        /// <summary>
        /// Layout of the 11-byte result: [0] 'P', [1] measurement type, [2] time, [3]
        /// method/current bits, [4] 0, [5..8] 255, [9..10] CRC over bytes 0 to 8.
        /// </summary>
        public CommandFrame PrepareRPEMeasurementFrame(RPESettings settings)
        {
            byte[] frame = new byte[9];
            frame[0] = System.Convert.ToByte('P');
            frame[1] = System.Convert.ToByte(settings.MeasurementType);

            // A Time of -1 is sent as 255. Any other value must lie in 0 to 255, or Convert.ToByte
            // throws OverflowException.
            if (settings.Time == -1)
            {
                frame[2] = System.Convert.ToByte(255);
            }
            else
            {
                frame[2] = System.Convert.ToByte(settings.Time);
            }

            int commandByte = 0x00;

            // The IEC method sets 0x08 and never adds the probe bit. For example, IEC with I10A
            // gives 0x08 | 0x04 = 0x0C. A current other than I10A, I25A or None adds no current
            // bits.
            if (settings.Method == RPESettings.RPEMethod.IEC)
            {
                commandByte |= 0x08;

                if (settings.Current == RPESettings.RPECurrent.I10A)
                {
                    commandByte |= 0x04;
                }
                else if (settings.Current == RPESettings.RPECurrent.I25A)
                {
                    commandByte |= 0x06;
                }
                else if (settings.Current == RPESettings.RPECurrent.None)
                {
                    // With the IEC method a current must be chosen; None is rejected before any
                    // bytes are written to the result.
                    throw new InvalidProcedureSettingsException();
                }
            }
            else if (settings.Method != RPESettings.RPEMethod.None)
            {
                // Any other method uses the same current bits as IEC but without 0x08. I25A's
                // value 0x06 already contains I10A's 0x04 bit.
                if (settings.Current == RPESettings.RPECurrent.I10A)
                {
                    commandByte |= 0x04;
                }
                else if (settings.Current == RPESettings.RPECurrent.I25A)
                {
                    commandByte |= 0x06;
                }
                else if (settings.Current == RPESettings.RPECurrent.None)
                {
                    throw new InvalidProcedureSettingsException();
                }

                // For example, FourPointProbe with I25A gives 0x06 | 0x01 = 0x07.
                if (settings.Method == RPESettings.RPEMethod.FourPointProbe)
                {
                    commandByte |= 0x01;
                }
            }
            else
            {
                // Method None is rejected outright, whatever the current is.
                throw new InvalidProcedureSettingsException();
            }

            frame[3] = System.Convert.ToByte(commandByte);
            // Bytes 4 to 8 are fixed fillers in this layout. Only the RCD builders put real values
            // into them.
            frame[4] = System.Convert.ToByte(0);
            frame[5] = System.Convert.ToByte(255);
            frame[6] = System.Convert.ToByte(255);
            frame[7] = System.Convert.ToByte(255);
            frame[8] = System.Convert.ToByte(255);

            // Create frame by adding the crc
            byte[] request = new byte[11];
            // The CRC is taken over the 9 payload bytes only, and its two bytes become bytes 9 and
            // 10 of the request.
            byte[] crcBytes = CRC.Calculate(frame);
            for (int i = 0; i < frame.Length; i++)
            {
                request[i] = frame[i];
            }

            request[9] = crcBytes[0];
            request[10] = crcBytes[1];

            CommandFrame commandFrame = new CommandFrame(request);

            return commandFrame;
        }

        /// <summary>
        /// Same 11-byte layout as the RPE frame. Byte 3 holds the voltage's numeric value with one
        /// mode bit ORed on top.
        /// </summary>
        public CommandFrame PrepareRISOMeasurementFrame(RISOSettings settings)
        {
            byte[] frame = new byte[9];
            frame[0] = System.Convert.ToByte('P');
            frame[1] = System.Convert.ToByte(settings.MeasurementType);

            if (settings.Time == -1)
            {
                frame[2] = System.Convert.ToByte(255);
            }
            else
            {
                frame[2] = System.Convert.ToByte(settings.Time);
            }

            int commandByte = 0x00;

            // The voltage enum value forms the low part of the command byte. A mode bit that the
            // voltage value already has set is unchanged by the OR. For example, a voltage value
            // of 1 with Socket gives 0x01 | 0x08 = 0x09.
            commandByte = (int)settings.Voltage;

            // IEC sets 0x04, Socket 0x08 and SocketToProbe 0x10. Any other mode adds nothing, and
            // no mode throws here.
            if (settings.Mode == RISOSettings.RISOMode.IEC)
            {
                commandByte |= 0x04;
            }
            else if (settings.Mode == RISOSettings.RISOMode.Socket)
            {
                commandByte |= 0x08;
            }
            else if (settings.Mode == RISOSettings.RISOMode.SocketToProbe)
            {
                commandByte |= 0x10;
            }
                
            // Convert.ToByte throws OverflowException if the voltage value makes the combined byte
            // exceed 255.
            frame[3] = System.Convert.ToByte(commandByte);
            frame[4] = System.Convert.ToByte(0);
            frame[5] = System.Convert.ToByte(255);
            frame[6] = System.Convert.ToByte(255);
            frame[7] = System.Convert.ToByte(255);
            frame[8] = System.Convert.ToByte(255);

            // Create frame by adding the crc
            byte[] request = new byte[11];
            byte[] crcBytes = CRC.Calculate(frame);
            for (int i = 0; i < frame.Length; i++)
            {
                request[i] = frame[i];
            }

            request[9] = crcBytes[0];
            request[10] = crcBytes[1];

            CommandFrame commandFrame = new CommandFrame(request);

            return commandFrame;
        }

        /// <summary>
        /// Same 11-byte layout. The command byte is always 0, so only the measurement type and time
        /// come from the settings.
        /// </summary>
        public CommandFrame PrepareISUBMeasurementFrame(ISUBSettings settings)
        {
            byte[] frame = new byte[9];
            frame[0] = System.Convert.ToByte('P');
            frame[1] = System.Convert.ToByte(settings.MeasurementType);

            if (settings.Time == -1)
            {
                frame[2] = System.Convert.ToByte(255);
            }
            else
            {
                frame[2] = System.Convert.ToByte(settings.Time);
            }

            int commandByte = 0x00;

            frame[3] = System.Convert.ToByte(commandByte);
            frame[4] = System.Convert.ToByte(0);
            frame[5] = System.Convert.ToByte(255);
            frame[6] = System.Convert.ToByte(255);
            frame[7] = System.Convert.ToByte(255);
            frame[8] = System.Convert.ToByte(255);

            // Create frame by adding the crc
            byte[] request = new byte[11];
            byte[] crcBytes = CRC.Calculate(frame);
            for (int i = 0; i < frame.Length; i++)
            {
                request[i] = frame[i];
            }

            request[9] = crcBytes[0];
            request[10] = crcBytes[1];

            CommandFrame commandFrame = new CommandFrame(request);

            return commandFrame;
        }


        /// <summary>
        /// Same 11-byte layout. Byte 3 is a whole value rather than a set of flags.
        /// </summary>
        public CommandFrame PrepareHVMeasurementFrame(HVTestSettings settings)
        {
            byte[] frame = new byte[9];
            frame[0] = System.Convert.ToByte('P');
            frame[1] = System.Convert.ToByte(settings.MeasurementType);

            if (settings.Time == -1)
            {
                frame[2] = System.Convert.ToByte(255);
            }
            else
            {
                frame[2] = System.Convert.ToByte(settings.Time);
            }

            // U3000V is sent as 5; every other mode, including none, is sent as 2.
            if (settings.Mode == HVTestSettings.HVMode.U3000V)
            {
                frame[3] = System.Convert.ToByte(5);
            }
            else
            {
                frame[3] = System.Convert.ToByte(2);
            }
                frame[4] = System.Convert.ToByte(0);
            frame[5] = System.Convert.ToByte(255);
            frame[6] = System.Convert.ToByte(255);
            frame[7] = System.Convert.ToByte(255);
            frame[8] = System.Convert.ToByte(255);

            // Create frame by adding the crc
            byte[] request = new byte[11];
            byte[] crcBytes = CRC.Calculate(frame);
            for (int i = 0; i < frame.Length; i++)
            {
                request[i] = frame[i];
            }

            request[9] = crcBytes[0];
            request[10] = crcBytes[1];

            CommandFrame commandFrame = new CommandFrame(request);

            return commandFrame;
        }

        /// <summary>
        /// Same 11-byte layout. Byte 3 combines two independent flags: External gives 0x01 and
        /// Switched gives 0x04, so both together give 0x05.
        /// </summary>
        public CommandFrame PrepareIDELTAMeasurementFrame(IDELTASettings settings)
        {
            byte[] frame = new byte[9];
            frame[0] = System.Convert.ToByte('P');
            frame[1] = System.Convert.ToByte(settings.MeasurementType);

            if (settings.Time == -1)
            {
                frame[2] = System.Convert.ToByte(255);
            }
            else
            {
                frame[2] = System.Convert.ToByte(settings.Time);
            }

            int commandByte = 0x00;

            if (settings.Mode == IDELTASettings.IDELTAMode.External)
            {
                commandByte |= 0x01;
            }

            if (settings.Configuration == IDELTASettings.IDELTAConfiguation.Switched)
            {
                commandByte |= 0x04;
            }

            frame[3] = System.Convert.ToByte(commandByte);
            frame[4] = System.Convert.ToByte(0);
            frame[5] = System.Convert.ToByte(255);
            frame[6] = System.Convert.ToByte(255);
            frame[7] = System.Convert.ToByte(255);
            frame[8] = System.Convert.ToByte(255);

            // Create frame by adding the crc
            byte[] request = new byte[11];
            byte[] crcBytes = CRC.Calculate(frame);
            for (int i = 0; i < frame.Length; i++)
            {
                request[i] = frame[i];
            }

            request[9] = crcBytes[0];
            request[10] = crcBytes[1];

            CommandFrame commandFrame = new CommandFrame(request);

            return commandFrame;
        }

        /// <summary>
        /// Builds the same frame as the IDELTA builder from the IPE settings: External gives 0x01,
        /// Switched gives 0x04, both give 0x05.
        /// </summary>
        public CommandFrame PrepareIPEMeasurementFrame(IPESettings settings)
        {
            byte[] frame = new byte[9];
            frame[0] = System.Convert.ToByte('P');
            frame[1] = System.Convert.ToByte(settings.MeasurementType);

            if (settings.Time == -1)
            {
                frame[2] = System.Convert.ToByte(255);
            }
            else
            {
                frame[2] = System.Convert.ToByte(settings.Time);
            }

            int commandByte = 0x00;

            if (settings.Mode == IPESettings.IPEMode.External)
            {
                commandByte |= 0x01;
            }

            if (settings.Configuration == IPESettings.IPEConfiguation.Switched)
            {
                commandByte |= 0x04;
            }

            frame[3] = System.Convert.ToByte(commandByte);
            frame[4] = System.Convert.ToByte(0);
            frame[5] = System.Convert.ToByte(255);
            frame[6] = System.Convert.ToByte(255);
            frame[7] = System.Convert.ToByte(255);
            frame[8] = System.Convert.ToByte(255);

            // Create frame by adding the crc
            byte[] request = new byte[11];
            byte[] crcBytes = CRC.Calculate(frame);
            for (int i = 0; i < frame.Length; i++)
            {
                request[i] = frame[i];
            }

            request[9] = crcBytes[0];
            request[10] = crcBytes[1];

            CommandFrame commandFrame = new CommandFrame(request);

            return commandFrame;            
        }

        /// <summary>
        /// Same 11-byte layout. Only the Switched configuration flag (0x04) can be set in byte 3.
        /// </summary>
        public CommandFrame PrepareITMeasurementFrame(ITSettings settings)
        {
            byte[] frame = new byte[9];
            frame[0] = System.Convert.ToByte('P');
            frame[1] = System.Convert.ToByte(settings.MeasurementType);

            if (settings.Time == -1)
            {
                frame[2] = System.Convert.ToByte(255);
            }
            else
            {
                frame[2] = System.Convert.ToByte(settings.Time);
            }

            int commandByte = 0x00;

            if (settings.Configuration == ITSettings.ITConfiguation.Switched)
            {
                commandByte |= 0x04;
            }

            frame[3] = System.Convert.ToByte(commandByte);
            frame[4] = System.Convert.ToByte(0);
            frame[5] = System.Convert.ToByte(255);
            frame[6] = System.Convert.ToByte(255);
            frame[7] = System.Convert.ToByte(255);
            frame[8] = System.Convert.ToByte(255);

            // Create frame by adding the crc
            byte[] request = new byte[11];
            byte[] crcBytes = CRC.Calculate(frame);
            for (int i = 0; i < frame.Length; i++)
            {
                request[i] = frame[i];
            }

            request[9] = crcBytes[0];
            request[10] = crcBytes[1];

            CommandFrame commandFrame = new CommandFrame(request);

            return commandFrame;            
        }

		/// <summary>
		/// Unlike the other Prepare methods, RCD packs its options into byte 4 and sends a 4-byte
		/// value in bytes 5 to 8. Byte 2 carries no time.
		/// </summary>
		public CommandFrame PrepareRCDMeasurementFrame(RCDSettings settings)
		{
			byte[] frame = new byte[9];
			frame[0] = System.Convert.ToByte('P');
			frame[1] = System.Convert.ToByte(settings.MeasurementType);
			frame[2] = System.Convert.ToByte(0); // Not used

			// Settings byte:
			if (settings.Mode != RCDSettings.RCDMode.None)
			{
				// Byte 4 is assigned here first, so the later ORs build on this value.
				// Convert.ToByte throws OverflowException for a Mode value of 4 or more, because 4
				// << 6 = 256.
				frame[4] = System.Convert.ToByte((int)settings.Mode << 6);
			}
			else
			{				
				frame[4] = System.Convert.ToByte(0);	
			}

			if (settings.Phase != RCDSettings.RCDPhase.None)
			{
				frame[4] |= System.Convert.ToByte((int)settings.Phase << 4);
			}
			else
			{
                frame[4] |= System.Convert.ToByte(0);
			}

			if (settings.Quantity != RCDSettings.RCDQuantity.None)
			{
				frame[4] |= System.Convert.ToByte((int)settings.Quantity << 2);
			}
			else
			{
                frame[4] |= System.Convert.ToByte(0);
			}

			if (settings.Current != RCDSettings.RCDCurrent.None)
			{
				// Current is not shifted. A value above 3 would overlap the Quantity bits.
				frame[4] |= System.Convert.ToByte((int)settings.Current);	
			}
			else
			{
				frame[4] |= System.Convert.ToByte(0);
			}

			// Type goes into the top two bits of byte 3, and the rest of that byte stays 0.
			if (settings.Type != RCDSettings.RCDType.None)
			{
				// This uses a plain cast instead of Convert.ToByte. In the default unchecked
				// context, a Type of 4 or more loses its high bits instead of throwing.
				frame[3] = (byte)((int)settings.Type << 6);
			}
			else
			{
				frame[3] = 0;
			}

			// Bytes 5 to 8 carry ReUncorrected only when a mode is set; otherwise they keep the
			// usual 255 filler.
			if (settings.Mode != RCDSettings.RCDMode.None)
			{
                // BitConverter uses the machine's byte order (BitConverter.IsLittleEndian), and
                // only the first four bytes of the result are sent.
                byte[] reUncorrectedBytes = System.BitConverter.GetBytes(settings.ReUncorrected);

				frame[5] = reUncorrectedBytes[0];
				frame[6] = reUncorrectedBytes[1];
                frame[7] = reUncorrectedBytes[2];
                frame[8] = reUncorrectedBytes[3];
			}
			else
			{
				frame[5] = System.Convert.ToByte(255);
				frame[6] = System.Convert.ToByte(255);
				frame[7] = System.Convert.ToByte(255);
				frame[8] = System.Convert.ToByte(255);
			}	

			// Create frame by adding the crc
			byte[] request = new byte[11];
			byte[] crcBytes = CRC.Calculate(frame);
			for (int i = 0; i < frame.Length; i++)
			{
				request[i] = frame[i];
			}

			request[9] = crcBytes[0];
			request[10] = crcBytes[1];

			CommandFrame commandFrame = new CommandFrame(request);

			return commandFrame;
		}

		/// <summary>
		/// Packs byte 4 and bytes 5 to 8 exactly as the RCD builder does, but byte 3 can also carry
		/// an L/N swap flag.
		/// </summary>
		public CommandFrame PrepareRCDIECMeasurementFrame(RCDIECSettings settings)
		{
			byte[] frame = new byte[9];
			frame[0] = System.Convert.ToByte('P');
			frame[1] = System.Convert.ToByte(settings.MeasurementType);
			frame[2] = System.Convert.ToByte(0); // Not used
					  
			// Settings byte:
			if (settings.Mode != RCDIECSettings.RCDIECMode.None)
			{
				frame[4] = System.Convert.ToByte((int)settings.Mode << 6);
			}
			else
			{	
				frame[4] = System.Convert.ToByte(0);	
			}

			if (settings.Phase != RCDIECSettings.RCDIECPhase.None)
			{
				frame[4] |= System.Convert.ToByte((int)settings.Phase << 4);
			}
			else
			{
                frame[4] |= System.Convert.ToByte(0);
			}

			if (settings.Quantity != RCDIECSettings.RCDIECQuantity.None)
			{
				frame[4] |= System.Convert.ToByte((int)settings.Quantity << 2);
			}
			else
			{
                frame[4] |= System.Convert.ToByte(0);
			}

			if (settings.Current != RCDIECSettings.RCDIECCurrent.None)
			{
				frame[4] |= System.Convert.ToByte((int)settings.Current);
			}
			else
			{
                frame[4] |= System.Convert.ToByte(0);
			}

			// Byte 3 still holds 0 from the array allocation, so the swap flag is the first value
			// ORed into it.
			if (settings.IsLNSwapped)
			{
				// 0x80 is the top bit, the same bit that Type shifted by 6 can reach.
				frame[3] |= System.Convert.ToByte(0x80);
			}

			if (settings.Type != RCDIECSettings.RCDIECType.None)
			{
				// Both steps use |=, so a swap flag set above survives; the RCD builder assigns
				// byte 3 instead. For example, a swap with Type 1 gives 0x80 | 0x40 = 0xC0.
				frame[3] |= (byte)((int)settings.Type << 6);
			}
			else
			{
				frame[3] |= 0;
			}

			if (settings.Mode != RCDIECSettings.RCDIECMode.None)
			{
                byte[] reUncorrectedBytes = System.BitConverter.GetBytes(settings.ReUncorrected);

				frame[5] = reUncorrectedBytes[0];
				frame[6] = reUncorrectedBytes[1];
				frame[7] = reUncorrectedBytes[2];
				frame[8] = reUncorrectedBytes[3];
			}
			else
			{
				frame[5] = System.Convert.ToByte(255);
				frame[6] = System.Convert.ToByte(255);
				frame[7] = System.Convert.ToByte(255);
				frame[8] = System.Convert.ToByte(255);
			}

			// Create frame by adding the crc
			byte[] request = new byte[11];
			byte[] crcBytes = CRC.Calculate(frame);
			for (int i = 0; i < frame.Length; i++)
			{
				request[i] = frame[i];
			}

			request[9] = crcBytes[0];
			request[10] = crcBytes[1];

			CommandFrame commandFrame = new CommandFrame(request);

			return commandFrame;
		}

		/// <summary>
		/// Same 11-byte layout for the POWER settings. Only the External mode flag (0x01) can be
		/// set in byte 3.
		/// </summary>
		public CommandFrame PrepareSMeasurementFrame(POWERSettings settings)
        {
            byte[] frame = new byte[9];
            frame[0] = System.Convert.ToByte('P');
            frame[1] = System.Convert.ToByte(settings.MeasurementType);

            if (settings.Time == -1)
            {
                frame[2] = System.Convert.ToByte(255);
            }
            else
            {
                frame[2] = System.Convert.ToByte(settings.Time);
            }

            int commandByte = 0x00;

            if (settings.Mode == POWERSettings.POWERMode.External)
            {
                commandByte |= 0x01;
            }
                
            frame[3] = System.Convert.ToByte(commandByte);
            frame[4] = System.Convert.ToByte(0);
            frame[5] = System.Convert.ToByte(255);
            frame[6] = System.Convert.ToByte(255);
            frame[7] = System.Convert.ToByte(255);
            frame[8] = System.Convert.ToByte(255);

            // Create frame by adding the crc
            byte[] request = new byte[11];
            byte[] crcBytes = CRC.Calculate(frame);
            for (int i = 0; i < frame.Length; i++)
            {
                request[i] = frame[i];
            }

            request[9] = crcBytes[0];
            request[10] = crcBytes[1];

            CommandFrame commandFrame = new CommandFrame(request);

            return commandFrame;
        }

		/// <summary>
		/// Every byte except the measurement type is fixed: 255 in the time slot, 0x01 as the
		/// command byte, and the usual 0 and 255 fillers.
		/// </summary>
		public CommandFrame PrepareRLNMeasurementFrame(RLNSettings settings)
		{
			byte[] frame = new byte[9];
			frame[0] = System.Convert.ToByte('P');
			frame[1] = System.Convert.ToByte(settings.MeasurementType);
			frame[2] = System.Convert.ToByte(255); // Not used
			frame[3] = System.Convert.ToByte(0x01);
			frame[4] = System.Convert.ToByte(0);
			frame[5] = System.Convert.ToByte(255);
			frame[6] = System.Convert.ToByte(255);
			frame[7] = System.Convert.ToByte(255);
			frame[8] = System.Convert.ToByte(255);

			// Create frame by adding the crc
			byte[] request = new byte[11];
			byte[] crcBytes = CRC.Calculate(frame);
			for (int i = 0; i < frame.Length; i++)
			{
				request[i] = frame[i];
			}

			request[9] = crcBytes[0];
			request[10] = crcBytes[1];

			CommandFrame commandFrame = new CommandFrame(request);

			return commandFrame;
		}

		/// <summary>
		/// Every byte is a constant: measurement type 1, 255 in the time slot and 0x02 as the
		/// command byte. Each call therefore returns the same 11 bytes.
		/// </summary>
		public CommandFrame PrepareIECMeasurementFrame(IECSettings settings)
		{
			byte[] frame = new byte[9];
			frame[0] = System.Convert.ToByte('P');
			frame[1] = System.Convert.ToByte(1);
			frame[2] = System.Convert.ToByte(255); // Not used
			frame[3] = System.Convert.ToByte(0x02); // N/C
			frame[4] = System.Convert.ToByte(0);
			frame[5] = System.Convert.ToByte(255);
			frame[6] = System.Convert.ToByte(255);
			frame[7] = System.Convert.ToByte(255);
			frame[8] = System.Convert.ToByte(255);

			// Create frame by adding the crc
			byte[] request = new byte[11];
			byte[] crcBytes = CRC.Calculate(frame);
			for (int i = 0; i < frame.Length; i++)
			{
				request[i] = frame[i];
			}

			request[9] = crcBytes[0];
			request[10] = crcBytes[1];

			CommandFrame commandFrame = new CommandFrame(request);

			return commandFrame;
		}

        /// <summary>
        /// This and the other one-line request builders below differ only in the command character
        /// they pass to DefaultFrame.
        /// </summary>
        public CommandFrame VersionFrame()
        {
            return DefaultFrame('W');
        }

        public CommandFrame StatusFrame()
        {
            return DefaultFrame('s');
        }

        /// <summary>
        /// Sends the clock as 'r' followed by six BCD bytes (year offset, month, day, hour, minute,
        /// second), then the CRC over those 7 bytes, 9 bytes in all.
        /// </summary>
        public CommandFrame SetDateTimeFrame(System.DateTime dateTime)
        {
            byte[] frame = new byte[7];
            frame[0] = System.Convert.ToByte('r');
            // Only the years after 2000 are encoded, as an offset from 2000. Year 2000 and earlier
            // send 0. Offsets past 99 produce a high nibble above 9, and offsets from 160 up make
            // Convert.ToByte throw.
            if (dateTime.Year > 2000)
            {
                frame[1] = System.Convert.ToByte(((dateTime.Year - 2000) / 10 << 4) | (dateTime.Year - 2000) % 10);
            }
            else
            {
                frame[1] = System.Convert.ToByte(0);
            }
            // Each field is split into tens and units, which go into the high and low nibble. For
            // example, a month of 12 becomes (1 << 4) | 2 = 0x12, and a minute of 47 becomes 0x47.
            frame[2] = System.Convert.ToByte(((dateTime.Month / 10) << 4) | dateTime.Month % 10);
            frame[3] = System.Convert.ToByte(((dateTime.Day / 10) << 4) | dateTime.Day % 10);
            frame[4] = System.Convert.ToByte(((dateTime.Hour / 10) << 4) | dateTime.Hour % 10);
            frame[5] = System.Convert.ToByte(((dateTime.Minute / 10) << 4) | dateTime.Minute % 10);
            frame[6] = System.Convert.ToByte(((dateTime.Second / 10) << 4) | dateTime.Second % 10);

            byte[] request = new byte[9];
            // The CRC covers all 7 bytes, command character included, and fills bytes 7 and 8.
            byte[] crcBytes = CRC.Calculate(frame);
            for (int i = 0; i < frame.Length; i++)
            {
                request[i] = frame[i];
            }

            request[7] = crcBytes[0];
            request[8] = crcBytes[1];

            CommandFrame commandFrame = new CommandFrame(request);

            return commandFrame;
        }

        public CommandFrame GetDateTimeFrame()
        {
            return DefaultFrame('R');
        }

        public CommandFrame GetCalibrationDateTimeFrame()
        {
            return DefaultFrame('T');
        }

        public CommandFrame StartMeasurementFrame()
        {
            return DefaultFrame('S');
        }

        public CommandFrame ReadMeasurementFrame()
        {
            return DefaultFrame('e');
        }

        public CommandFrame StopMeasurementFrame()
        {
            return DefaultFrame('h');
        }

        /// <summary>
        /// Takes a frame that is already complete and strips its first 3 bytes and last 2. It adds
        /// no command character and no CRC of its own.
        /// </summary>
        public CommandFrame PCAdapterFrame(byte[] fullFrame)
        {
            // For example, a 12-byte input keeps indices 3 to 9, which is 7 bytes. An input
            // shorter than 5 bytes gives a negative array size, which throws OverflowException,
            // and null throws NullReferenceException.
            byte[] frame = new byte[fullFrame.Length - 5];
            for (int i = 0; i < frame.Length; i++)
            {
                frame[i] = fullFrame[i + 3];

            }

            return new CommandFrame(frame);
        }

        /// <summary>
        /// Builds a 4-byte frame: 'x', the meter mode converted to a byte, and the CRC over those
        /// two bytes.
        /// </summary>
        public CommandFrame ChangeMeterModeFrame(CommunicationHandler.MeterMode meterMode)
        {
            byte[] frame = new byte[2];
            frame[0] = System.Convert.ToByte('x');
            frame[1] = System.Convert.ToByte(meterMode);

            byte[] request = new byte[4];
            byte[] crcBytes = CRC.Calculate(frame);
            request[0] = frame[0];
            request[1] = frame[1];
            request[2] = crcBytes[0];
            request[3] = crcBytes[1];

            CommandFrame commandFrame = new CommandFrame(request);

            return commandFrame;
        }

        public CommandFrame InitializeUpdateFrame()
        {
            return DefaultFrame('V');
        }

        /// <summary>
        /// Builds one firmware package of exactly 515 bytes: 'F', 512 data bytes, and the CRC over
        /// the first 513.
        /// </summary>
        public CommandFrame UpdatePackageFrame(byte[] data) 
        {
			byte[] frame = new byte[513];
            frame[0] = System.Convert.ToByte('F');
            // Exactly 512 bytes are copied. Shorter data makes Array.Copy throw ArgumentException,
            // and bytes past index 511 are ignored.
            System.Array.Copy(data, 0, frame, 1, 512);

            // Generate checksum for package
            byte[] crcBytes = CRC.Calculate(frame);

            // Create CommandFrame and return

            byte[] request = new byte[515]; // 1 (Start) + 512 (Data) + 2 (CRC)
            // The CRC was computed over the command byte and the data together, so any change to
            // the package layout must be made before that call.
            System.Array.Copy(frame, 0, request, 0, 513);
            request[513] = crcBytes[0];
            request[514] = crcBytes[1];

            return new CommandFrame(request);
        }


        /// <summary>
        /// Builds the closing 5-byte update frame: 'Z', the two bytes passed in, and a new CRC over
        /// those three.
        /// </summary>
        public CommandFrame FinishUpdateFrame(byte[] crcBytes) 
        {
			byte[] frame = new byte[3];
			frame[0] = System.Convert.ToByte('Z');

            // Only the first two bytes of crcBytes are used. Fewer than two makes Array.Copy
            // throw.
            System.Array.Copy(crcBytes, 0, frame, 1, 2);

            // Generate checksum for package
            byte[] newCrcBytes = CRC.Calculate(frame);

            // Create CommandFrame and return
            byte[] request = new byte[5]; // 3 (Start + CRC) + 2 (new CRC)
            System.Array.Copy(frame, 0, request, 0, 3);
            request[3] = newCrcBytes[0];
            request[4] = newCrcBytes[1];

            return new CommandFrame(request);
        }
    }
}
