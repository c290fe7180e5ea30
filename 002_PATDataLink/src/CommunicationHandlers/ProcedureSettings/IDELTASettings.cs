/*
 * Settings for an IDELTA measurement: a mode, a configuration and an int Time, all plain get/set
 * properties with no checks. The base constructor is given MeasurementType.IDELTA. Both nested
 * enums define None as 0, so a new instance starts at None with Time 0. HostRemote's measure job
 * fills these by name from Name=Value arguments, e.g. Mode=External.
 */
namespace PATDataLink.CommunicationHandlers.ProcedureSettings
{
    public class IDELTASettings : MeasurementSettings
    {
        private IDELTAMode _mode;
        private IDELTAConfiguation _configuration;
        private int _time;

        public IDELTAMode Mode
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

        public IDELTAConfiguation Configuration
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

        public IDELTASettings()
            : base(CommunicationHandler.MeasurementType.IDELTA)
        {

        }

        public enum IDELTAMode
        {
            None = 0,
            External = 1
        }

        public enum IDELTAConfiguation
        {
            None = 0,
            Switched = 1
        }
    }
}
