/*
 * Serial link settings for the meter, all held as strings read from configuration.
 */
namespace PATDataLink.CommunicationHandlers
{
	public class DataLinkSettings
	{
		#region Public Properties

		public string PortName { get; set; }
		public string BaudRate { get; set; }
		public string Parity { get; set; }
		public string DataBits { get; set; }
		public string StopBits { get; set; }

		#endregion
	}
}
