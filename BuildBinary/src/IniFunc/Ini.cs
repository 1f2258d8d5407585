/*
 * Reads and writes an ini file through the Win32 private-profile functions. The file path is kept
 * in one static field, so SetPath must be called before any read or write.
 */
using System;
using System.Text;
using System.Security;
using System.Runtime.InteropServices;

namespace IniFunc
{
    class Ini
    {

        public static string strFilePath = "";

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        static extern int GetPrivateProfileInt(string lpApplicationName, string lpKeyName, int nDefault, string lpFileName);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern int GetPrivateProfileSectionNames(IntPtr lpszReturnBuffer, int nSize, string filePath);

        public static void SetPath(string strPath)
        {
            // ".\Setting.ini" becomes "\Setting.ini" and is appended to the current directory,
            // e.g. C:\app\Setting.ini.
            if (strPath.StartsWith(@".\"))
            {
                strPath = strPath.Substring(1);
                strFilePath = System.Environment.CurrentDirectory + strPath;
            }
            else
            {
                strFilePath = strPath;
            }
        }
               
        /// <summary>
        /// The API fills the buffer with names each ending in a null, plus a final null not
        /// included in the count. For "BOOT\0BuildOption1\0\0" the count is 18; dropping the last
        /// null and splitting gives two names. Zero means no sections or no file and returns -1
        /// with null.
        /// </summary>
        public static int GetAllSectionNames(out String[] sections)
        {
            int MaxBuffer = short.MaxValue;

            // 32767 bytes; ANSI names take one byte per character.
            IntPtr pReturnedString = Marshal.AllocCoTaskMem(MaxBuffer);
            int bytesReturned = GetPrivateProfileSectionNames(pReturnedString, MaxBuffer, strFilePath);
            if (bytesReturned == 0)
            {
                Marshal.FreeCoTaskMem(pReturnedString);
                sections = null;
                return -1;
            }

            string local = Marshal.PtrToStringAnsi(pReturnedString, bytesReturned);
            Marshal.FreeCoTaskMem(pReturnedString);
            string r = local.Substring(0, local.Length - 1);

            sections = r.Split('\0');
            return 0;
        }

        /// <summary>
        /// Values longer than 254 characters are cut off, because the buffer holds 255 characters
        /// including the terminator; a missing key yields strDef.
        /// </summary>
        public static string Read(string Section, string Key, string strDef)
        {
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(Section, Key, strDef, temp, 255, strFilePath);

            return temp.ToString();
        }
        /// <summary>
        /// A missing key yields iDef.
        /// </summary>
        public static int ReadInt(string Section, string Key, int iDef)
        {
            return GetPrivateProfileInt(Section, Key, iDef, strFilePath);
        }

        public static void Write(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, strFilePath);
        }
    }
}
