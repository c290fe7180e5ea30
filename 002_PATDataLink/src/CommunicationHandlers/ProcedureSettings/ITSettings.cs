/*
 * Settings for an IT measurement: a configuration and an int Time with no checks, tied to
 * MeasurementType.IT through the base constructor. ITConfiguation has None as 0, so a new instance
 * holds None and Time 0.
 */
namespace PATDataLink.CommunicationHandlers.ProcedureSettings
{
    public class ITSettings : MeasurementSettings
    {
        private ITConfiguation _configuration;
        private int _time;

        public ITConfiguation Configuration
        {
            get
            {
                return _configuration;
            }
            set
            {
                _configuration = value;
            }
        }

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

        public ITSettings()
            : base(CommunicationHandler.MeasurementType.IT)
        {

        }

        public enum ITConfiguation
        {
            None = 0,
            Switched = 1
        }
    }
}
