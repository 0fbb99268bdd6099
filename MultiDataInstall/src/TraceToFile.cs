using System;
using System.IO;

namespace MultiBase.Common
{
    /// <summary>
    /// Appends time-stamped lines to a log file
    /// </summary>
    public class TraceToFile
    {
        #region Data members
        public string mFileName;
        // The copy worker thread and the UI thread write to the same file.
        private static object mLock = new object();
        #endregion
        /// <summary>
        /// Append one line, prefixed with the current time
        /// </summary>
        public void write(string txt)
        {
            lock (mLock)
            {
                File.AppendAllText(mFileName,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + txt + Environment.NewLine);
            }
        }
    }
}
