/*
 * Runs one job named by the first command-line argument and exits with a status code. Main asks
 * DeviceJob and then MeterJob to turn the arguments into a delegate, and arguments are parsed at
 * that point. A bad or missing argument therefore throws, is swallowed, and ends in the usage text
 * with exit code 1. A device job runs at once and returns 0. A meter job runs from the Shown event
 * of a Form that hosts a CommunicationHandler, whose events print results and call Close to end
 * Application.Run; the error event decides the exit code.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using PATDataLink.CommunicationHandlers;
using PATDataLink.CommunicationHandlers.EventArgsHandlers;
using PATDataLink.CommunicationHandlers.ProcedureSettings;

namespace Pomocnicze
{
	/// <summary>
	/// Start programu: HostRemote.exe JOB [ARGS]
	/// </summary>
	static class Program
	{
		/// <summary>
		/// Printed when no job matches or when building the job throws.
		/// </summary>
		private const string Usage = "HostRemote.exe JOB [ARGS]\n" +
			"  version | status | datetime | setdatetime <date time> | calibration | mode <MeterMode> | stop | monitor\n" +
			"  measure <MeasurementType> [Property=Value ...] | update <info file> <hex file> | firmware <info file> | adapter <hex bytes>\n" +
			"  battery | backlight <on|off> | display <on|off> | touch <on|off> | displaytouch <on|off> | off | reset | exit <ExitCode>";

		/// <summary>
		/// _form and _handler are set only on the meter-job path and are used by Close; _exitCode
		/// stays 0 unless ProcedureError sets it to 1.
		/// </summary>
		private static Form _form;
		private static CommunicationHandler _handler;
		private static int _exitCode;

		[STAThread]
		static int Main(string[] args)
		{
			Action deviceJob = null;
			Action<CommunicationHandler> meterJob = null;
			// With no arguments, args[0] throws inside DeviceJob, both delegates stay null and the
			// usage text follows; the same happens whenever DeviceJob throws, because MeterJob is
			// then never called.
			try
			{
				deviceJob = DeviceJob(args);
				meterJob = MeterJob(args);
			}
			catch (Exception)
			{
			}
			// The keyword sets of DeviceJob and MeterJob do not overlap, so for a device keyword
			// MeterJob has already returned null.
			if (deviceJob != null)
			{
				deviceJob();
				return 0;
			}
			if (meterJob == null)
			{
				Console.WriteLine(Usage);
				return 1;
			}

			_form = new Form();
			_form.Text = frameworkWinCE_Extends.GetApplicationFileName() + " " + frameworkWinCE_Extends.GetApplicationVersion();
			_handler = new CommunicationHandler(_form, xmlConfiguration.DataLinkSettings);
			_handler.ProcedureStatusUpdate += (sender, e) => Print(e.Parameters);
			_handler.ProcedureCompleted += (sender, e) => { Print(e.Parameters); Close(); };
			// Any procedure error prints its type, makes the exit code 1 and closes the window.
			_handler.ProcedureError += (sender, e) => { Console.WriteLine(e.ErrorType); _exitCode = 1; Close(); };
			// The job starts only once the form is shown, so the message loop of Application.Run
			// is already running when the handler begins its procedure.
			_form.Shown += (sender, e) => meterJob(_handler);
			// Blocks until Close shuts the form.
			Application.Run(_form);
			_handler.Dispose();
			return _exitCode;
		}

		/// <summary>
		/// Zadania urzadzenia (PowerModel, watchdog); null dla innych
		/// </summary>
		private static Action DeviceJob(string[] args)
		{
			// Arguments are parsed here, before the delegate is built, so an unknown state name
			// throws now and Main prints the usage instead of running anything.
			switch (args[0])
			{
				case "battery":
					return () =>
					{
						bool acConnect;
						byte batteryPercent;
						PowerModel.GetBatteryStatus2(out acConnect, out batteryPercent);
						Console.WriteLine("ACConnect = " + acConnect + "\nBatteryPercent = " + batteryPercent + "\nDC_Enable = " + PowerModel.DC_Enable);
					};
				case "backlight":
					// Only the state name on yields true, e.g. 'backlight on'; any other valid
					// PMC_POWER_STATE name yields false.
					bool batteryEnable = Parse<PowerModel.PMC_POWER_STATE>(args[1]) == PowerModel.PMC_POWER_STATE.on;
					return () => PowerModel.setBackLightOptions(batteryEnable);
				case "display":
					PowerModel.PMC_POWER_STATE display = Parse<PowerModel.PMC_POWER_STATE>(args[1]);
					return () => PowerModel.DisplayEnable(display);
				case "touch":
					PowerModel.PMC_POWER_STATE touch = Parse<PowerModel.PMC_POWER_STATE>(args[1]);
					return () => PowerModel.TouchEnable(touch);
				case "displaytouch":
					PowerModel.PMC_POWER_STATE displayTouch = Parse<PowerModel.PMC_POWER_STATE>(args[1]);
					return () => PowerModel.DisplayAndTouchEnable(displayTouch);
				case "off":
					return PowerModel.SystemOff;
				case "reset":
					return PowerModel.ResetSystem;
				case "exit":
					// The exit code is written with SerializeExitParameter and then read back, so
					// the printed value is what DeserializeExitParameter returns; ?. prints an
					// empty value when it returns null.
					frameworkWinCE_Extends.ExitStruc exit = new frameworkWinCE_Extends.ExitStruc();
					exit.exitCode = Parse<frameworkWinCE_Extends.ExitCode>(args[1]);
					return () =>
					{
						frameworkWinCE_Extends.SerializeExitParameter(exit);
						Console.WriteLine("exitCode = " + frameworkWinCE_Extends.DeserializeExitParameter()?.exitCode);
					};
			}
			return null;
		}

		/// <summary>
		/// Zadania miernika (CommunicationHandler); null dla innych
		/// </summary>
		private static Action<CommunicationHandler> MeterJob(string[] args)
		{
			// Each case captures its values from args now and returns a delegate that Main calls
			// from the form's Shown event with the live handler.
			switch (args[0])
			{
				case "version":
					return h => h.StartRequestVersionProcedure();
				case "status":
					return h => h.StartRequestStatusProcedure();
				case "datetime":
					return h => h.StartGetDateTimeProcedure();
				case "setdatetime":
					// All remaining arguments are joined with single spaces, so 'setdatetime X Y'
					// parses "X Y"; any exception here, such as a failed parse, lands in Main's
					// catch.
					DateTime dateTime = tryParse.toDateTime(string.Join(" ", args, 1, args.Length - 1)).Value;
					return h => h.StartSetDateTimeProcedure(dateTime);
				case "calibration":
					return h => h.StartGetCalibrationDateTimeProcedure();
				case "mode":
					CommunicationHandler.MeterMode mode = Parse<CommunicationHandler.MeterMode>(args[1]);
					return h => h.ChangeMeterModeProcedure(mode);
				case "stop":
					return h => h.StartStopMeasurementProcedure();
				case "monitor":
					return h => h.StartMonitorProcedure();
				case "measure":
					MeasurementSettings settings = Settings(args);
					// RCD and RCDIEC settings are handed straight to StartMeasurement; every other
					// type is first passed to PrepareMeasurement and then started without
					// arguments.
					if (settings is RCDSettings || settings is RCDIECSettings)
						return h => h.StartMeasurement(settings);
					return h =>
					{
						h.PrepareMeasurement(settings);
						h.StartMeasurement();
					};
				case "update":
					UpdateConfig updateConfig = new UpdateConfig();
					updateConfig.InfoFilePath = args[1];
					updateConfig.HexFilePath = args[2];
					return h => h.StartUpdateProcedure(updateConfig);
				case "firmware":
					string infoFile = args[1];
					// Runs synchronously and closes the window itself, without waiting for any
					// handler event.
					return h =>
					{
						Print(h.ParseFirmwareInformationFile(infoFile));
						Close();
					};
				case "adapter":
					// The remaining arguments are joined and split on spaces, and each token is
					// read as hex, e.g. 'adapter 0A FF' gives the bytes 0x0A and 0xFF.
					byte[] bytes = Array.ConvertAll(string.Join(" ", args, 1, args.Length - 1).Split(' '), b => Convert.ToByte(b, 16));
					return h => h.StartPCAdapterProcedure(bytes);
			}
			return null;
		}

		/// <summary>
		/// Ustawienia pomiaru: measure MeasurementType [Property=Value ...]
		/// </summary>
		private static MeasurementSettings Settings(string[] args)
		{
			// Type names map to settings classes by name: HV to HVTestSettings, S to
			// POWERSettings, and any other value to its own name plus Settings.
			CommunicationHandler.MeasurementType type = Parse<CommunicationHandler.MeasurementType>(args[1]);
			string name = type == CommunicationHandler.MeasurementType.HV ? "HVTest" : type == CommunicationHandler.MeasurementType.S ? "POWER" : type.ToString();
			// Loaded by name from the PATDataLink assembly; if no such class exists, Type.GetType
			// returns null and CreateInstance throws, which Main turns into the usage text.
			MeasurementSettings settings = (MeasurementSettings)Activator.CreateInstance(Type.GetType("PATDataLink.CommunicationHandlers.ProcedureSettings." + name + "Settings, PATDataLink"));
			// Each later argument is Name=Value, e.g. 'Time=5' on IPESettings sets the int
			// property Time from tryParse.toInt("5").
			for (int i = 2; i < args.Length; i++)
			{
				string[] property = args[i].Split('=');
				// An unknown property name gives null here, so the next line throws.
				PropertyInfo info = settings.GetType().GetProperty(property[0]);
				// Enum properties take a member name, int and float go through tryParse, and every
				// other property type is treated as bool.
				info.SetValue(settings, info.PropertyType.IsEnum ? Enum.Parse(info.PropertyType, property[1]) : info.PropertyType == typeof(int) ? tryParse.toInt(property[1]) : info.PropertyType == typeof(float) ? tryParse.toFloat(property[1]) : (object)tryParse.toBool(property[1]));
			}
			return settings;
		}

		/// <summary>
		/// Enum.Parse is case-sensitive and throws on an unknown name, which in the job builders
		/// ends in the usage text.
		/// </summary>
		private static T Parse<T>(string text)
		{
			return (T)Enum.Parse(typeof(T), text);
		}

		/// <summary>
		/// Prints one 'Id = Value' line per result; used for status updates, final results and the
		/// firmware file listing.
		/// </summary>
		private static void Print(List<Result> results)
		{
			foreach (Result result in results)
				Console.WriteLine(result.Id + " = " + result.Value);
		}

		/// <summary>
		/// Zamkniecie okna po zakonczeniu zadania
		/// </summary>
		private static void Close()
		{
			// BeginInvoke queues the work on the form's thread and returns at once, so Close can
			// be called from a handler event or from inside the Shown handler itself; closing the
			// form ends Application.Run.
			_form.BeginInvoke(new MethodInvoker(() =>
			{
				_handler.Dispose();
				_form.Close();
			}));
		}
	}
}
