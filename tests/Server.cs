using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HXLib;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// DalroNex.exe as the README's start command runs it (run.sh, beside the stand-ins), from a copy
    /// of bin/ with its own port and database file, into which the tests put their tasks.
    /// </summary>
    public sealed class Server : IDisposable
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        public static readonly string Host = Dns.GetHostName().ToLower();
        public readonly string App = Path.Combine(Path.GetTempPath(), "DalroNexTest" + Guid.NewGuid().ToString("N"));
        public Process Program;
        private Common HXCommon = new Common();

        /// <summary>settings: "Key=Value" for Config.ini's [Config] section.</summary>
        public Server(params string[] settings)
        {
            Directory.CreateDirectory(App);
            foreach (string file in Directory.GetFiles(Path.Combine(Root, "bin")))
            {
                if (Path.GetExtension(file) != ".db")
                {
                    File.Copy(file, Path.Combine(App, Path.GetFileName(file)));
                }
            }
            string ini = Path.Combine(App, "Config.ini");
            HXCommon.WriteIni(ini, "Config", "ConnStr", HXCommon.ReadIni(ini, "Config", "ConnStr", "").Replace("Port=14330", "Port=" + FreePort()));
            foreach (string setting in settings)
            {
                HXCommon.WriteIni(ini, "Config", setting.Substring(0, setting.IndexOf('=')), setting.Substring(setting.IndexOf('=') + 1));
            }
        }

        public static int FreePort()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        public void Start()
        {
            ProcessStartInfo info = new ProcessStartInfo("bash", Path.Combine(Root, "run.sh")) { UseShellExecute = false };
            info.EnvironmentVariables["APPDIR"] = App;
            Program = Process.Start(info);
            WaitUntil(() => File.Exists(Path.Combine(App, "DalroNex.db")), 30);
        }

        public void Stop()
        {
            if (Program != null && !Program.HasExited)
            {
                Program.Kill();
                Program.WaitForExit();
            }
        }

        public void Dispose()
        {
            Stop();
            Run("pkill", "-f " + App);
            Directory.Delete(App, true);
        }

        /// <summary>The text that Language.ini gives a state.</summary>
        public string Text(int state)
        {
            string path = Path.Combine(App, "Language.ini");
            return HXCommon.ReadIni(path, HXCommon.ReadIni(path, "Language", "Language", ""), "State_" + state, "");
        }

        public SqliteConnection Db()
        {
            SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(App, "DalroNex.db"));
            db.Open();
            return db;
        }

        /// <summary>Adds a task for this machine's server from column, value pairs; returns its Id.</summary>
        public long Insert(params object[] values)
        {
            using (SqliteConnection db = Db())
            using (SqliteCommand command = db.CreateCommand())
            {
                Dictionary<string, object> columns = new Dictionary<string, object> { { "TranServerName", Host } };
                for (int i = 0; i < values.Length; i += 2)
                {
                    columns[(string)values[i]] = values[i + 1];
                }
                foreach (KeyValuePair<string, object> column in columns)
                {
                    command.Parameters.AddWithValue("@" + column.Key, column.Value);
                }
                command.CommandText = "Insert Into [HXTask] ([" + string.Join("],[", columns.Keys) + "]) Values (@" + string.Join(",@", columns.Keys) + "); Select last_insert_rowid()";
                return (long)command.ExecuteScalar();
            }
        }

        public DataRow Row(long id)
        {
            using (SqliteConnection db = Db())
            using (SqliteDataAdapter adapter = new SqliteDataAdapter("Select * From [HXTask] Where [Id]=@Id", db))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@Id", id);
                DataTable table = new DataTable();
                adapter.Fill(table);
                return table.Rows.Count > 0 ? table.Rows[0] : null;
            }
        }

        public static int State(DataRow row)
        {
            return Convert.ToInt32(row["State"]);
        }

        /// <summary>Waits until the task's row is in the state, and for the end states 2 and 3 stamped by CallBack, and returns it.</summary>
        public DataRow WaitFor(long id, int state, int seconds = 30)
        {
            DataRow row = null;
            WaitUntil(() => State(row = Row(id)) == state && (state > 3 || row["CompleteTime"] != DBNull.Value), seconds);
            return row;
        }

        public static void WaitUntil(Func<bool> check, int seconds)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !check(); Thread.Sleep(250))
            {
                Assert.True(DateTime.Now < end, "timed out");
            }
        }

        /// <summary>Runs a program to its end and returns its exit code.</summary>
        public static int Run(string program, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>A clip with video from the lavfi source and a tone, made with ffmpeg; its extension picks the format.</summary>
        public string Clip(string name, string video = "testsrc=size=320x240:rate=25", int seconds = 3)
        {
            string path = Path.Combine(App, name);
            Run("ffmpeg", "-v error -y -f lavfi -i " + video + " -f lavfi -i sine=frequency=440 -t " + seconds + " -pix_fmt yuv420p \"" + path + "\"");
            return path;
        }

        /// <summary>One frame of a picture, or of a clip at a time in seconds, as raw pixels of an ffmpeg pixel format.</summary>
        public static byte[] Frame(string file, double seconds, string format)
        {
            ProcessStartInfo info = new ProcessStartInfo("ffmpeg", "-v error " + (seconds > 0 ? "-ss " + seconds : "") + " -i \"" + file + "\" -frames:v 1 -f rawvideo -pix_fmt " + format + " -") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                MemoryStream frame = new MemoryStream();
                process.StandardOutput.BaseStream.CopyTo(frame);
                process.WaitForExit();
                return frame.ToArray();
            }
        }
    }
}
