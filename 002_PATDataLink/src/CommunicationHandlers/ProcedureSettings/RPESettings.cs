/*
 * Settings holder that passes its measurement type to MeasurementSettings and stores Current,
 * Method and Time as assigned, with no range checks.
 */
namespace PATDataLink.CommunicationHandlers.ProcedureSettings
{
    public class RPESettings : MeasurementSettings
    {
        private RPECurrent _current;
        private RPEMethod _method;
        private int _time;

        public RPECurrent Current
        {
            get
            {
                return _current;
            }
            set
            {
                _current = value;
            }
        }

        public RPEMethod Method
        {
            get
            {
                return _method;
            }
            set
            {
                _method = value;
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

        public RPESettings()
            : base(CommunicationHandler.MeasurementType.RPE)
        {

        }

        /// <summary>
        /// None is 0, so a new instance reports Current as None until it is set.
        /// </summary>
        public enum RPECurrent
        {
            None = 0,
            I200mA = 1,
            I10A = 2,
            I25A = 3
        }

        /// <summary>
        /// None is 0 here as well, so Method starts as None, and Time starts at 0.
        /// </summary>
        public enum RPEMethod
        {
            None = 0,
            ThreePointProbe = 1,
            FourPointProbe = 2,
            IEC = 3
        }
    }
}
