/*
 * Settings for the R(LN) measurement. The class has no parameters of its own and fixes the
 * measurement type to RLN in its constructor.
 */
using PATDataLink.CommunicationHandlers;

namespace PATDataLink.CommunicationHandlers.ProcedureSettings
{
    /// <summary>
    /// Settings for R(LN) measurements
    /// </summary>
    public class RLNSettings : MeasurementSettings
    {
        public RLNSettings()
            : base(CommunicationHandler.MeasurementType.RLN)
        {
        }
    }
}
