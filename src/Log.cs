using System;
using System.IO;

namespace DorvoTix
{
    // Appends a timestamped line to a log file in the temp folder.
    static class Log
    {
        /// <summary>
        /// Any write failure is swallowed, so logging never throws into the caller.
        /// </summary>
        public static void Write(string s)
        {
            try
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "dorvotix-cliente.log"), DateTime.Now.ToString("s") + " " + s + Environment.NewLine);
            }
            catch { }
        }
    }
}
