/*
 * Settings holder for one measurement type; the constructor passes that type to
 * MeasurementSettings, and Mode and Time are stored as given, with no range checks.
 */
namespace PATDataLink.CommunicationHandlers.ProcedureSettings
{
    public class HVTestSettings : MeasurementSettings
    {
        private HVMode _mode;
        private int _time;

        public HVMode Mode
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

        public HVTestSettings()
            : base(CommunicationHandler.MeasurementType.HV)
        {

        }

        /// <summary>
        /// None is 0, so a new instance reports Mode as None until it is set.
        /// </summary>
        public enum HVMode
        {
            None =0,
            U1500V = 1,
            U3000V = 2
        }
    }
}
