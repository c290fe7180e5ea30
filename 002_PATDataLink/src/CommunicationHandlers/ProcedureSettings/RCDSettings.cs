namespace PATDataLink.CommunicationHandlers.ProcedureSettings
{
    // RCD function measurement settings
    public class RCDSettings : MeasurementSettings
    {
        // Start-up mode
        public enum RCDMode
        {
            /// <summary>
            /// None is -1, but a new RCDSettings holds 0 in every enum field. So Mode starts as
            /// UbRe, Type as Normal, Quantity as Half, Phase as Negative and Current as I10mA until
            /// they are set.
            /// </summary>
            None = -1,
            UbRe = 0,
            Ta = 1,
            IaTai = 2,
            CleanUp = 3
        }

        // Trip-out type
        public enum RCDType
        {
            None = -1,
            Normal = 0,
            ShortDelay = 1
        }

        // Amoung
        public enum RCDQuantity
        {
            None = -1,
            /// <summary>
            /// These are positional codes, not amperes: Five is 3.
            /// </summary>
            Half = 0,
            One = 1,
            Two = 2,
            Five = 3
        }

        // Mains polarity
        public enum RCDPhase
        {
            None = -1,
            Negative = 0,
            Positive = 1
        }

        // Instantaneous current
        public enum RCDCurrent
        {
            None = -1,
            /// <summary>
            /// These are positional codes, not milliamps: I30mA is 2.
            /// </summary>
            I10mA = 0,
            I15mA = 1,
            I30mA = 2
        }

        private float _reUncorrected;
        private RCDMode _mode;
        private RCDType _type;
        private RCDQuantity _quantity;
        private RCDPhase _phase;
        private RCDCurrent _current;

        /// <summary>
        /// Resistance uncorrected
        /// </summary>
        public float ReUncorrected
        {
            set { _reUncorrected = value; }
            get { return _reUncorrected; }
        }

        /// <summary>
        /// Set the start-up mode
        /// </summary>
        public RCDMode Mode
        {
            set { _mode = value; }
            get { return _mode; }
        }

        /// <summary>
        /// Set the trip-out type
        /// </summary>
        public RCDType Type
        {
            set { _type = value; }
            get { return _type; }
        }

        /// <summary>
        /// Set the trip quantity (rated current) expressed in amp 
        /// </summary>
        public RCDQuantity Quantity
        {
            set { _quantity = value; }
            get { return _quantity; }
        }

        /// <summary>
        /// Set the mains polarity
        /// </summary>
        public RCDPhase Phase
        {
            set { _phase = value; }
            get { return _phase;}
        }

        /// <summary>
        /// Set the instantaneous current
        /// </summary>
        public RCDCurrent Current
        {
            set { _current = value; }
            get { return _current; }
        }

        /// <summary>
        /// Fixes the measurement type to RCD. The properties only store values; nothing here checks
        /// them.
        /// </summary>
        public RCDSettings()
            : base(CommunicationHandler.MeasurementType.RCD)
        {
        }
    }
}
