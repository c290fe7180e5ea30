/*
 * Settings holder that passes its measurement type to MeasurementSettings and stores Voltage, Mode
 * and Time exactly as assigned, with no range checks.
 */
namespace PATDataLink.CommunicationHandlers.ProcedureSettings
{
    public class RISOSettings : MeasurementSettings
    {
        private RISOVoltage _voltage;
        private RISOMode _mode;
        private int _time;

        public RISOVoltage Voltage
        {
            get
            {
                return _voltage;
            }
            set
            {
                _voltage = value;
            }
        }

        public RISOMode Mode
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

        public RISOSettings()
            : base(CommunicationHandler.MeasurementType.RISO)
        {

        }

        /// <summary>
        /// None is 0, so a new instance reports Voltage as None until it is set.
        /// </summary>
        public enum RISOVoltage
        {
            None = 0,
            U100V = 1,
            U250V = 2,
            U500V = 3
        }

        /// <summary>
        /// None is -1 rather than 0, so a new instance's Mode defaults to ProbeToProbe, whose value
        /// is 0, not to None. No member has the value 3; SocketToProbe is 4.
        /// </summary>
        public enum RISOMode
        {
            None = -1,
            ProbeToProbe = 0,
            IEC = 1,
            Socket = 2,
            SocketToProbe = 4
        }
    }
}
