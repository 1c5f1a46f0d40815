/*
 * Runs whole conversion jobs end to end. Each test starts a Server in its own folder, makes clips
 * with ffmpeg, and inserts HXTask rows. It then polls each row until it reaches state 2 or 3 with
 * a completion time. Results are judged from the row's columns, and from the state text that
 * Language.ini gives each state number. They are also judged from raw frames that ffmpeg pulls
 * back out of the outputs. All tests but one write a BackgroundThread value into the copied
 * Config.ini before starting.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The conversion jobs, through DalroNex.exe and the tool stand-ins, on clips made here.</summary>
    public class MediaTests
    {
        [Fact]
        public void ToFlvAndToAviConvertWithTheWatermarkAndCutFrames()
        {
            using (Server server = new Server("BackgroundThread=2"))
            {
                server.Start();
                // The last argument makes the blue clip 6 seconds long, so length and conversion
                // time are later expected near 6.
                string blue = server.Clip("blue.avi", "color=c=blue:size=320x240:rate=25", 6), images = Path.Combine(server.App, "images");
                // CutImageMode 1 with ImagesSavePath also asks this FLV task for a 160x120 still,
                // which is checked below as Id_1.jpg.
                long flv = server.Insert("Command", "toflv", "SourceFile", blue, "TargetFile", Path.Combine(server.App, "out", "blue.flv"), "VideoSize", "320x240",
                    "VideoFrameRate", "25", "VideoBitRate", "300", "AudioSampleRate", "22050", "AudioBitRate", "64", "ImagesSavePath", images, "CutImageMode", "1", "ImageSize", "160x120");
                long avi = server.Insert("Command", "toavi", "SourceFile", server.Clip("clip.mp4"), "TargetFile", Path.Combine(server.App, "out", "clip.avi"), "VideoSize", "176x144",
                    "VideoFrameRate", "25", "VideoBitRate", "300", "AudioSampleRate", "22050", "AudioBitRate", "64");
                DataRow row = server.WaitFor(flv, 2, 60);
                // This check has no leading newline, so state text 11 may appear anywhere in
                // StateText, including its first line.
                Assert.Contains(server.Text(11) + "[", row["StateText"].ToString());
                Assert.InRange(Convert.ToDouble(row["ConversionTime"]), 5, 6.5);
                Assert.Equal(100.0, Convert.ToDouble(row["ConversionProgress"]));
                Assert.InRange(Convert.ToDouble(row["SourceLength"]), 5.5, 6.5);
                Assert.Contains("\r\nVideo\r\n", row["SourceInfo"].ToString());
                // A gray frame is one byte per pixel, so 160x120 gives 19,200 bytes.
                Assert.Equal(160 * 120, Server.Frame(Path.Combine(images, flv + "_1.jpg"), 0, "gray").Length);
                byte[] frame = Server.Frame(Path.Combine(server.App, "out", "blue.flv"), 2, "rgb24");
                Assert.Equal(320 * 240 * 3, frame.Length);
                // The frame at 2 s is 320*240*3 = 230,400 bytes, and the first 320*80 = 25,600
                // pixels are the top 80 rows. Pure blue has red and green near 0, so a pixel with
                // both above 150 counts as watermark.
                int watermark = Enumerable.Range(0, 320 * 80).Count(i => frame[i * 3] > 150 && frame[i * 3 + 1] > 150);
                Assert.True(watermark > 100, watermark + " light pixels at the top");
                Assert.Contains("\n" + server.Text(12) + "[", server.WaitFor(avi, 2, 60)["StateText"].ToString());
                Assert.Equal(176 * 144, Server.Frame(Path.Combine(server.App, "out", "clip.avi"), 1, "gray").Length);
                // An empty VideoSize must still reach state 2; only completion is checked.
                long noSize = server.Insert("Command", "toflv", "SourceFile", blue, "TargetFile", Path.Combine(server.App, "out", "nosize.flv"), "VideoSize", "",
                    "VideoFrameRate", "25", "VideoBitRate", "300", "AudioSampleRate", "22050", "AudioBitRate", "64");
                server.WaitFor(noSize, 2, 60);
            }
        }

        [Fact]
        public void ToMobileFormatsNeedRegistration()
        {
            using (Server server = new Server("BackgroundThread=3"))
            {
                server.Start();
                string clip = server.Clip("clip.avi");
                // Each of these commands is expected to end in state 3 with state text 8 and to
                // leave no target file.
                foreach (string command in new[] { "to3gp", "tomp4", "toasf" })
                {
                    long id = server.Insert("Command", command, "SourceFile", clip, "TargetFile", clip + "." + command, "VideoSize", "176x144");
                    Assert.Contains("\n" + server.Text(8) + "[", server.WaitFor(id, 3, 60)["StateText"].ToString());
                    Assert.False(File.Exists(clip + "." + command));
                }
            }
        }

        [Fact]
        public void ToImgCutsAFrameAtTheSecondThatCutImageModeGives()
        {
            using (Server server = new Server("BackgroundThread=4"))
            {
                server.Start();
                // geq sets luma to 60*T, so brightness climbs 60 per second: about 60 at 1 s and
                // 120 at 2 s, as the averages below check.
                string ramp = server.Clip("ramp.mp4", "color=c=black:size=320x240:rate=25,geq=lum=60*T:cb=128:cr=128", 4), images = Path.Combine(server.App, "images");
                string named = Path.Combine(server.App, "named.jpg");
                // The still is saved in ImagesSavePath as Id_Mode.jpg unless ImageFiles names a
                // path.
                long atTwo = server.Insert("Command", "toimg", "SourceFile", ramp, "ImagesSavePath", images, "CutImageMode", "2", "ImageSize", "160x120");
                long atOne = server.Insert("Command", "toimg", "SourceFile", ramp, "ImagesSavePath", images, "CutImageMode", "1", "ImageFiles", named);
                // An empty mode here and the list "1,2" on the next line both end in state 3, with
                // texts 33 and 34.
                long noMode = server.Insert("Command", "toimg", "SourceFile", ramp, "ImagesSavePath", images, "CutImageMode", "");
                long list = server.Insert("Command", "toimg", "SourceFile", ramp, "ImagesSavePath", images, "CutImageMode", "1,2");
                string image = Path.Combine(images, atTwo + "_2.jpg");
                // ImageFiles holds the saved path followed by a comma and CRLF.
                Assert.Equal(images + "\\" + atTwo + "_2.jpg,\r\n", server.WaitFor(atTwo, 2)["ImageFiles"]);
                byte[] frame = Server.Frame(image, 0, "gray");
                Assert.Equal(160 * 120, frame.Length);
                // A mean of 105 to 135 brackets the ramp's 120 at second 2.
                Assert.InRange(frame.Average(b => b), 105, 135);
                Assert.Equal(named + ",\r\n", server.WaitFor(atOne, 2)["ImageFiles"]);
                byte[] named320 = Server.Frame(named, 0, "gray");
                // No ImageSize was given, so the still keeps the source's 320x240. Its mean of 45
                // to 75 brackets 60 at second 1.
                Assert.Equal(320 * 240, named320.Length);
                Assert.InRange(named320.Average(b => b), 45, 75);
                Assert.Contains("\n" + server.Text(33) + "[", server.WaitFor(noMode, 3)["StateText"].ToString());
                Assert.Contains("\n" + server.Text(34) + "[", server.WaitFor(list, 3)["StateText"].ToString());
            }
        }

        [Fact]
        public void FixFlvMeasuresAnFlv()
        {
            using (Server server = new Server("BackgroundThread=2"))
            {
                server.Start();
                long flv = server.Insert("Command", "fixflv", "SourceFile", server.Clip("clip.flv"));
                string junk = Path.Combine(server.App, "junk.flv");
                // 5,000 zero bytes are not an FLV, so this task should end in state 3 with text
                // 23.
                File.WriteAllBytes(junk, new byte[5000]);
                long bad = server.Insert("Command", "fixflv", "SourceFile", junk);
                DataRow row = server.WaitFor(flv, 2);
                Assert.InRange(Convert.ToDouble(row["SourceLength"]), 2.9, 3.2);
                Assert.Contains("\n" + server.Text(22) + "[", row["StateText"].ToString());
                Assert.Contains("\n" + server.Text(23) + "[", server.WaitFor(bad, 3)["StateText"].ToString());
            }
        }

        [Fact]
        public void GetLengthMeasuresFlvAviAndMp4AndFailsOnOtherFiles()
        {
            using (Server server = new Server("BackgroundThread=4"))
            {
                server.Start();
                string junk = Path.Combine(server.App, "junk.avi");
                File.WriteAllBytes(junk, new byte[5000]);
                long flv = server.Insert("Command", "getlength", "SourceFile", server.Clip("clip.flv"));
                long avi = server.Insert("Command", "getlength", "SourceFile", server.Clip("clip.avi"));
                long mp4 = server.Insert("Command", "getlength", "SourceFile", server.Clip("clip.mp4"));
                long mjpeg = server.Insert("Command", "getlength", "SourceFile", server.Clip("clip.mjpeg"));
                long bad = server.Insert("Command", "getlength", "SourceFile", junk);
                // Each pair is a task Id and the state text it should show: 22 for FLV and 42 for
                // AVI, MP4 and MJPEG. All the clips are 3 seconds long.
                foreach (long[] task in new[] { new[] { flv, 22 }, new[] { avi, 42 }, new[] { mp4, 42 }, new[] { mjpeg, 42 } })
                {
                    DataRow row = server.WaitFor(task[0], 2);
                    Assert.InRange(Convert.ToDouble(row["SourceLength"]), 2.9, 3.2);
                    Assert.Contains("\n" + server.Text((int)task[1]) + "[", row["StateText"].ToString());
                }
                // The junk file gets 60 seconds and must end in state 3 with SourceLength 0 and
                // text 43.
                DataRow failed = server.WaitFor(bad, 3, 60);
                Assert.Equal(0.0, Convert.ToDouble(failed["SourceLength"]));
                Assert.Contains("\n" + server.Text(43) + "[", failed["StateText"].ToString());
            }
        }

        [Fact]
        public void GetInfoStoresWhatMediaInfoReports()
        {
            using (Server server = new Server())
            {
                server.Start();
                DataRow row = server.WaitFor(server.Insert("Command", "getinfo", "SourceFile", server.Clip("clip.mp4")), 2);
                string info = row["SourceInfo"].ToString();
                // SourceInfo lists its sections in the order General, Video, Audio. Each has a
                // name line, Key = Value lines and an end line, and two blank lines come between
                // sections.
                Assert.StartsWith("General\r\nCount = ", info);
                Assert.Contains("\r\nFormat = MPEG-4\r\n", info);
                Assert.Contains("\r\nend General\r\n\r\n\r\nVideo\r\n", info);
                Assert.Contains("\r\nWidth = 320\r\n", info);
                Assert.Contains("\r\nend Video\r\n\r\n\r\nAudio\r\n", info);
                Assert.EndsWith("\r\nend Audio\r\n", info);
                Assert.Contains("\n" + server.Text(52) + "[", row["StateText"].ToString());
                // A raw MJPEG file holds no audio stream, so its Audio section is the name line
                // followed straight by the end line.
                Assert.EndsWith("\r\nend Video\r\n\r\n\r\nAudio\r\nend Audio\r\n", server.WaitFor(server.Insert("Command", "getinfo", "SourceFile", server.Clip("clip.mjpeg")), 2)["SourceInfo"].ToString());
            }
        }
    }
}
