/*
 * Reads newline-terminated lines from a text reader through a reused 8192-char buffer, and refuses
 * any line whose content would grow past a character cap. The buffer, _position and _length
 * persist between calls, so characters after one newline start the next call's line.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MiriTo.Service.Ipc
{
    
    public sealed class BoundedLineReader
    {
        /// <summary>
        /// 4194304 chars is 4 MB by the message's own division (4194304 / 1048576 = 4).
        /// </summary>
        public const int DefaultMaxChars = 4194304;

        private readonly TextReader _reader;
        private readonly int _maxChars;

        private readonly char[] _buffer;

        /// <summary>
        /// Unread characters are _buffer[_position.._length); the two are equal when the next pass
        /// must refill.
        /// </summary>
        private int _position;

        private int _length;

        public BoundedLineReader(TextReader reader, int maxChars)
        {
            _reader = reader;
            _maxChars = maxChars;
            _buffer = new char[8192];
        }

        public async Task<string> ReadLineAsync(CancellationToken ct)
        {
            StringBuilder? line = null;
            while (true)
            {
                if (_position == _length)
                {
                    _length = await _reader.ReadAsync(_buffer.AsMemory(), ct).ConfigureAwait(false);
                    _position = 0;
                    if (_length == 0)
                    {
                        // At end of input this returns null if nothing was read in this call,
                        // otherwise the unterminated final line.
                        return line?.ToString();
                    }
                }
                int newline = Array.IndexOf(_buffer, '\n', _position, _length - _position);
                int end = ((newline < 0) ? _length : newline);
                if (line == null)
                {
                    line = new StringBuilder();
                }
                // The cap is checked before appending and counts content only, not the newline.
                // For example, with maxChars 10, 8 collected chars plus a 3-char chunk throw.
                if (line.Length + (end - _position) > _maxChars)
                {
                    throw new InvalidDataException($"The request was larger than {_maxChars / 1048576} MB and was refused.");
                }
                line.Append(_buffer, _position, end - _position);
                if (newline >= 0)
                {
                    _position = newline + 1;
                    break;
                }
                _position = _length;
            }
            // A trailing '\r' is dropped so CRLF and LF lines read alike, though it still counted
            // toward the cap.
            if (line.Length > 0)
            {
                StringBuilder sb = line;
                if (sb[sb.Length - 1] == '\r')
                {
                    line.Length--;
                }
            }
            return line.ToString();
        }
    }
}
