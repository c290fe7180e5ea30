using System;
using System.Runtime.InteropServices;

namespace Pomocnicze
{
	#region PowerModel
	/// <summary>
	/// Wraps Windows CE power, backlight and power-manager calls from coredll. All members are
	/// static, and every device call opens its handle and closes it again in the same method.
	/// </summary>
	internal class PowerModel
	{
		#region STRUKTURY
		#region SYSTEM_POWER_STATUS_EX2
		/// <summary>
		/// Zawiera informacje o baterii
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal class SYSTEM_POWER_STATUS_EX2
		{
			/// <summary>
			/// Declared as a class, so the instance itself goes to the native call by reference.
			/// Turning it into a struct would need ref in the import. Field order and types must
			/// keep the native layout, because the call checks the size.
			/// </summary>
			public byte ACLineStatus;
			public byte BatteryFlag;
			public byte BatteryLifePercent;
			public byte Reserved1; 
			public uint BatteryLifeTime;
			public uint BatteryFullLifeTime;
			public byte Reserved2;
			public byte BackupBatteryFlag;
			public byte BackupBatteryLifePercent;
			public byte Reserved3;
			public uint BackupBatteryLifeTime;
			public uint BackupBatteryFullLifeTime;
			public uint BatteryVoltage;
			public uint BatteryCurrent;
			public uint BatteryAverageCurrent;
			public uint BatteryAverageInterval;
			public uint BatterymAHourConsumed;
			public uint BatteryTemperature;
			public uint BackupBatteryVoltage;
			public byte BatteryChemistry;
		};
		#endregion
		#region SYSTEM_POWER_STATUS_EX
		[StructLayout(LayoutKind.Sequential)]
		internal class SYSTEM_POWER_STATUS_EX
		{
			public byte ACLineStatus;
			public byte BatteryFlag;
			public byte BatteryLifePercent;
			public byte Reserved1; 
			public UInt32 BatteryLifeTime;
			public UInt32 BatteryFullLifeTime;
			public byte Reserved2;
			public byte BackupBatteryFlag;
			public byte BackupBatteryLifePercent;
			public byte Reserved3;
			public UInt32 BackupBatteryLifeTime;
			public UInt32 BackupBatteryFullLifeTime;
		};
		#endregion
		#region BKL_SETTINGS_INFO
		/// <summary>
		/// Ujemna jasnosc podświetlenia wyświetlacza chroni wyświetlacz przed nadmierną ciemnością
		/// Info z BSP_ADS7843.cpp FocalTech FT3506, BSP spec doc, 3/26/2008
		/// 0 to black, 1000 to max brightness			
		/// Firmware has a light brightness safe guard mechanism that does not let you switch 
		/// to black screen by dragging brightness to the lowest level. And the minimum allowed 
		/// brightness value varies with temperatures. For instance, the MIN brightness at room
		/// temperature is no lower than 350, which should be sufficient for warnings.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct BKL_SETTINGS_INFO
		{
			/// <summary>
			/// Sent to the backlight driver by address with sizeof, so it must stay an unmanaged
			/// value type in this field order. Brightness runs from 0 to 1000.
			/// </summary>
			public Int32 dwBrightness_ExPower;
			public bool  fEnable_ExPower;
			public Int32 dwBrightness_Battery;
			public bool  fEnable_Battery;
		}
		#endregion
		#endregion

		#region VARS
        /// <summary>
        /// Wymuszenie trybu baterii - lepsze podejście
        /// </summary>
        internal static bool Lock_AC_as_OFF = false;
        /// <summary>
        /// Updated only as a side effect of a successful DC_Enable read. It is not updated while
        /// Lock_AC_as_OFF is set or when the read fails.
        /// </summary>
        internal static byte lastBatteryPercent = 100;

		#endregion
		#region PROTECTED

		#region PROTECTED - POWER_STATE
		[DllImport("coredll")]
		static extern uint GetSystemPowerStatusEx(SYSTEM_POWER_STATUS_EX lpSystemPowerStatus, bool fUpdate);

		/// <summary>
		/// Returns the number of bytes filled in. Callers treat the data as valid only when this
		/// equals Marshal.SizeOf of the structure passed.
		/// </summary>
		[DllImport("coredll")]
		static extern uint GetSystemPowerStatusEx2(SYSTEM_POWER_STATUS_EX2 lpSystemPowerStatus, uint dwLen, bool fUpdate);

		[DllImport("coredll.dll", SetLastError=true)]
		static extern int SetSystemPowerState(string psState, int StateFlags, int Options);

		//HANDLE CreateFile(LPCTSTR lpFileName, DWORD dwDesiredAccess, DWORD dwShareMode, LPSECURITY_ATTRIBUTES lpSecurityAttributes, DWORD dwCreationDisposition, DWORD dwFlagsAndAttributes, HANDLE hTemplateFile);
		[System.Runtime.InteropServices.DllImport("coredll.dll")]
		public static extern IntPtr CreateFile(string lpFileName,uint dwDesiredAccess, uint dwShareMode,IntPtr lpSecurityAttributes,uint dwCreationDisposition,uint dwFlagsAndAttributes,IntPtr hTemplateFile);

		//BOOL DeviceIoControl(HANDLE hDevice, DWORD dwIoControlCode, LPVOID lpInBuffer, DWORD nInBufferSize, LPVOID lpOutBuffer, DWORD nOutBufferSize, LPDWORD lpBytesReturned, LPOVERLAPPED lpOverlapped);
		[System.Runtime.InteropServices.DllImport("coredll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool DeviceIoControl(IntPtr hDevice, Int32 dwIoControlCode, [System.Runtime.InteropServices.InAttribute()] IntPtr inBuffer, Int32 nInBufferSize, [System.Runtime.InteropServices.Out()] Int32[] outBuffer, Int32 nOutBufferSize, ref Int32 pBytesReturned, IntPtr lpOverlapped);

		//BOOL CloseHandle(HANDLE hDevice);
		[System.Runtime.InteropServices.DllImport("coredll.dll")]
		public static extern bool CloseHandle(IntPtr hDevice);
		#endregion

		/// <summary>
		/// Only Online counts as connected in this class. BackUp and Unknown are treated the same
		/// as Offline.
		/// </summary>
		internal enum ACLineStatus:byte
		{
			Offline		= 0x00,				// Offline
			Online		= 0x01,				// Online
			BackUp		= 0x02,				// Backup power
			Unknown		= 0xFF,				// Unknown status - unable to read the system power status.
		}
		internal enum BatteryChemistry:byte
		{
			Alkaline	= 0x01,
			NICD		= 0x02,
			NIMH		= 0x03,
			LION		= 0x04,
			LIPOLY		= 0x05,
			ZINCAIR		= 0x06,
			Unknown		= 0xFF,
		}
		/// <summary>
		/// Bit flags that can combine, for example Low | Charging = 0x0A. Unknown (0xFF) sets every
		/// bit, so compare for it before testing single bits.
		/// </summary>
		internal enum BatteryFlag:byte
		{
			High		= 0x01,				// High measured above 66%
			Low			= 0x02,				// Low measured below 33%
			Critical	= 0x04,				// Critical measured below 5%
			Charging	= 0x08,				// Charging is in progress.
			NoBattery	= 0x80,				// No battery, or battery not detected.
			Unknown		= 0xFF,				// Unknown status - unable to read the battery flag information.
		}
		enum PowerState:int
		{
			POWER_STATE_ON				=0x00010000,	// on state
			POWER_STATE_OFF				=0x00020000,	// no power, full off
			POWER_STATE_CRITICAL		=0x00040000,	// critical off
			POWER_STATE_BOOT			=0x00080000,	// boot state
			POWER_STATE_IDLE			=0x00100000,	// idle state - cpu halted but all peripherals full on
			POWER_STATE_SUSPEND			=0x00200000,	// suspend state, system is off (last level saved by kernel)
			POWER_STATE_UNATTENDED		=0x00400000,	// unattended mode - same as on but with things off
			POWER_STATE_RESET			=0x00800000,	// system is reset
			POWER_STATE_USERIDLE		=0x01000000,	// user idle state - backlight is off
			POWER_STATE_PASSWORD		=0x10000000,	// require password on resume

			POWER_STATE_BACKLIGHTOFF = 0x10010000,
			POWER_STATE_POWERON = 0x12010000,
		}
		#endregion

		internal PowerModel() { }

		#region METHODS

		/// <summary>
		/// Odczytanie statusu baterii - 2 wariant
		/// </summary>
		/// <param name="ACConnect"></param>
		/// <param name="batteryPercent"></param>
		internal static void GetBatteryStatus2(out bool ACConnect, out byte batteryPercent)
		{
			SYSTEM_POWER_STATUS_EX2 ps = new SYSTEM_POWER_STATUS_EX2();
			// A short or zero return means the read failed, and the fields of ps are then ignored.
			if ((uint)System.Runtime.InteropServices.Marshal.SizeOf(ps) == PowerModel.GetSystemPowerStatusEx2(ps, (uint)System.Runtime.InteropServices.Marshal.SizeOf(ps), false))
			{
				ACConnect = ((PowerModel.ACLineStatus)ps.ACLineStatus == PowerModel.ACLineStatus.Online);
				batteryPercent = ps.BatteryLifePercent;
			}
			else
			{
				ACConnect = false;
				// 255 is outside the valid 0..100 range and marks a failed read. ACConnect then
				// also reports false.
				batteryPercent = 255;
			}
		}

        internal static bool DC_Enable
		{
			get
			{
                //wymuszenie trybu baterii
                if (Lock_AC_as_OFF) return false;
                
                SYSTEM_POWER_STATUS_EX2 ps = new SYSTEM_POWER_STATUS_EX2();
                if ((uint)System.Runtime.InteropServices.Marshal.SizeOf(ps) == PowerModel.GetSystemPowerStatusEx2(ps, (uint)System.Runtime.InteropServices.Marshal.SizeOf(ps), false))
                {
                    lastBatteryPercent = ps.BatteryLifePercent;
                    // Returns true when AC power is online, regardless of the property name.
                    return ((PowerModel.ACLineStatus)ps.ACLineStatus == PowerModel.ACLineStatus.Online);
                }
                else return false;
			}
		}

		/// <summary>
		/// Ustawienie jasności podświetlenia wyświetlacza
		/// </summary>
		/// <param name="batteryEnable"></param>
		public static void setBackLightOptions(bool batteryEnable)
		{
			IntPtr hDev=System.IntPtr.Zero;
			try
			{
				//Baklight ~BKL1: nie działa na nowych pp70, pp90
				hDev = CreateFile("BKL1:", GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
				if (hDev == (IntPtr)INVALID_HANDLE_VALUE) return;

				int dwIoControlCode = CTL_CODE(FILE_DEVICE_BACKLIGHT, IOCTL_BKL_SETSCREENSETTINGS, METHOD_BUFFERED, FILE_ANY_ACCESS);
				unsafe
				{
					BKL_SETTINGS_INFO BKL_info = new BKL_SETTINGS_INFO();
					BKL_info.dwBrightness_ExPower = 1000;
					BKL_info.fEnable_ExPower = true;
					// 1000 is the top of the brightness range. 100 is a requested value that the
					// firmware floor described on BKL_SETTINGS_INFO may raise.
					if (batteryEnable) BKL_info.dwBrightness_Battery = 1000;
					else BKL_info.dwBrightness_Battery = 100;
					BKL_info.fEnable_Battery = true;
					
					int BytesReturned = 0;
					// Failure is not checked. Together with the catch below, this method never
					// reports whether the brightness was applied.
					DeviceIoControl(hDev,dwIoControlCode, new IntPtr((void*)&BKL_info), sizeof(BKL_SETTINGS_INFO), null, 0, ref BytesReturned, IntPtr.Zero);
				}
			}
			catch (Exception Ex)
			{
				string err = Ex.Message;
			}
			finally
			{
				if (hDev != System.IntPtr.Zero)
				{
					CloseHandle(hDev);
					hDev=System.IntPtr.Zero;
				}
			}
		}

        /// <summary>
		/// Miękki reset urządzenia
		/// </summary>
		public static void ResetSystem()
		{
            // Waits 4 s before touching power state. When AC is not online, the system is
            // suspended first, and the reset request follows only after the suspend call returns.
            System.Threading.Thread.Sleep(4000);
            if (!DC_Enable) SystemOff();
            SetSystemPowerState(null, (int)PowerState.POWER_STATE_RESET, 0);
        }

        //Wyciszenie ekranu i przejście w tryb usypiania komputera
		//Po prostu przejście komputera w tryb hibernacji
		public static void SystemOff(){
            SetSystemPowerState(null, (int)PowerState.POWER_STATE_SUSPEND, 0);
		}
		#region POWER MANAGER
		private enum PMC_DEV:Int32{
			dev_lcd=0,
				dev_touch=1
		}
		public enum PMC_POWER_STATE:Int32{
			on=0,
				off=1,
		}
		/// <summary>
		/// Two Int32 fields, so 8 bytes are sent to the PMC1 driver.
		/// </summary>
		struct PMC_DEV_INFO{
			public PMC_DEV dev;
			public PMC_POWER_STATE	power_state;
		}
		private enum DevicePowerState:Int32
		{
			Unspecified = -1,
				D0      =  0,         // Fully On: full power, full functionality
				D1      =  1,         // Low Power On: fully functional at low power/performance
				D2      =  2,         // Standby: partially powered with automatic wake
				D3      =  3,         // Sleep: partially powered with device initiated wake
				D4      =  4,         // Off: unpowered
		}
		private enum DeviceName:Int32
		{
			COM4 = 0,
			DCK1 = 1,
			HCD2 = 2,
			NDS0 = 3,
			OTG1 = 4,
			OTG2 = 5,
			SHC1 = 6,
			WAV1 = 7
		}

		private const int FILE_DEVICE_UNKNOWN = 0x00000022;
		private const int FILE_DEVICE_BACKLIGHT = 0x0000113; //BKL1
		private const int METHOD_BUFFERED = 0;
		private const int FILE_ANY_ACCESS = 0;
		private const int FILE_ATTRIBUTE_NORMAL = 0x80;

		private const uint OPEN_EXISTING = 3;
		private const uint GENERIC_READ = 0x80000000;
		private const uint GENERIC_WRITE = 0x40000000;
		private const int INVALID_HANDLE_VALUE = -1;

		//komendy zapytań do urządzenia:
		private const int IOCTL_PMC_SETDEVICEPOWER = 257;
		private const int IOCTL_BKL_SETSCREENSETTINGS = 0x103;
		
		/// <summary>
		/// Packs an IOCTL code as type&lt;&lt;16 | access&lt;&lt;14 | func&lt;&lt;2 | method. For
		/// the backlight: 0x113&lt;&lt;16 | 0x103&lt;&lt;2 = 0x0113040C. For PMC: 0x22&lt;&lt;16 |
		/// 257&lt;&lt;2 = 0x00220404.
		/// </summary>
		private static int CTL_CODE(int DeviceType,int func,int Method,int Access){ return (((DeviceType) << 16) | ((Access) << 14) | ((func) << 2) | (Method));}
		/// <summary>
		/// Wlaczenie / właczenie wświetlacza - sterownik nie dostilowany
		/// </summary>
		public static void DisplayEnable(PMC_POWER_STATE enable)
		{
			IntPtr hDev=System.IntPtr.Zero;
			try
			{
				// Open a handle to the platform builder device driver.
				hDev = CreateFile("PMC1:", GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
				if (hDev == (IntPtr)INVALID_HANDLE_VALUE) return;

				// Calculate the device IO control code. This is a macro that is defined in the platform builder source file: public\common\oak\inc\pmpwr.h
				// It is defined at compile time as a constant.
				int dwIoControlCode = CTL_CODE(FILE_DEVICE_UNKNOWN, IOCTL_PMC_SETDEVICEPOWER, METHOD_BUFFERED, FILE_ANY_ACCESS);
				unsafe
				{
					PMC_DEV_INFO pmService = new PMC_DEV_INFO();
					pmService.dev = PMC_DEV.dev_lcd;
					pmService.power_state = enable;

					Int32 BytesReturned = 0;
					DeviceIoControl(hDev,dwIoControlCode, new IntPtr((void*)&pmService), sizeof(PMC_DEV_INFO), null, 0, ref BytesReturned, IntPtr.Zero);
				}
			}
			catch (Exception Ex)
			{
				string err = Ex.Message;
			}
			finally
			{
				if (hDev != System.IntPtr.Zero)
				{
					CloseHandle(hDev);
					hDev=System.IntPtr.Zero;
				}
			}
		}
		/// <summary>
		/// Wlaczenie / wyłaczenie panelu dotykowego - sterownik nie dostilowany
		/// </summary>
		public static void TouchEnable(PMC_POWER_STATE enable)
		{
			IntPtr hDev=System.IntPtr.Zero;
			try
			{
				// Open a handle to the platform builder device driver.
				hDev = CreateFile("PMC1:", GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
				if (hDev == (IntPtr)INVALID_HANDLE_VALUE) return;

				// Calculate the device IO control code. This is a macro that is defined in the platform builder source file: public\common\oak\inc\pmpwr.h
				// It is defined at compile time as a constant.
				int dwIoControlCode = CTL_CODE(FILE_DEVICE_UNKNOWN, IOCTL_PMC_SETDEVICEPOWER, METHOD_BUFFERED, FILE_ANY_ACCESS);
				unsafe
				{
					PMC_DEV_INFO pmService = new PMC_DEV_INFO();
					pmService.dev = PMC_DEV.dev_touch;
					pmService.power_state = enable;

					Int32 BytesReturned = 0;
					DeviceIoControl(hDev,dwIoControlCode, new IntPtr((void*)&pmService), sizeof(PMC_DEV_INFO), null, 0, ref BytesReturned, IntPtr.Zero);
				}
			}
			catch (Exception Ex)
			{
				string err = Ex.Message;
			}
			finally
			{
				if (hDev != System.IntPtr.Zero)
				{
					CloseHandle(hDev);
					hDev=System.IntPtr.Zero;
				}
			}
		}

		/// <summary>
		/// Wlaczenie / właczenie wświetlacza - sterownik nie dostilowany
		/// </summary>
		public static void DisplayAndTouchEnable(PMC_POWER_STATE enable)
		{
			IntPtr hDev=System.IntPtr.Zero;
			try
			{
				// Open a handle to the platform builder device driver.
				hDev = CreateFile("PMC1:", GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
				if (hDev == (IntPtr)INVALID_HANDLE_VALUE) return;

				// Calculate the device IO control code. This is a macro that is defined in the platform builder source file: public\common\oak\inc\pmpwr.h
				// It is defined at compile time as a constant.
				int dwIoControlCode = CTL_CODE(FILE_DEVICE_UNKNOWN, IOCTL_PMC_SETDEVICEPOWER, METHOD_BUFFERED, FILE_ANY_ACCESS);
				unsafe
				{
					PMC_DEV_INFO pmServiceLcd = new PMC_DEV_INFO();
					pmServiceLcd.dev = PMC_DEV.dev_lcd;
					pmServiceLcd.power_state = enable;
					PMC_DEV_INFO pmServiceTouch = new PMC_DEV_INFO();
					pmServiceTouch.dev = PMC_DEV.dev_touch;
					pmServiceTouch.power_state = enable;

					Int32 BytesReturned = 0;
					// The touch panel is switched before the LCD, and both requests share the one
					// handle.
					DeviceIoControl(hDev,dwIoControlCode, new IntPtr((void*)&pmServiceTouch), sizeof(PMC_DEV_INFO), null, sizeof(Int32), ref BytesReturned, IntPtr.Zero);
					DeviceIoControl(hDev,dwIoControlCode, new IntPtr((void*)&pmServiceLcd), sizeof(PMC_DEV_INFO), null, sizeof(Int32), ref BytesReturned, IntPtr.Zero);
				}
			}
			catch (Exception Ex)
			{
				string err = Ex.Message;
			}
			finally
			{
				if (hDev != System.IntPtr.Zero)
				{
					CloseHandle(hDev);
					hDev=System.IntPtr.Zero;
				}
			}
		}
		#endregion
		#endregion
	}
	#endregion
}
