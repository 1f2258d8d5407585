/*
 * Collects log lines in memory, each stamped with the time and echoed to the console. Flush
 * appends them to <process name>.log under a year\month-day folder relative to the current
 * directory, then empties the buffer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace LogFile
{
    public class Log
    {
        public static string FileName = null;
        private static StringBuilder m_strMessage = null;

        public static void AppendLine(string strMessage)
        {
            // Produces lines like "14:05:09\tStart!!!" followed by a newline.
            string str = String.Format("{0:HH}:{0:mm}:{0:ss}\t{1}{2}",
                DateTime.Now, strMessage, Environment.NewLine);
            Console.Write(str);
            if (m_strMessage == null)
            {
                m_strMessage = new StringBuilder();
            }
            m_strMessage.Append(str);
        }

        public static void Flush()
        {
            // A relative "yyyy\MM-dd" folder, so each day's log goes to its own folder under the
            // current directory.
            string dir_str = String.Format("{0:yyyy}\\{0:MM-dd}", DateTime.Now);
            if (m_strMessage == null)
            {
                m_strMessage = new StringBuilder();
            }
            if (Log.FileName == null)
            {
                Log.FileName = Process.GetCurrentProcess().ProcessName + ".log";
            }

            try
            {
                // Nothing to write means no folder or file is created.
                if (m_strMessage.Length == 0)
                {
                    return;
                }
                if (!Directory.Exists(dir_str))
                {
                    Directory.CreateDirectory(dir_str);
                }
                using (var debug_log = new FileStream(dir_str + "\\" + FileName, FileMode.Append,
                    FileAccess.Write, FileShare.ReadWrite))
                {
                    StreamWriter write_file = new StreamWriter(debug_log);
                    write_file.Write(m_strMessage.ToString());
                    write_file.Close();
                    // The buffer is emptied only after a successful write, so lines kept after a
                    // failed flush are written by the next one.
                    m_strMessage.Remove(0, m_strMessage.Length);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
