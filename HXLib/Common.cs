using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace HXLib
{
    /// <summary>
    /// Helpers shared by the server and its settings program: INI and text files, strings, HTTP
    /// and the Windows folders, which come from the environment variables that Windows sets.
    /// </summary>
    public class Common
    {
        public static string _System32Fol = Path.Combine(Env("SystemRoot"), "System32");
        public static string _AppCommonFol = Env("CommonProgramFiles");
        public static string _TempFol = Env("TEMP");
        public static string _CPUType = Env("PROCESSOR_IDENTIFIER").IndexOf("AMD", StringComparison.OrdinalIgnoreCase) != -1 ? "amd" : "intel";

        private static string Env(string sName)
        {
            return Environment.GetEnvironmentVariable(sName) ?? "";
        }

        /// <summary>The section that a line opens, or null when it opens none.</summary>
        private static string SectionOf(string sLine)
        {
            sLine = sLine.Trim();
            return sLine.StartsWith("[") && sLine.EndsWith("]") ? sLine.Substring(1, sLine.Length - 2).Trim() : null;
        }

        private static bool IsKey(string sLine, string sKey)
        {
            int i = sLine.IndexOf('=');
            return i > 0 && string.Equals(sLine.Substring(0, i).Trim(), sKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Reads a key as the Windows profile functions do: names ignore case, the value is trimmed.</summary>
        public string ReadIni(string sPath, string sSection, string sKey, string sDefault)
        {
            bool inSection = false;
            foreach (string line in File.Exists(sPath) ? File.ReadAllLines(sPath) : new string[0])
            {
                string section = SectionOf(line);
                if (section != null)
                {
                    inSection = string.Equals(section, sSection, StringComparison.OrdinalIgnoreCase);
                }
                else if (inSection && IsKey(line, sKey))
                {
                    return line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
            return sDefault;
        }

        /// <summary>Sets a key in place, or adds it at the end of its section, adding the section and file when missing.</summary>
        public void WriteIni(string sPath, string sSection, string sKey, string sValue)
        {
            List<string> lines = new List<string>(File.Exists(sPath) ? File.ReadAllLines(sPath) : new string[0]);
            int end = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string section = SectionOf(lines[i]);
                if (section != null)
                {
                    inSection = string.Equals(section, sSection, StringComparison.OrdinalIgnoreCase);
                    if (inSection)
                    {
                        end = i + 1;
                    }
                }
                else if (inSection && IsKey(lines[i], sKey))
                {
                    lines[i] = sKey + "=" + sValue;
                    File.WriteAllLines(sPath, lines);
                    return;
                }
                else if (inSection && lines[i].Trim() != "")
                {
                    end = i + 1;
                }
            }
            if (end == -1)
            {
                lines.Add("[" + sSection + "]");
                end = lines.Count;
            }
            lines.Insert(end, sKey + "=" + sValue);
            File.WriteAllLines(sPath, lines);
        }

        public string ReadTextFile(string sPath)
        {
            return File.Exists(sPath) ? File.ReadAllText(sPath) : "";
        }

        public void WriteTextFile(string sPath, string sText)
        {
            File.WriteAllText(sPath, sText);
        }

        /// <summary>The text of a settings file such as ErrSpy.bin, "" when it is missing.</summary>
        public string ReadConfig(string sPath)
        {
            return this.ReadTextFile(sPath).Trim();
        }

        public void DelFile(string sPath)
        {
            try
            {
                File.Delete(sPath);
            }
            catch (IOException)
            {
            }
        }

        public string Replace(string sText, string sOld, string sNew)
        {
            return sText.Replace(sOld, sNew);
        }

        /// <summary>The text between the first sStart and the next sEnd after it, "" when either is missing.</summary>
        public string MidPro(string sText, string sStart, string sEnd)
        {
            int start = sText.IndexOf(sStart);
            if (start == -1)
            {
                return "";
            }
            start += sStart.Length;
            int end = sText.IndexOf(sEnd, start);
            return end == -1 ? "" : sText.Substring(start, end - start);
        }

        public bool isNum(string sText)
        {
            double value;
            return double.TryParse(sText, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>Sends sData as a form to sURL and returns the answer's text, "" when the request fails.</summary>
        public string getHTTP(string sURL, string sData, string sMethod)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    return client.UploadString(sURL, sMethod, sData);
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
