using System;

namespace DarkLogger
{
    /// <summary>
    /// Writes the downloader's steps, warnings and exceptions to standard error, one entry a line.
    /// </summary>
    public class DebugLogger
    {
        private static DebugLogger _instance;

        public static DebugLogger Instance
        {
            get
            {
                return _instance ?? (_instance = new DebugLogger());
            }
        }

        public void Log(string message)
        {
            Write("LOG", message);
        }

        public void Warning(string message)
        {
            Write("WARNING", message);
        }

        public void Exception(Exception ex)
        {
            // ToString carries the inner exceptions, so a wrapped cause such as a 404 can be read.
            Write("EXCEPTION", ex.ToString());
        }

        private void Write(string level, string message)
        {
            Console.Error.WriteLine(String.Format("[{0}] {1}", level, message));
        }
    }
}
