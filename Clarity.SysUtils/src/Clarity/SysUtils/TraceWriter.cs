using System;
using System.IO;
using System.Text;

namespace Clarity.SysUtils
{
    /// <summary>
    /// A TextWriter (for a connection's trace output, say) that hands each written line, prefixed with its
    /// source, to a log function.
    /// </summary>
    public class TraceWriter : TextWriter
    {
        private readonly string _source;
        private readonly Action<string> _log;
        private readonly StringBuilder _line = new StringBuilder();

        public TraceWriter(string source, Action<string> log)
        {
            _source = source;
            _log = log;
        }

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            lock (_line)
            {
                if (value == '\n')
                {
                    _log?.Invoke(_source + ": " + _line.ToString().TrimEnd('\r'));
                    _line.Clear();
                }
                else
                {
                    _line.Append(value);
                }
            }
        }
    }
}
