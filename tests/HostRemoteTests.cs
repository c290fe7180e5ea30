/*
 * Tests HostRemote's parsing helpers, how it stores exit parameters, the exit code of its process,
 * and the PowerModel power calls. Each test instance gets its own temp folder and points
 * COREDLL_STATE at a state file inside it. PowerModel tests seed that file with key-value lines as
 * the device's readings. Device seeds the file empty, runs the calls, and returns the lines found
 * there afterwards as what was sent. The exit-parameter tests point xmlConfiguration.Watchdog at
 * the temp folder, and one test runs a copy of HostRemote.exe under mono against a link path that
 * nothing creates.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Pomocnicze;
using Xunit;

namespace Tests
{
	/// <summary>
	/// HostRemote's helpers; PowerModel runs on the coredll stand-in (stubs/bin/libcoredll.so on LD_LIBRARY_PATH).
	/// </summary>
	public class HostRemoteTests : IDisposable
	{
		/// <summary>
		/// A new GUID-named folder for each instance; xUnit builds a new instance for each test, so
		/// no two tests share a state file or exitInfo.xml.
		/// </summary>
		private readonly string _folder = Path.Combine(Path.GetTempPath(), "HostRemoteTests." + Guid.NewGuid().ToString("N"));
		private readonly string _state;

		public HostRemoteTests()
		{
			Directory.CreateDirectory(_folder);
			_state = Path.Combine(_folder, "coredll.state");
			// The environment variable is process-wide, so each constructor sets it again to this
			// instance's file before any PowerModel call reads it.
			Environment.SetEnvironmentVariable("COREDLL_STATE", _state);
		}

		public void Dispose()
		{
			// The recursive delete removes the state file, exitInfo.xml and the copied HostRemote
			// files together.
			Directory.Delete(_folder, true);
		}

		/// <summary>
		/// Seeds the state file, runs the job, then reads every line back; tests pass an empty
		/// seed, so the returned lines are only those present after the job.
		/// </summary>
		private string[] Device(string state, Action job)
		{
			File.WriteAllText(_state, state);
			job();
			return File.ReadAllLines(_state);
		}

		[Fact]
		public void TryParseReadsNumbersInTheInvariantCulture()
		{
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			// pl-PL uses a comma as its decimal separator, so a parse that followed the current
			// culture would not read "1.5"; the finally block restores the old culture for the
			// tests that follow.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("pl-PL");
			try
			{
				Assert.Equal(1.5f, tryParse.toFloat("1.5"));
				Assert.Equal(2.25m, tryParse.toDecimal("2.25"));
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		[Fact]
		public void TryParseGivesTheDefaultForGarbageAndNull()
		{
			// Each failure falls back to a default: NaN for float, null for decimal and DateTime,
			// 0 for int unless one is passed. A boxed float is not read as a number, and toLong
			// refuses "1e3", giving the passed 5.
			Assert.True(float.IsNaN(tryParse.toFloat("x")));
			Assert.True(float.IsNaN(tryParse.toFloat((object)1.5f)));
			Assert.Equal(2f, tryParse.toFloat(null, 2f));
			Assert.Null(tryParse.toDecimal("x"));
			Assert.Equal(0, tryParse.toInt("x"));
			Assert.Equal(7, tryParse.toInt(null, 7));
			Assert.Equal(5, tryParse.toLong("1e3", 5));
			Assert.Null(tryParse.toDateTime("x"));
		}

		[Fact]
		public void ToBoolTakesOneZeroAndBoolNames()
		{
			// Only "1", "0" and the bool names are read: "0" wins over a default of true, null
			// gives the default, and "yes" gives false.
			Assert.True(tryParse.toBool("1"));
			Assert.False(tryParse.toBool("0", true));
			Assert.True(tryParse.toBool("True"));
			Assert.True(tryParse.toBool(null, true));
			Assert.False(tryParse.toBool("yes"));
		}

		[Fact]
		public void GetValuesRefusesANonEnum()
		{
			Assert.Throws<ArgumentException>(() => frameworkWinCE_Extends.GetValues(typeof(int)));
		}

		[Fact]
		public void ExitParametersRoundTripThroughTheWatchdogFolder()
		{
			// Watchdog is used as a prefix ending in the separator, so exitInfo.xml lands directly
			// in the temp folder.
			xmlConfiguration.Watchdog = _folder + Path.DirectorySeparatorChar;
			frameworkWinCE_Extends.ExitStruc exit = new frameworkWinCE_Extends.ExitStruc();
			exit.exitCode = frameworkWinCE_Extends.ExitCode.UpdateNeed;
			exit.SerialNumber = "445566";

			frameworkWinCE_Extends.SerializeExitParameter(exit);
			frameworkWinCE_Extends.ExitStruc back = frameworkWinCE_Extends.DeserializeExitParameter();

			Assert.True(File.Exists(Path.Combine(_folder, "exitInfo.xml")));
			Assert.Equal(frameworkWinCE_Extends.ExitCode.UpdateNeed, back.exitCode);
			Assert.Equal("445566", back.SerialNumber);
		}

		[Fact]
		public void ExitParametersAreNotWrittenWithoutTheWatchdogFolder()
		{
			// This folder never exists, so serializing must not create it, and deserializing then
			// returns null.
			string missing = Path.Combine(_folder, "missing");
			xmlConfiguration.Watchdog = missing + Path.DirectorySeparatorChar;

			frameworkWinCE_Extends.SerializeExitParameter(new frameworkWinCE_Extends.ExitStruc());

			Assert.False(Directory.Exists(missing));
			Assert.Null(frameworkWinCE_Extends.DeserializeExitParameter());
		}

		[Fact]
		public void MeterJobThatFailsExitsWithOne()
		{
			string bin = AppDomain.CurrentDomain.BaseDirectory;
			// The exe and the dll are copied next to a rewritten config whose link path points
			// into the temp folder, where nothing creates it, so the port cannot open.
			File.Copy(Path.Combine(bin, "HostRemote.exe"), Path.Combine(_folder, "HostRemote.exe"));
			File.Copy(Path.Combine(bin, "PATDataLink.dll"), Path.Combine(_folder, "PATDataLink.dll"));
			File.WriteAllText(Path.Combine(_folder, "HostRemote.exe.config"), File.ReadAllText(Path.Combine(bin, "HostRemote.exe.config")).Replace("/tmp/patmeter.link", Path.Combine(_folder, "link")));

			// Runs under mono with the version argument; stdout is redirected so that the reported
			// error name can be read.
			Process process = Process.Start(new ProcessStartInfo("mono", Path.Combine(_folder, "HostRemote.exe") + " version") { UseShellExecute = false, RedirectStandardOutput = true });
			// Reading the line before WaitForExit keeps the child from blocking on a full pipe.
			Assert.Equal("ComError_SerialPortCouldNotBeOpened", process.StandardOutput.ReadLine());
			process.WaitForExit();

			// A failed meter job ends the process with exit code 1.
			Assert.Equal(1, process.ExitCode);
		}

		[Fact]
		public void BatteryStatusComesFromTheDevice()
		{
			bool acConnect;
			byte batteryPercent;
			// Seeds AC on and 80 percent, which GetBatteryStatus2 must read back through the
			// device.
			File.WriteAllText(_state, "ACLineStatus 1\nBatteryLifePercent 80\n");

			PowerModel.GetBatteryStatus2(out acConnect, out batteryPercent);

			Assert.True(acConnect);
			Assert.Equal(80, batteryPercent);
		}

		[Fact]
		public void BatteryStatusIsUnknownWithoutTheDevice()
		{
			bool acConnect;
			byte batteryPercent;

			// No state file was written, so AC reads as off, the percentage as 255 and DC_Enable
			// as false.
			PowerModel.GetBatteryStatus2(out acConnect, out batteryPercent);

			Assert.False(acConnect);
			Assert.Equal(255, batteryPercent);
			Assert.False(PowerModel.DC_Enable);
		}

		[Fact]
		public void DCEnableFollowsTheMainsUnlessLockedAsBattery()
		{
			File.WriteAllText(_state, "ACLineStatus 1\nBatteryLifePercent 80\nBackupBatteryLifePercent 60\n");
			try
			{
				// Reading DC_Enable also leaves lastBatteryPercent at the file's 80.
				Assert.True(PowerModel.DC_Enable);
				Assert.Equal(80, PowerModel.lastBatteryPercent);
				// Lock_AC_as_OFF is static, so the finally block resets it; left on, it would make
				// DC_Enable false in later tests.
				PowerModel.Lock_AC_as_OFF = true;
				Assert.False(PowerModel.DC_Enable);
			}
			finally
			{
				PowerModel.Lock_AC_as_OFF = false;
			}
		}

		[Theory]
		[InlineData(true, "BKL1: 1000 1 1000 1")]
		[InlineData(false, "BKL1: 1000 1 100 1")]
		public void BacklightIsFullOnMainsAndDimmedOnBatteryUnlessEnabled(bool batteryEnable, string sent)
		{
			// Only the third number differs: 1000 when batteryEnable is true, 100 when it is
			// false.
			Assert.Equal(new[] { sent }, Device("", () => PowerModel.setBackLightOptions(batteryEnable)));
		}

		[Fact]
		public void DisplayAndTouchPowerStatesReachThePowerManager()
		{
			string[] sent = Device("", () =>
			{
				PowerModel.DisplayEnable(PowerModel.PMC_POWER_STATE.off);
				PowerModel.TouchEnable(PowerModel.PMC_POWER_STATE.on);
				PowerModel.DisplayAndTouchEnable(PowerModel.PMC_POWER_STATE.off);
			});

			// Three calls yield four lines because DisplayAndTouchEnable sends two, and the
			// assertion fixes their order.
			Assert.Equal(new[] { "PMC1: 0 1", "PMC1: 1 0", "PMC1: 1 1", "PMC1: 0 1" }, sent);
		}

		[Fact]
		public void SystemOffSuspends()
		{
			// SystemOff is passed as the Action itself and must send exactly one
			// SetSystemPowerState line with this value.
			Assert.Equal(new[] { "SetSystemPowerState 2097152" }, Device("", PowerModel.SystemOff));
		}
	}
}
