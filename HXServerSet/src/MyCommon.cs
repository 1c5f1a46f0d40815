/*
 * Loads server settings from an INI file into static fields that the rest of the program shares,
 * and writes settings or reads localized text through an HXLib.Common helper. AppPath and IniPath
 * must be set before InitSystem, SetConfig or getText is called, because every read and write uses
 * them. InitSystem reads each key from the Config section. A numeric key that fails to parse falls
 * back to a default, and that default is written back to the file.
 */
using System;
using System.Windows.Forms;

namespace HXServerSet
{
    public class MyCommon
    {
        public static string AppPath;
        public static string IniPath;

        /// <summary>
        /// This is an instance field, so each MyCommon holds its own helper, while the settings it
        /// fills are static.
        /// </summary>
        private HXLib.Common HXCommon = new HXLib.Common();

        public static int BackgroundThread = 0;
        public static int KeepFileTime = 0;
        public static int KeepDataTime = 0;
        public static string CallBackURL = null;
        public static string StamperString = null;
        public static string StamperTypeFace = null;
        public static int StamperFontSize = 0;
        public static string Key = null;
        public static string ConnStr = null;
        public static string TaskTableName = null;

        public MyCommon()
        {
        }

        public void InitSystem()
        {
            try
            {
                // If the stored value is, for example, "abc", int.Parse throws. The catch then
                // sets 1 and rewrites the key as "1", so the next start reads a valid value.
                MyCommon.BackgroundThread = int.Parse(HXCommon.ReadIni(IniPath, "Config", "BackgroundThread", "1"));
            }
            catch(Exception ex)
            {
                MyCommon.BackgroundThread = 1;
                HXCommon.WriteIni(IniPath, "Config", "BackgroundThread", "1");
            }

            try
            {
                MyCommon.KeepFileTime = int.Parse(HXCommon.ReadIni(IniPath, "Config", "KeepFileTime", "0"));
            }
            catch(Exception ex)
            {
                MyCommon.KeepFileTime = 0;
                HXCommon.WriteIni(IniPath, "Config", "KeepFileTime", "0");
            }

            try
            {
                MyCommon.KeepDataTime = int.Parse(HXCommon.ReadIni(IniPath, "Config", "KeepDataTime", "0"));
            }
            catch(Exception ex)
            {
                MyCommon.KeepDataTime = 0;
                HXCommon.WriteIni(IniPath, "Config", "KeepDataTime", "0");
            }

            // String settings have no parse step, so a missing key yields the "" default rather
            // than null, and nothing is written back.
            MyCommon.CallBackURL = HXCommon.ReadIni(IniPath, "Config", "CallBackURL", "");

            MyCommon.StamperString = HXCommon.ReadIni(IniPath, "Config", "StamperString", "");

            MyCommon.StamperTypeFace = HXCommon.ReadIni(IniPath, "Config", "StamperTypeFace", "");


            try
            {
                // The value 4 is used both as the ReadIni default and as the fallback after a
                // parse failure.
                MyCommon.StamperFontSize = int.Parse(HXCommon.ReadIni(IniPath, "Config", "StamperFontSize", "4"));
            }
            catch(Exception ex)
            {
                MyCommon.StamperFontSize = 4;
                HXCommon.WriteIni(IniPath, "Config", "StamperFontSize", "4");
            }

            MyCommon.Key = HXCommon.ReadIni(IniPath, "Config", "Key", "");

            MyCommon.ConnStr = HXCommon.ReadIni(IniPath, "Config", "ConnStr", "");

            MyCommon.TaskTableName = HXCommon.ReadIni(IniPath, "Config", "TaskTableName", "");
        }

        public void SetConfig(string sSection, string sName, string sValue)
        { 
            // This only writes the file and leaves the static fields unchanged, so InitSystem must
            // run again for the new value to take effect.
            this.HXCommon.WriteIni(IniPath, sSection, sName, sValue);
        }
        
        public string getText(string sLanguage, string sTextName, string sDefaultText)
        {
            // Texts come from Language.ini in the AppPath folder, with the language name used as
            // the section. sDefaultText is passed to ReadIni as the default.
            return(HXCommon.ReadIni(AppPath + "\\Language.ini", sLanguage, sTextName, sDefaultText));
        }
    }
}
