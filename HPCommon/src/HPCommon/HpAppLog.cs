using System;

namespace HPCommon
{
    /// <summary>
    /// Application log for one source. Each entry is written as one line to the standard error
    /// stream, so the entries of a service or a tool show where it runs.
    /// </summary>
    public class HpAppLog
    {
        private readonly string m_source;

        public HpAppLog() : this("HPCommon")
        {
        }

        public HpAppLog(string source)
        {
            m_source = source;
        }

        public void Debug(string message) { Write("DEBUG", message, null); }
        public void Debug(string message, Exception ex) { Write("DEBUG", message, ex); }
        public void Info(string message) { Write("INFO", message, null); }
        public void Info(string message, Exception ex) { Write("INFO", message, ex); }
        public void Warn(string message) { Write("WARN", message, null); }
        public void Warn(string message, Exception ex) { Write("WARN", message, ex); }
        public void Error(string message) { Write("ERROR", message, null); }
        public void Error(string message, Exception ex) { Write("ERROR", message, ex); }

        private void Write(string level, string message, Exception ex)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " [" + m_source + "] " + message;
            if (ex != null)
            {
                line += "\n" + ex;
            }
            Console.Error.WriteLine(line);
        }
    }
}
