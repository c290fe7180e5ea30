/*
 * Drives PATDataLink jobs against the patmeter process through a Meter, checking the event values
 * against the Readings lines or a test's own script. Single-shot jobs are started with a Start
 * call and awaited with Completed or StatusUpdate. Measurements get their settings from
 * PrepareMeasurement and then run through StartMeasurement. Faults are awaited with Error, which
 * skips ahead to the next real error. The Meter collection keeps these tests from running in
 * parallel with one another; Continuous builds settings for timed measurements, and Firmware
 * writes the files the update tests pass in.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PATDataLink.CommunicationHandlers;
using PATDataLink.CommunicationHandlers.EventArgsHandlers;
using PATDataLink.CommunicationHandlers.ProcedureSettings;
using PATDataLink.CycleRedundancyCheck;
using Xunit;
using ErrorType = PATDataLink.CommunicationHandlers.EventArgsHandlers.ProcedureErrorEventArgs.ProcedureErrorType;

namespace Tests
{
    /// <summary>
    /// Each PATDataLink job end to end: CommunicationHandler -> procedure -> PATSerialPort -> Mono's SerialPort -> the
    /// meter stand-in, asserting what comes back in the events against the READINGS.
    /// </summary>
    [Collection("Meter")]
    public class MeterTests
    {
        /// <summary>
        /// Lines are keyed by a leading word, and the assertions expect their values back; for
        /// example "RLN 12.5 230 0.2" comes back as RLN_RLN, RLN_U and RLN_I. Tests append fault
        /// lines to this text or pass their own.
        /// </summary>
        private const string Readings =
            "VERSION PAT80012345612300010001\n" +
            "CALIBRATION 2026-01-15 10:30:00\n" +
            "MONITOR 230.1 0.4 50.0\n" +
            "RLN 12.5 230 0.2\n" +
            "RPE 0.12 4.0 10.0\n" +
            "RISO 2.5 500 0.002\n" +
            "ISUB 0.003 230\n" +
            "HV 3000 2990 0.001 230 12 50\n" +
            "IPE 0.004 231\n" +
            "IDELTA 0.005 232\n" +
            "IT 0.0006\n" +
            "S 1.5 100 0.45 229 0.97 103\n" +
            "IEC 1 230 231 1 500\n" +
            "IEC 1 230 231 2 600\n" +
            "IEC 0 230 231 3 700\n" +
            "RCD 1.5 0.025 0.02\n" +
            "RCDIEC 2.5 0.031 0.0185\n";

        [Fact]
        public void Version()
        {
            using (Meter meter = new Meter(Readings))
            {
                meter.Handler.StartRequestVersionProcedure();
                ResultEventArgs e = meter.Completed();
                // The seven expected fields appear in order in the VERSION line, and its firmware
                // digits 123 come back as "1.23".
                Assert.Equal("PAT", Meter.Value(e, Parameter.Version_MeterName));
                Assert.Equal("800", Meter.Value(e, Parameter.Version_PATNumber));
                Assert.Equal("123456", Meter.Value(e, Parameter.Version_SerialNumber));
                Assert.Equal("1.23", Meter.Value(e, Parameter.Version_Firmware));
                Assert.Equal("00", Meter.Value(e, Parameter.Version_Beta));
                Assert.Equal("01", Meter.Value(e, Parameter.Version_Software));
                Assert.Equal("0001", Meter.Value(e, Parameter.Version_PCB));
            }
        }

        [Fact]
        public void Status()
        {
            // ERROR 4 must come back as RPEIsOverheated and MONITORSTATUS 14 as process status 14,
            // with the other status fields decoded beside them.
            using (Meter meter = new Meter("ERROR 4\nMONITORSTATUS 14\n"))
            {
                meter.Handler.StartRequestStatusProcedure();
                ResultEventArgs e = meter.Completed();
                Assert.Equal(true, Meter.Value(e, Parameter.Status_IsNewMeasurementAvailable));
                Assert.Equal(CommunicationHandler.MeterMode.Default, Meter.Value(e, Parameter.Status_MeterMode));
                Assert.Equal(CommunicationHandler.MeasurementType.MonitorMode, Meter.Value(e, Parameter.Status_MeasurementType));
                Assert.Equal(14, Meter.Value(e, Parameter.Status_ProcessStatus));
                Assert.Equal(CommunicationHandler.MeterInternalErrorType.RPEIsOverheated, Meter.Value(e, Parameter.Status_ErrorNumber));
            }
        }

        [Fact]
        public void DateTimeIsTheMetersClock()
        {
            using (Meter meter = new Meter(Readings))
            {
                meter.Handler.StartGetDateTimeProcedure();
                DateTime clock = (DateTime)Meter.Value(meter.Completed(), Parameter.DateTime);
                // The meter's clock follows the current time, so a 5 s window either way allows
                // for latency.
                Assert.InRange((clock - DateTime.Now).TotalSeconds, -5, 5);
            }
        }

        [Fact]
        public void SetDateTimeThenReadBack()
        {
            using (Meter meter = new Meter(Readings))
            {
                DateTime set = new DateTime(2031, 5, 17, 8, 9, 10);
                meter.Handler.StartSetDateTimeProcedure(set);
                meter.Completed();
                meter.Handler.StartGetDateTimeProcedure();
                DateTime clock = (DateTime)Meter.Value(meter.Completed(), Parameter.DateTime);
                // The read-back may run later than the set time by the seconds that passed, but
                // never earlier, so the meter kept the new time and its clock ran on from it.
                Assert.InRange((clock - set).TotalSeconds, 0, 5);
            }
        }

        [Fact]
        public void CalibrationDateTime()
        {
            using (Meter meter = new Meter(Readings))
            {
                meter.Handler.StartGetCalibrationDateTimeProcedure();
                // The expected value is the CALIBRATION line's date and time.
                Assert.Equal(new DateTime(2026, 1, 15, 10, 30, 0), Meter.Value(meter.Completed(), Parameter.DateTime));
            }
        }

        [Fact]
        public void ChangeMeterModeReachesTheMeter()
        {
            using (Meter meter = new Meter(Readings))
            {
                meter.Handler.ChangeMeterModeProcedure(CommunicationHandler.MeterMode.SoftwareUpdate);
                Assert.Equal(CommunicationHandler.MeterMode.SoftwareUpdate, Meter.Value(meter.Completed(), Parameter.MeterMode_NewMeterMode));
                meter.Handler.StartRequestStatusProcedure();
                // A status query afterwards shows that the mode change stayed on the meter.
                Assert.Equal(CommunicationHandler.MeterMode.SoftwareUpdate, Meter.Value(meter.Completed(), Parameter.Status_MeterMode));
            }
        }

        [Fact]
        public void StopMeasurement()
        {
            using (Meter meter = new Meter(Readings))
            {
                meter.Handler.StartStopMeasurementProcedure();
                meter.Completed();
            }
        }

        [Fact]
        public void MonitorMode()
        {
            using (Meter meter = new Meter(Readings))
            {
                meter.Handler.StartMonitorProcedure();
                // Monitor mode reports through a status update that carries the MONITOR line's
                // three values.
                ResultEventArgs e = meter.StatusUpdate();
                Assert.Equal(230.1f, Meter.Value(e, Parameter.MonitorMode_ULN));
                Assert.Equal(0.4f, Meter.Value(e, Parameter.MonitorMode_UNPE));
                Assert.Equal(50f, Meter.Value(e, Parameter.MonitorMode_f));
            }
        }

        [Fact]
        public void FirmwareInformationFile()
        {
            using (Meter meter = new Meter(Readings))
            {
                string path = Path.Combine(meter.Folder, "firmware.inf");
                // The 19-byte file yields exactly three values, name, number and a firmware of
                // "4.56", because the assertion compares the whole sequence.
                File.WriteAllBytes(path, Encoding.ASCII.GetBytes("PAT8004561234567ABC"));
                var results = meter.Handler.ParseFirmwareInformationFile(path);
                Assert.Equal(new object[] { "PAT", "800", "4.56" }, results.Select(r => r.Value));
            }
        }

        [Fact]
        public void PCAdapterPassesRawBytes()
        {
            using (Meter meter = new Meter(Readings))
            {
                // The reply to these raw bytes comes back as hex text in the DataBytes parameter
                // of a status update.
                meter.Handler.StartPCAdapterProcedure(new byte[] { (byte)'s', 0xF4, 0x4E });
                Assert.Equal("80FF6805", Meter.Value(meter.StatusUpdate(), Parameter.DataBytes));
            }
        }

        [Fact]
        public void RLN()
        {
            using (Meter meter = new Meter(Readings))
            {
                // The settings are prepared first and the run started apart from them; the values
                // match the RLN line.
                meter.Handler.PrepareMeasurement(new RLNSettings());
                meter.Handler.StartMeasurement();
                ResultEventArgs e = meter.Completed();
                Assert.Equal(12.5f, Meter.Value(e, Parameter.RLN_RLN));
                Assert.Equal(230f, Meter.Value(e, Parameter.RLN_U));
                Assert.Equal(0.2f, Meter.Value(e, Parameter.RLN_I));
            }
        }

        [Fact]
        public void RLNWithoutNewDataGivesUpAndKeepsCheckingStatus()
        {
            // Only a VERSION line, so no RLN reading ever arrives.
            using (Meter meter = new Meter("VERSION PAT80012345612300010001\n"))
            {
                meter.Handler.PrepareMeasurement(new RLNSettings());
                meter.Handler.StartMeasurement();
                // After NoResultsAvailable the job keeps querying status; freezing the process
                // turns that into MeterIsNotResponding, which the second Error waits for.
                Assert.Equal(ErrorType.NoResultsAvailable, meter.Error());
                meter.Freeze();
                Assert.Equal(ErrorType.ComError_MeterIsNotResponding, meter.Error());
            }
        }

        [Fact]
        public void IECReportsEachStepThenCompletes()
        {
            using (Meter meter = new Meter(Readings))
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                meter.Handler.PrepareMeasurement(new IECSettings());
                meter.Handler.StartMeasurement();
                ResultEventArgs e = meter.Completed();
                // The stopwatch spans the whole run, so it measures the waits between stages.
                Assert.True(stopwatch.ElapsedMilliseconds >= 3000, "the stages wait the 300-500 ms that each asks for");
                // The IEC lines with a first field of 1 arrive as status updates (steps 1 and 2);
                // the line with 0 ends the run, so step 3 comes in Completed.
                Assert.Equal(new object[] { 1f, 2f }, meter.Updates.Select(u => Meter.Value(u, Parameter.IEC_Step)));
                Assert.Equal(3f, Meter.Value(e, Parameter.IEC_Step));
                Assert.Equal(0f, Meter.Value(e, Parameter.IEC_IEC));
                Assert.Equal(230f, Meter.Value(e, Parameter.IEC_UIEC));
                Assert.Equal(231f, Meter.Value(e, Parameter.IEC_ULN));
                // The last line's delay of 700 comes back as 0.7.
                Assert.Equal(0.7f, Meter.Value(e, Parameter.IEC_Delay));
            }
        }

        [Theory]
        [InlineData(CommunicationHandler.MeasurementType.RPE, "RPE_RPE 0.12 RPE_U 4 RPE_I 10")]
        [InlineData(CommunicationHandler.MeasurementType.RISO, "RISO_RISO 2.5 RISO_UISO 500 RISO_IISO 0.002")]
        [InlineData(CommunicationHandler.MeasurementType.ISUB, "ISUB_ISUB 0.003 ISUB_U 230")]
        [InlineData(CommunicationHandler.MeasurementType.HV, "HV_UMax 3000 HV_U 2990 HV_I 0.001 HV_ULN 230 HV_UPRI 12 HV_PWM 0.5")]
        [InlineData(CommunicationHandler.MeasurementType.IPE, "IPE_IPE 0.004 IPE_U 231")]
        [InlineData(CommunicationHandler.MeasurementType.IDELTA, "IDELTA_IDELTA 0.005 IDELTA_U 232")]
        [InlineData(CommunicationHandler.MeasurementType.IT, "IT_IT 0.0006")]
        [InlineData(CommunicationHandler.MeasurementType.S, "POWER_E 1.5 POWER_P 100 POWER_I 0.45 POWER_U 229 POWER_PF 0.97 POWER_S 103")]
        public void ContinuousMeasurement(CommunicationHandler.MeasurementType type, string expected)
        {
            using (Meter meter = new Meter(Readings))
            {
                meter.Handler.PrepareMeasurement(Continuous(type, 1));
                meter.Handler.StartMeasurement();
                ResultEventArgs e = meter.Completed();
                // expected holds pairs of a parameter name and a value; Enum.Parse maps each name
                // to a Parameter, and each value parses in the invariant culture. HV's reading of
                // 50 is expected as HV_PWM 0.5.
                string[] pairs = expected.Split(' ');
                for (int i = 0; i < pairs.Length; i += 2)
                {
                    Assert.Equal(float.Parse(pairs[i + 1], CultureInfo.InvariantCulture), Meter.Value(e, (Parameter)Enum.Parse(typeof(Parameter), pairs[i])));
                }
                // Starting another job must return within 1 s, which shows the finished
                // measurement has let go of the meter.
                Stopwatch stopwatch = Stopwatch.StartNew();
                meter.Handler.StartRequestVersionProcedure();
                Assert.True(stopwatch.ElapsedMilliseconds < 1000, "the measurement lets go of the meter without waiting out its dispose timeout");
            }
        }

        [Fact]
        public void ContinuousWithoutNewDataStopsAndCompletesEmpty()
        {
            // With empty readings the error comes first, then a Completed with no parameters at
            // all.
            using (Meter meter = new Meter(""))
            {
                meter.Handler.PrepareMeasurement(Continuous(CommunicationHandler.MeasurementType.RPE, 1));
                meter.Handler.StartMeasurement();
                Assert.Equal(ErrorType.NoResultsAvailable, meter.Error());
                Assert.Empty(meter.Completed().Parameters);
            }
        }

        [Theory]
        [InlineData(CommunicationHandler.MeasurementType.RLN, "NACK h\n", ErrorType.MeasurementCouldNotBeProperlyFinsihed)]
        [InlineData(CommunicationHandler.MeasurementType.RPE, "NACK h\n", ErrorType.MeasurementCouldNotBeProperlyFinsihed)]
        [InlineData(CommunicationHandler.MeasurementType.RPE, "STOPERROR 3\n", ErrorType.InternalError_Fuse16AIsDamaged)]
        public void FaultAtStopStillCompletes(CommunicationHandler.MeasurementType type, string fault, ErrorType error)
        {
            using (Meter meter = new Meter(Readings + fault))
            {
                // Continuous has no RLN case and would give POWERSettings, so RLN gets RLNSettings
                // directly.
                meter.Handler.PrepareMeasurement(type == CommunicationHandler.MeasurementType.RLN ? new RLNSettings() : Continuous(type, 1));
                meter.Handler.StartMeasurement();
                // The fault line after the readings raises this error while stopping, yet
                // Completed still carries the measured values.
                Assert.Equal(error, meter.Error());
                Assert.NotEmpty(meter.Completed().Parameters);
            }
        }

        [Fact]
        public void RCDUbRe()
        {
            using (Meter meter = new Meter(Readings))
            {
                // This overload takes the settings and starts at once, with no PrepareMeasurement.
                meter.Handler.StartMeasurement(new RCDSettings { Mode = RCDSettings.RCDMode.UbRe, Type = RCDSettings.RCDType.Normal, Quantity = RCDSettings.RCDQuantity.Half, Phase = RCDSettings.RCDPhase.Positive, Current = RCDSettings.RCDCurrent.I30mA });
                // The expected value is the RCD line's first number.
                Assert.Equal(1.5f, Meter.Value(meter.Completed(), Parameter.RCD_REUncorrected));
            }
        }

        [Fact]
        public void RCDIECIaTa()
        {
            using (Meter meter = new Meter(Readings))
            {
                meter.Handler.StartMeasurement(new RCDIECSettings { Mode = RCDIECSettings.RCDIECMode.IaTai, Type = RCDIECSettings.RCDIECType.Normal, Quantity = RCDIECSettings.RCDIECQuantity.One, Phase = RCDIECSettings.RCDIECPhase.Positive, Current = RCDIECSettings.RCDIECCurrent.I30mA });
                ResultEventArgs e = meter.Completed();
                // IA and TA are the RCDIEC line's second and third numbers.
                Assert.Equal(0.031f, Meter.Value(e, Parameter.RCDIEC_IA));
                Assert.Equal(0.0185f, Meter.Value(e, Parameter.RCDIEC_TA));
            }
        }

        [Fact]
        public void FirmwareUpdate()
        {
            using (Meter meter = new Meter(Readings))
            {
                meter.Handler.StartUpdateProcedure(Firmware(meter, true));
                // Completed carries no parameters; the progress values come from status updates
                // queued during the wait, and they must never fall and must end at 100.
                Assert.Empty(meter.Completed().Parameters);
                int[] progress = meter.Updates.Select(u => (int)Meter.Value(u, Parameter.Update_Progress)).ToArray();
                Assert.Equal(progress.OrderBy(p => p), progress);
                Assert.Equal(100, progress.Last());
            }
        }

        [Fact]
        public void PortThatCannotBeOpened()
        {
            // A port under a directory that doesn't exist cannot be opened.
            using (Meter meter = new Meter(Readings, "/nonexistent/ttyPAT"))
            {
                meter.Handler.StartRequestVersionProcedure();
                Assert.Equal(ErrorType.ComError_SerialPortCouldNotBeOpened, meter.Error());
            }
        }

        [Fact]
        public void StopBitsNoneOpensThePortWithOneStopBit()
        {
            using (Meter meter = new Meter(Readings, null, "None"))
            {
                meter.Handler.StartRequestVersionProcedure();
                // StopBits "None" must still open the port and read the version.
                Assert.Equal("PAT", Meter.Value(meter.Completed(), Parameter.Version_MeterName));
            }
        }

        [Fact]
        public void NoMeterAnswering()
        {
            using (Meter meter = new Meter(Readings))
            {
                // Frozen before the job starts, so no reply ever comes.
                meter.Freeze();
                meter.Handler.StartRequestVersionProcedure();
                Assert.Equal(ErrorType.ComError_MeterIsNotResponding, meter.Error());
            }
        }

        [Fact]
        public void MeterInternalError()
        {
            // ERROR 3 after the readings must surface as Fuse16AIsDamaged during an RPE run.
            using (Meter meter = new Meter(Readings + "ERROR 3\n"))
            {
                meter.Handler.PrepareMeasurement(Continuous(CommunicationHandler.MeasurementType.RPE, 1));
                meter.Handler.StartMeasurement();
                Assert.Equal(ErrorType.InternalError_Fuse16AIsDamaged, meter.Error());
            }
        }

        [Fact]
        public void MonitorStatusForbidsTest()
        {
            // MONITORSTATUS 2 stops the start with START_TEST_ULN_INVALID.
            using (Meter meter = new Meter(Readings + "MONITORSTATUS 2\n"))
            {
                meter.Handler.PrepareMeasurement(new RLNSettings());
                meter.Handler.StartMeasurement();
                Assert.Equal(ErrorType.MonitorError_START_TEST_ULN_INVALID, meter.Error());
            }
        }

        [Fact]
        public void RPEWithoutMethod()
        {
            using (Meter meter = new Meter(Readings))
            {
                meter.Handler.PrepareMeasurement(new RPESettings { Method = RPESettings.RPEMethod.None, Current = RPESettings.RPECurrent.I10A, Time = 1 });
                // Method None makes PrepareMeasurement itself fail, so StartMeasurement is never
                // called.
                Assert.Equal(ErrorType.MeasurementParametersCouldNotBeSet, meter.Error());
            }
        }

        [Fact]
        public void AbortDuringMeasurement()
        {
            using (Meter meter = new Meter(Readings))
            {
                // Time -1 keeps the measurement running; the first status update shows it has
                // started before the abort.
                meter.Handler.PrepareMeasurement(Continuous(CommunicationHandler.MeasurementType.RPE, -1));
                meter.Handler.StartMeasurement();
                meter.StatusUpdate();
                meter.Handler.AbortProcedure();
                Assert.Equal(ErrorType.ProcedureAborted, meter.Error());
            }
        }

        [Fact]
        public void UpdateWithMissingFile()
        {
            using (Meter meter = new Meter(Readings))
            {
                // Neither file exists in the folder.
                meter.Handler.StartUpdateProcedure(new UpdateConfig { InfoFilePath = Path.Combine(meter.Folder, "none.inf"), HexFilePath = Path.Combine(meter.Folder, "none.hex") });
                Assert.Equal(ErrorType.Update_FileMissing, meter.Error());
            }
        }

        [Fact]
        public void UpdateRefusedByTheMeterSendsNoPackage()
        {
            // NACK V refuses update mode, and Updates staying empty shows no package progress was
            // reported.
            using (Meter meter = new Meter(Readings + "NACK V\n"))
            {
                meter.Handler.StartUpdateProcedure(Firmware(meter, true));
                Assert.Equal(ErrorType.Update_UpdateModeCouldNotBeAquired, meter.Error());
                Assert.Empty(meter.Updates);
            }
        }

        [Fact]
        public void UpdateWhoseImageCRCDoesNotMatch()
        {
            using (Meter meter = new Meter(Readings))
            {
                meter.Handler.StartUpdateProcedure(Firmware(meter, false));
                // With the CRC changed, the update must end in this error rather than in
                // Completed.
                Assert.Equal(ErrorType.Update_UpdateCouldNotBeFinished, meter.Error());
            }
        }

        /// <summary>
        /// Maps each measurement type to settings with the given time; any type not listed, S
        /// included, gets POWERSettings.
        /// </summary>
        private static MeasurementSettings Continuous(CommunicationHandler.MeasurementType type, int time)
        {
            switch (type)
            {
                case CommunicationHandler.MeasurementType.RPE:
                    return new RPESettings { Method = RPESettings.RPEMethod.ThreePointProbe, Current = RPESettings.RPECurrent.I200mA, Time = time };
                case CommunicationHandler.MeasurementType.RISO:
                    return new RISOSettings { Voltage = RISOSettings.RISOVoltage.U500V, Mode = RISOSettings.RISOMode.ProbeToProbe, Time = time };
                case CommunicationHandler.MeasurementType.ISUB:
                    return new ISUBSettings { Time = time };
                case CommunicationHandler.MeasurementType.HV:
                    return new HVTestSettings { Mode = HVTestSettings.HVMode.U1500V, Time = time };
                case CommunicationHandler.MeasurementType.IPE:
                    return new IPESettings { Time = time };
                case CommunicationHandler.MeasurementType.IDELTA:
                    return new IDELTASettings { Time = time };
                case CommunicationHandler.MeasurementType.IT:
                    return new ITSettings { Time = time };
                default:
                    return new POWERSettings { Time = time };
            }
        }

        /// <summary>Writes a 19-byte information file and a 127488-byte image; the info file carries the image's CRC, or a wrong one.</summary>
        private static UpdateConfig Firmware(Meter meter, bool rightCRC)
        {
            byte[] image = new byte[127488];
            // Seed 1 makes the image the same on every run.
            new Random(1).NextBytes(image);
            byte[] crc = CRC.Calculate(image);
            if (!rightCRC)
            {
                // Flipping every bit of the first CRC byte ensures the stored CRC differs from the
                // image's.
                crc[0] ^= 0xFF;
            }
            UpdateConfig config = new UpdateConfig { InfoFilePath = Path.Combine(meter.Folder, "firmware.inf"), HexFilePath = Path.Combine(meter.Folder, "firmware.hex") };
            // The info file is 17 ASCII bytes followed by the CRC bytes.
            File.WriteAllBytes(config.InfoFilePath, Encoding.ASCII.GetBytes("PAT80045612345678").Concat(crc).ToArray());
            File.WriteAllBytes(config.HexFilePath, image);
            return config;
        }
    }
}
