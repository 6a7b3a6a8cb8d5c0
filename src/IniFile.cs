/*
 * Reads and writes a Windows INI file through the kernel32 profile functions, with the path set at
 * construction. The constructor creates an empty file if none exists, and the public wrappers pass
 * the stored path to the matching import. GetPrivateProfilesectionNames parses the zero-separated
 * section list and can filter it with a regular expression.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace RVServerService
{
    public class IniFile
    {        
        private string _iniPath;

        public string IniPath
        {
            get { return _iniPath; }
            set { _iniPath = value; }
        }

        public IniFile(string path)
        {
            _iniPath = path;
            if (!File.Exists(_iniPath))
            {
                // File.Create returns an open stream; closing it at once leaves an empty file.
                FileStream f = File.Create(_iniPath);
                f.Close();
            }
        }

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileInt(string section, string key, int def, string filePath);

        public int GetPrivateProfileInt(string section, string key, int deflt)
        {
            // Four arguments select the kernel32 import rather than this overload. A missing key
            // returns deflt.
            return GetPrivateProfileInt(section, key, deflt, _iniPath);

        }
        public string GetPrivateProfileString(string section, string key, string deflt)
        {
            // Values longer than the 2048-character buffer come back truncated; a missing key
            // yields deflt.
            StringBuilder t = new StringBuilder(2048);
            GetPrivateProfileString(section, key, deflt, t, 2048, _iniPath);
            return t.ToString();
        }

        public void WritePrivateProfileString(string section, string key, string value)
        {
            WritePrivateProfileString(section, key, value, _iniPath);
        }

        //returns array of section names in the ini file
        //only the sections that match pattern are added, or all if pattern is null
        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileSectionNamesA")]
        private static extern int GetPrivateProfileSectionNames(byte[] buffer, int size, string filePath);

        public string[] GetPrivateProfilesectionNames(string pattern = null)
        {
            var buffer = new byte[4096];
            // The ANSI import fills the buffer with names, each ended by a zero byte, followed by
            // one more zero.
            GetPrivateProfileSectionNames(buffer, buffer.Length, _iniPath);
            string data = System.Text.Encoding.Default.GetString(buffer);
            // Splitting on zero and skipping empty pieces drops the terminators and the
            // zero-filled, unused tail of the buffer.
            string[] sections = data.Split(new[] { (char)0 });
            List<string> result = new List<string>();
            Regex regEx = null;
            if (pattern != null) regEx = new Regex(pattern);
            for (int i = 0; i < sections.Length; i++)
            {
                if (sections[i] != null && !string.IsNullOrEmpty(sections[i]))
                {
                    if (regEx != null)
                    {
                        // The pattern isn't anchored, so a match anywhere in the name keeps it:
                        // "Dev" keeps "MainDevice", but "^Dev" does not.
                        var matches = regEx.Matches(sections[i]);
                        if (matches.Count > 0)
                        {
                            result.Add(sections[i]);
                        }
                    }
                    else
                    {
                        result.Add(sections[i]);
                    }
                }
            }
            return result.ToArray();
        }


    }
}
