/*
 * Settings holder that passes its measurement type to MeasurementSettings and stores Time without
 * any validation.
 */
namespace PATDataLink.CommunicationHandlers.ProcedureSettings
{
    public class ISUBSettings : MeasurementSettings
    {
        /// <summary>
        /// Defaults to 0 until set.
        /// </summary>
        private int _time;

        public int Time
        {
            get
            {
                return _time;
            }
            set
            {
                _time = value;
            }
        }

        public ISUBSettings()
            : base(CommunicationHandler.MeasurementType.ISUB)
        {

        }
    }
}
