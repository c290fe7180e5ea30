using System.Configuration;
using PATDataLink.CommunicationHandlers;

namespace Pomocnicze
{
	/// <summary>
	/// Konfiguracja programu (HostRemote.exe.config, appSettings)
	/// </summary>
	internal static class xmlConfiguration
	{
		/// <summary>
		/// Folder watchdoga, zakonczony separatorem
		/// </summary>
		internal static string Watchdog = ConfigurationManager.AppSettings["Watchdog"];

		/// <summary>
		/// Ustawienia lacza z miernikiem
		/// </summary>
		internal static DataLinkSettings DataLinkSettings
		{
			get
			{
				DataLinkSettings settings = new DataLinkSettings();
				settings.PortName = ConfigurationManager.AppSettings["PortName"];
				settings.BaudRate = ConfigurationManager.AppSettings["BaudRate"];
				settings.Parity = ConfigurationManager.AppSettings["Parity"];
				settings.DataBits = ConfigurationManager.AppSettings["DataBits"];
				settings.StopBits = ConfigurationManager.AppSettings["StopBits"];
				return settings;
			}
		}
	}
}
