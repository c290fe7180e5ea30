namespace PATDataLink.CommunicationHandlers.ProcedureSettings
{
    // RCDIEC function measurement settings
    public class RCDIECSettings : MeasurementSettings
    {
        // Start-up mode
        public enum RCDIECMode
        {
            /// <summary>
            /// None is -1, outside the value a field gets by default, so it only appears when
            /// assigned.
            /// </summary>
            None = -1,
            UbRe = 0,
            Ta = 1,
            IaTai = 2,
            CleanUp = 3
        }

        // Trip-out type
        public enum RCDIECType
        {
            None = -1,
            Normal = 0,
            ShortDelay = 1
        }

        // Amoung
        public enum RCDIECQuantity
        {
            None = -1,
            Half = 0,
            One = 1,
            Two = 2,
            /// <summary>
            /// Values are positions, not amounts: Five is 3, so casting Quantity to an int gives no
            /// current.
            /// </summary>
            Five = 3
        }

        // Mains polarity
        public enum RCDIECPhase
        {
            None = -1,
            Negative = 0,
            Positive = 1
        }

        // Instantaneous current
        public enum RCDIECCurrent
        {
            None = -1,
            /// <summary>
            /// The value is an index: I10mA is 0, I30mA is 2.
            /// </summary>
            I10mA = 0,
            I15mA = 1,
            I30mA = 2
        }

        private bool _isLNSwapped;
        private float _reUncorrected;
        private RCDIECMode _mode;
        private RCDIECType _type;
        private RCDIECQuantity _quantity;
        private RCDIECPhase _phase;
        private RCDIECCurrent _current;

        /// <summary>
        /// Indicates whether the L and N conductors are swapped
        /// </summary>
        public bool IsLNSwapped
        {
            set { _isLNSwapped = value; }
            get { return _isLNSwapped; }
        }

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
        public RCDIECMode Mode
        {
            set { _mode = value; }
            get { return _mode; }
        }

        /// <summary>
        /// Set the trip-out type
        /// </summary>
        public RCDIECType Type
        {
            set { _type = value; }
            get { return _type; }
        }

        /// <summary>
        /// Set the trip quantity (rated current) expressed in amp 
        /// </summary>
        public RCDIECQuantity Quantity
        {
            set { _quantity = value; }
            get { return _quantity; }
        }

        /// <summary>
        /// Set the mains polarity
        /// </summary>
        public RCDIECPhase Phase
        {
            set { _phase = value; }
            get { return _phase;}
        }

        /// <summary>
        /// Set the instantaneous current
        /// </summary>
        public RCDIECCurrent Current
        {
            set { _current = value; }
            get { return _current; }
        }

        /// <summary>
        /// Enum fields start at 0, not None, so a new instance holds UbRe, Normal, Half, Negative
        /// and I10mA; ReUncorrected is 0 and IsLNSwapped false.
        /// </summary>
        public RCDIECSettings()
            : base(CommunicationHandler.MeasurementType.RCDIEC)
        {
        }
    }
}
