namespace PATDataLink.CommunicationHandlers.ProcedureSettings
{
    /// <summary>
    /// Files of a firmware update
    /// </summary>
    public class UpdateConfig
    {
        /// <summary>
        /// Plain holder: both paths stay null until set, and nothing here checks or opens them.
        /// </summary>
        private string _infoFilePath;
        private string _hexFilePath;

        /// <summary>
        /// Firmware information file
        /// </summary>
        public string InfoFilePath
        {
            set { _infoFilePath = value; }
            get { return _infoFilePath; }
        }

        /// <summary>
        /// Firmware image file
        /// </summary>
        public string HexFilePath
        {
            set { _hexFilePath = value; }
            get { return _hexFilePath; }
        }
    }
}
