namespace PATDataLink.MessageFrames.SendFrames
{
    internal class SendFrameHandler
    {
        private FrameType _frameType;
        private ISendDataFrame _dataFrame;

        public FrameType FrameType
        {
            get
            {
                return _frameType;
            }
        }

        public ISendDataFrame DataFrame
        {
            get
            {
                return _dataFrame;
            }
            set
            {
                _dataFrame = value;
            }
        }

        public SendFrameHandler(FrameType frameType)
        {
            _frameType = frameType;
        }
    }
}
