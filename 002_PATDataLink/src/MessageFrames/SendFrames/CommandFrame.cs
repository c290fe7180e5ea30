/*
 * Outgoing frame that wraps a caller-supplied byte array as it is, with Length fixed to that
 * array's length when the frame is constructed.
 */
namespace PATDataLink.MessageFrames.SendFrames
{
    internal class CommandFrame : ISendDataFrame
    {
        private int _length;
        private byte[] _dataBytes;

        public int Length
        {
            get
            {
                return _length;
            }
        }

        public byte[] Data
        {
            get
            {
                return _dataBytes;
            }
        }

        public CommandFrame(byte[] dataBytes)
        {
            _length = dataBytes.Length;
            // The array is kept by reference, so later changes to its contents show in Data; a
            // null array throws on the line above.
            _dataBytes = dataBytes;
        }
    }
}
