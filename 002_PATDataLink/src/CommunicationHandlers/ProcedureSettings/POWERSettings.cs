namespace PATDataLink.CommunicationHandlers.ProcedureSettings
{
    /// <summary>
    /// POWER function measurement settings
    /// </summary>
    public class POWERSettings : MeasurementSettings
    {
        /// <summary>
        /// Source of energy
        /// </summary>
        public enum POWERMode
        {
            /// <summary>
            /// None is 0 here, unlike the RCDIEC enums, so a new instance starts with Mode None.
            /// </summary>
            None = 0,
            External = 1,
            Internal = 2
        }

        private POWERMode _mode;
        private int _time;

        /// <summary>
        /// Set the source of energy mode
        /// </summary>
        public POWERMode Mode
        {
            set { _mode = value; }
            get { return _mode; }
        }

        /// <summary>
        /// Measurement time
        /// </summary>
        public int Time
        {
            set { _time = value; }
            get { return _time; }
        }

        /// <summary>
        /// Tags these settings with measurement type S; Time stays 0 until set.
        /// </summary>
        public POWERSettings()
            : base(CommunicationHandler.MeasurementType.S)
        {
        }
    }
}
