using System;

namespace ValnoZa.General
{
    /// <summary>
    /// One shared logger: each error is written to standard error as one line with its time.
    /// Socket threads call it, so one writer at a time.
    /// </summary>
    public class Logger
    {
        private static Logger the_instance = new Logger();

        public static Logger GetInstance()
        {
            return the_instance;
        }

        public void Error(string text)
        {
            lock (this)
            {
                Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " ERROR: " + text);
            }
        }
    }
}
