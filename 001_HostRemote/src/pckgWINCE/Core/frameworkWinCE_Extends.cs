using System;
using System.IO;
using System.Xml.Serialization;
using System.Reflection;

namespace Pomocnicze
{
	//klasa rozszerzająca obsługi WINCE.NET
	public class frameworkWinCE_Extends
	{
		#region DEFINICJE
		/// <summary>
		/// Members after ConnectToPC get the implicit values 2..5 (PowerOff=2 … Reset=5). Inserting
		/// a member shifts them. XmlSerializer writes member names, so renaming one breaks reading
		/// existing exitInfo.xml files.
		/// </summary>
		public enum ExitCode : int
		{
            /// <summary>
            /// Kod powrotno oznacza, że nie udało się wyświetlić porządnego kodu
            /// </summary>
            Error = -1,
            /// <summary>
			/// Zamknięcie serwisu bez dodatkowych parametrow - tylko zamyka serwis i wczytuje ponownie start databid
			/// Serwis wykorzystujący powyższe powinien być uruchamiany poprzez watchdog !
			/// </summary>
			SerwisClose = 0,
			/// <summary>
			/// Podłączenie do komputera
			/// </summary>
			ConnectToPC = 1,
			/// <summary>
			/// Wyłączenie zasilania
			/// </summary>
			PowerOff,
			/// <summary>
			/// Potrzebaupadku
			/// </summary>
			UpdateNeed,
			/// <summary>
			/// Rozłączenie do komputera
			/// </summary>
			Close,
            /// <summary>
            /// Wymuszenie miękkiego reset
            /// </summary>
            Reset
		}
		#region SERIALIZATION
		[Serializable]
		public class ExitStruc
		{
			/// <summary>
			/// Error is the default, so an exitInfo.xml without an exitCode element reads back as
			/// Error.
			/// </summary>
			public ExitCode exitCode = ExitCode.Error;
			/// <summary>
			/// XmlSerializer needs public fields and a public parameterless constructor on this
			/// class.
			/// </summary>
			public string PIN = "123";
			public string SerialNumber = "112233";
			public string MeterName = "PAT";
		}
		#endregion
		#endregion

		#region REFLEKSJA
		/// <summary>
		/// NazwaPlikuSerwisu
		/// </summary>
		/// <returns></returns>
		internal static string GetApplicationFileName()
		{
			return Path.GetFileName(Assembly.GetExecutingAssembly().GetName().CodeBase);
		}

		/// <summary>
		/// Wersja serwisu
		/// </summary>
		/// <returns></returns>
		internal static string GetApplicationVersion()
		{
			return Assembly.GetExecutingAssembly().GetName().Version.ToString();
		}

		/// <summary>
		/// Bezwzgledna sciezka serwisu
		/// </summary>
		/// <returns></returns>
		internal static string GetApplicationPath()
		{
			// The trailing backslash lets callers append a file name directly.
			return System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase) + "\\";
		}
		/// <summary>
		/// Pobranie ENUM
		/// </summary>
		/// <param name="enumType"></param>
		/// <returns></returns>
		internal static int[] GetValues(Type enumType)
		{
			if (enumType.BaseType != typeof(System.Enum))
				throw new ArgumentException("enumType parameter is not a System.Enum");
			FieldInfo[] fields = enumType.GetFields(BindingFlags.Static | BindingFlags.Public);
			int[] x = new int[fields.Length];
			for (int i = 0; i < fields.Length; i++)
				x[i] = (int)fields[i].GetValue(null);
			return (x);
		}
		#endregion

		#region EXITPARAMETERS
		/// <summary>
		/// Serializacja parametrów do watchdoga
		/// </summary>
		/// <param name="dane"></param>
		internal static void SerializeExitParameter(ExitStruc dane)
		{
            // Nothing is written when the watchdog directory is missing. Watchdog is concatenated
            // directly with the file name, so it must end with a separator.
            if (System.IO.Directory.Exists(xmlConfiguration.Watchdog))
            {
                TextWriter sw = null;
                XmlSerializer xmlS = null;
                try
                {
                    xmlS = new XmlSerializer(dane.GetType());
                    // false overwrites any previous exitInfo.xml instead of appending. Unlike the
                    // reader, write errors are not caught and reach the caller.
                    sw = new StreamWriter(xmlConfiguration.Watchdog + "exitInfo.xml", false);
                    xmlS.Serialize(sw, dane);
                }
                finally
                {
                    if (sw != null)
                    {
                        sw.Flush();
                        sw.Close();
                        sw = null;
                    }

                    if (xmlS != null)
                    {
                        xmlS = null;
                    }
                    System.GC.Collect();
                }
            }
		}
		/// <summary>
		/// Deserializacja parametrów watchogga
		/// </summary>
		internal static ExitStruc DeserializeExitParameter()
		{
			TextReader sw = null;
			XmlSerializer xmlS = null;
            // Returns null when the file is missing, unreadable or holds another type. Callers
            // must check for null before use.
            ExitStruc retInfo = null;
			try
			{
				xmlS = new XmlSerializer(typeof(ExitStruc));
                sw = new StreamReader(xmlConfiguration.Watchdog + "exitInfo.xml");
                object ret = xmlS.Deserialize(sw);
                if (ret is ExitStruc) retInfo = (ExitStruc)ret;
                else retInfo = null;
			}
			catch
			{
				//pliku może nie być - oczywistość!
			}
			finally
			{
				if (sw != null)
				{
					sw.Close() ;
					sw = null;
				}
				if (xmlS != null)
				{
					xmlS = null;
				}
				System.GC.Collect();
			}
            return retInfo;
		}
		#endregion
	}
}
