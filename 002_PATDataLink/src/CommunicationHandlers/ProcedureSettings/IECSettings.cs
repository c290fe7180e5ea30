/*
 * Settings object that only tags itself with the IEC measurement type.
 */
namespace PATDataLink.CommunicationHandlers.ProcedureSettings
{
	public class IECSettings : MeasurementSettings
	{
		public IECSettings()
			: base(CommunicationHandler.MeasurementType.IEC)
		{
		}
	}
}
