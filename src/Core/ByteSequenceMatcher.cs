using System.Text;

namespace Core
{
    /// <summary>
    /// Matches a byte stream, byte by byte, against a fixed word
    /// </summary>
    public class ByteSequenceMatcher
    {
        private byte[] _byteBuf;
        private int _indexIn;
        private int _totalMatchCount;

        public ByteSequenceMatcher(string sWord)
        {
            _byteBuf = this.EncodeWord(sWord);
        }

        private byte[] EncodeWord(string sWord)
        {
            return new UTF8Encoding().GetBytes(sWord);
        }

        public int GetPatternLength()
        {
            return _byteBuf.Length;
        }

        public int GetTotalMatchCount()
        {
            return _totalMatchCount;
        }

        /// <summary>
        /// Feed the next byte
        /// </summary>
        /// <returns>TRUE: when the whole word has just been matched</returns>
        public bool MatchNextByte(byte bIn)
        {
            // On a mismatch the position resets, and the current byte is checked again against the
            // first pattern byte; a match returns true once and restarts for the next occurrence.
            if (bIn == _byteBuf[_indexIn])
            {
                _indexIn++;
                if (_indexIn >= _byteBuf.Length)
                {
                    _indexIn = 0;
                    _totalMatchCount++;
                    return true;
                }
            }
            else
            {
                _indexIn = (bIn == _byteBuf[0]) ? 1 : 0;
            }
            return false;
        }
    }
}
