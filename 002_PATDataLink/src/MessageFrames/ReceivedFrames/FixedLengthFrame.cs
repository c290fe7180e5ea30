/*
 * Collects an incoming reply of a length known in advance, one byte at a time, and reports whether
 * it is complete and whether its CRC matches. After the third byte it checks for a three-byte
 * not-acknowledge frame: a leading '!' followed by the two CRC bytes of that '!'. Once such a
 * frame is flagged, IsFrameCRCCorrect returns true without checking the whole buffer, even though
 * fewer than Length bytes may have arrived.
 */
using PATDataLink.CycleRedundancyCheck;

namespace PATDataLink.MessageFrames.ReceivedFrames
{
    internal class FixedLengthFrame : IReceivedDataFrame
    {
        private byte[] _dataBytes;
        private int _length;
        private int _lastIndex;

        private bool _isNotAcknowledge;

        public byte[] Data
        {
            get
            {
                return _dataBytes;
            }
        }
        public int Length
        {
            get
            {
                return _length;
            }
        }

        public int LastIndex
        {
            get
            {
                return _lastIndex;
            }
        }

        public bool IsDataFrameComplete
        {
            get
            {
                // Complete once the last written index is Length - 1; for example, with Length 5
                // this is true after the fifth byte, when _lastIndex is 4.
                if(_lastIndex+1==_length)
                {
                    return true;
                }
                return false;
            }
        }

        public bool IsNotAcknowledge
        {
            get
            {
                return _isNotAcknowledge;
            }
        }

        private void DetectNotAcknowledgeFrame()
        {
            if (_dataBytes[0] == (byte)'!')
            {
                byte[] auxiliar = new byte[3];

                auxiliar[0] = _dataBytes[0];
                auxiliar[1] = _dataBytes[1];
                auxiliar[2] = _dataBytes[2];
                // CRC.Check computes the CRC of the '!' byte alone and compares it with bytes 1
                // and 2.
                if (CRC.Check(auxiliar))
                {
                    _isNotAcknowledge = true;
                }
            }
        }

        public bool IsFrameCRCCorrect
        {
            get
            {
                if(_isNotAcknowledge==true)
                {
                    return true;
                }

                // Checks the whole buffer, whose last two positions must hold the CRC of the bytes
                // before them; positions not yet filled are still zero.
                if (CRC.Check(_dataBytes))
                {
                    return true;
                }
                return false;
            }
        }

        public FixedLengthFrame(int length)
        {
            _length = length;
            // -1 means no byte has been stored yet, so the first AddByte writes index 0.
            _lastIndex = -1;
            _dataBytes = new byte[_length];
        }

        public void AddByte(byte next)
        {
            _lastIndex = _lastIndex + 1;
            // A byte beyond Length throws an index-out-of-range exception, so callers must stop
            // once IsDataFrameComplete is true.
            _dataBytes[_lastIndex] = next;

            // Runs only at the moment the third byte arrives, so a frame with Length below 3 is
            // never flagged as not-acknowledge.
            if (_lastIndex == 2)
            {
                DetectNotAcknowledgeFrame();
            }
        }
    }
}
