/*
 * Checks Common's helpers against temporary files and fixed strings. INI keys are read and written
 * inside their section, MidPro cuts text between two markers, isNum accepts one number, and
 * ReadConfig of an absent file is empty.
 */
using System.IO;
using HXLib;
using Xunit;

namespace Tests
{
    public class HXLibTests
    {
        private Common HXCommon = new Common();

        [Fact]
        public void IniKeysAreReadAndWrittenInTheirSection()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "[A]\nkey = one \n\n[B]\nkey=two\n");
            // Section "a" and key "KEY" find "[A]" and "key = one ", so matching ignores case and
            // the value comes back trimmed.
            Assert.Equal("one", HXCommon.ReadIni(path, "a", "KEY", "d"));
            Assert.Equal("two", HXCommon.ReadIni(path, "B", "key", "d"));
            Assert.Equal("d", HXCommon.ReadIni(path, "B", "other", "d"));
            Assert.Equal("d", HXCommon.ReadIni(path + ".missing", "A", "key", "d"));

            HXCommon.WriteIni(path, "B", "key", "three");
            HXCommon.WriteIni(path, "A", "new", "four");
            HXCommon.WriteIni(path, "C", "key", "five");
            // The file should show three things. An existing key keeps its line with the new
            // value, and a new key goes after its section's last key and before the blank line. An
            // unknown section is added at the end, and carriage returns are removed so either line
            // ending passes.
            Assert.Equal("[A]\nkey = one \nnew=four\n\n[B]\nkey=three\n[C]\nkey=five\n", File.ReadAllText(path).Replace("\r", ""));
            File.Delete(path);
            // The file was just deleted, so WriteIni must create it again.
            HXCommon.WriteIni(path, "A", "key", "six");
            Assert.Equal("six", HXCommon.ReadIni(path, "A", "key", "d"));
        }

        [Fact]
        public void MidProTakesTheTextBetweenTheFirstStartAndTheNextEnd()
        {
            string line = "pos:   4.8s    121f ( 7%) 30.25fps trem:   0min   0mb  a-v:0.000 [0:0]";
            Assert.Equal(" 7", HXCommon.MidPro(line, "(", "%)"));
            Assert.Equal("   4.8", HXCommon.MidPro(line, "pos:", "s"));
            Assert.Equal("", HXCommon.MidPro(line, "duration:", ","));
            // The start marker is present but the end marker is not, which still gives an empty
            // string.
            Assert.Equal("", HXCommon.MidPro(line, "pos:", "#"));
        }

        [Fact]
        public void IsNumTakesOneNumberOnly()
        {
            Assert.True(HXCommon.isNum("5"));
            Assert.True(HXCommon.isNum("1.5"));
            Assert.False(HXCommon.isNum("5,10"));
            Assert.False(HXCommon.isNum("abc"));
            Assert.False(HXCommon.isNum(""));
        }

        [Fact]
        public void ReadConfigOfAMissingFileIsEmpty()
        {
            Assert.Equal("", HXCommon.ReadConfig(Path.Combine(Path.GetTempPath(), "missing-ErrSpy.bin")));
        }
    }
}
