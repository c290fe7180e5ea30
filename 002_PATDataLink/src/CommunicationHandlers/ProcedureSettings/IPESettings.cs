/*
 * Settings for an IPE measurement with a mode, a configuration and an int Time, stored without any
 * checks. The constructor ties the instance to MeasurementType.IPE. Both nested enums have None as
 * 0, so new settings start at None with Time 0. The measure job in HostRemote sets them by
 * property name, e.g. Configuration=Switched.
 */
namespace PATDataLink.CommunicationHandlers.ProcedureSettings
{
    public class IPESettings : MeasurementSettings
    {
        private IPEMode _mode;
        private IPEConfiguation _configuration;
        private int _time;

        public IPEMode Mode
        {
            get
            {
                return _mode;
            }
            set
            {
                _mode = value;
            }
        }

        public IPEConfiguation Configuration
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

        public IPESettings()
            : base(CommunicationHandler.MeasurementType.IPE)
        {

        }

        public enum IPEMode
        {
            None = 0,
            External = 1
        }

        public enum IPEConfiguation
        {
            None = 0,
            Switched = 1
        }
    }
}
