// Stand-in for iikoFront's plugin log (what iikoFront writes to its own log file): keeps each line, and
// writes it to a TextWriter when one is given.
using System;
using System.Collections.Concurrent;
using System.IO;

namespace Resto.Front.Api
{
    public sealed class FrontLog : ILog
    {
        private readonly TextWriter _echo;

        public FrontLog(TextWriter echo = null)
        {
            _echo = echo;
        }

        public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + ": " + exception.Message);

        private void Write(string level, string message)
        {
            string line = level + " " + message;
            Lines.Enqueue(line);
            _echo?.WriteLine("[plugin] " + line);
        }
    }
}
