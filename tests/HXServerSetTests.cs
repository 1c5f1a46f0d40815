/*
 * Runs MyCommon against copies of Config.ini and Language.ini in a fresh temporary folder for each
 * test. The tests check that InitSystem loads the settings and resets and writes back numbers that
 * don't parse. They also check that SetForm shows and saves the settings, and that getText reads
 * from the language Language.ini names. AppPath and IniPath are static, so each test depends on
 * the constructor setting them before InitSystem runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using HXLib;
using HXServerSet;
using Xunit;

namespace Tests
{
    /// <summary>MyCommon on copies of the shipped Config.ini and Language.ini, joined as Program joins it.</summary>
    public class HXServerSetTests : IDisposable
    {
        /// <summary>
        /// The Guid keeps each test's folder apart, and Dispose deletes the folder with everything
        /// in it.
        /// </summary>
        private string Dir = Path.Combine(Path.GetTempPath(), "HXServerSetTests" + Guid.NewGuid().ToString("N"));
        private MyCommon Common;
        private Common HXCommon = new Common();

        public HXServerSetTests()
        {
            Directory.CreateDirectory(Dir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.ini"), Path.Combine(Dir, "Config.ini"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Language.ini"), Path.Combine(Dir, "Language.ini"));
            MyCommon.AppPath = Dir;
            MyCommon.IniPath = MyCommon.AppPath + "\\Config.ini";
            Common = new MyCommon();
            Common.InitSystem();
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }

        [Fact]
        public void LoadsTheShippedSettings()
        {
            Assert.Equal(1, MyCommon.BackgroundThread);
            Assert.Equal(4, MyCommon.StamperFontSize);
            Assert.Contains("Driver={FreeTDS}", MyCommon.ConnStr);
            Assert.Equal("HXTask", MyCommon.TaskTableName);
        }

        [Fact]
        public void ANumberThatDoesNotParseIsResetAndWrittenBack()
        {
            // "x" and an empty value both fail to parse. InitSystem is expected to fall back to 1
            // and 4 and store those in the file. The string CallBackURL is taken as written.
            HXCommon.WriteIni(MyCommon.IniPath, "Config", "BackgroundThread", "x");
            HXCommon.WriteIni(MyCommon.IniPath, "Config", "StamperFontSize", "");
            HXCommon.WriteIni(MyCommon.IniPath, "Config", "CallBackURL", "http://127.0.0.1/cb");
            Common.InitSystem();
            Assert.Equal(1, MyCommon.BackgroundThread);
            Assert.Equal(4, MyCommon.StamperFontSize);
            Assert.Equal("1", HXCommon.ReadIni(MyCommon.IniPath, "Config", "BackgroundThread", ""));
            Assert.Equal("4", HXCommon.ReadIni(MyCommon.IniPath, "Config", "StamperFontSize", ""));
            Assert.Equal("http://127.0.0.1/cb", MyCommon.CallBackURL);
        }

        [Fact]
        public void TheWindowShowsTheSettingsAndSavesThem()
        {
            // BackgroundThread starts out reset, so the form's text box must show the 1 that
            // InitSystem wrote back.
            HXCommon.WriteIni(MyCommon.IniPath, "Config", "BackgroundThread", "x");
            Common.InitSystem();
            using (SetForm form = new SetForm(Common))
            {
                form.Show();
                Assert.Equal("1", form.Controls["BackgroundThread"].Text);
                Assert.Contains(form.Controls.OfType<Label>(), label => label.Text == "同时转换任务数");
                form.Controls["KeepDataTime"].Text = "600";
                // The form has exactly one button. Clicking it must save KeepDataTime to the
                // static field and to the INI and leave BackgroundThread at 1.
                form.Controls.OfType<Button>().Single().PerformClick();
                Assert.Equal("600", form.Controls["KeepDataTime"].Text);
            }
            Assert.Equal(600, MyCommon.KeepDataTime);
            Assert.Equal("600", HXCommon.ReadIni(MyCommon.IniPath, "Config", "KeepDataTime", ""));
            Assert.Equal("1", HXCommon.ReadIni(MyCommon.IniPath, "Config", "BackgroundThread", ""));
        }

        [Fact]
        public void TextComesFromTheLanguageThatLanguageIniNames()
        {
            // The Language key of the Language section names the section the texts come from. A
            // key that section lacks returns the default passed in.
            string language = Common.getText("Language", "Language", "");
            Assert.Equal("保存", Common.getText(language, "Save", "Save"));
            Assert.Equal("Missing", Common.getText(language, "Missing", "Missing"));
        }
    }
}
