/*
 * Runs the built DalroNex.exe through a Server helper and checks what it does with the rows of its
 * task table. The tests cover putting running tasks back on start, dispatching by Order under a
 * BackgroundThread limit, refusing bad tasks, posting callbacks, deleting old files and rows, and
 * the tray menu. Each test makes its own Server, some with settings lines such as
 * "KeepFileTime=600". It inserts rows as column and value pairs, then polls them until the
 * expected State or value appears. The callback test adds an HttpListener that records each post,
 * and the tray test drives an X desktop with trayer, xdotool and pgrep.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;
using Xunit;

namespace Tests
{
    /// <summary>The server's task cycle, through the built DalroNex.exe as run.sh starts it.</summary>
    public class DalroNexTests
    {
        [Fact]
        public void StartPutsThisServersRunningTasksBackInTheQueue()
        {
            using (Server server = new Server())
            {
                server.Start();
                server.Stop();
                // Rows go in while the server is stopped, so the next Start finds them: one in
                // state 11 with no TranServerName given, one in state 11 for "another" and one
                // finished in state 2.
                long mine = server.Insert("Command", "bogus", "State", 11);
                long other = server.Insert("Command", "bogus", "State", 11, "TranServerName", "another");
                long done = server.Insert("Command", "bogus", "State", 2);
                server.Start();
                DataRow row = server.WaitFor(mine, 7);
                // The log must be exactly two CRLF-ended lines, each ending in bracketed text,
                // with the Text(7) line above the Text(1) line. The bogus command gives state 7
                // once the task is back in the queue.
                Assert.Matches("^" + Regex.Escape(server.Text(7)) + @"\[[^]]+\]\r\n" + Regex.Escape(server.Text(1)) + @"\[[^]]+\]\r\n$", row["StateText"].ToString());
                // Only this server's running task may change: the other server's stays at 11 and
                // the finished one at 2.
                Assert.Equal(11, Server.State(server.Row(other)));
                Assert.Equal(2, Server.State(server.Row(done)));
                server.Stop();
                // With an empty ErrSpy.bin in place, the test checks only that a running task
                // still ends at state 7, not which lines come before.
                File.WriteAllText(Path.Combine(server.App, "ErrSpy.bin"), "");
                long again = server.Insert("Command", "bogus", "State", 11);
                server.Start();
                Assert.StartsWith(server.Text(7) + "[", server.WaitFor(again, 7)["StateText"].ToString());
            }
        }

        [Fact]
        public void DispatchRunsAtMostBackgroundThreadTasksInOrder()
        {
            using (Server server = new Server("BackgroundThread=1"))
            {
                server.Start();
                // With BackgroundThread=1 only one task may run; waiting for a bogus task to reach
                // state 7 first makes sure dispatching has begun before the ordered rows go in.
                server.WaitFor(server.Insert("Command", "bogus"), 7);
                // Inserted while the server runs, this state-11 row is expected to stay as it is
                // and hold the only slot.
                long running = server.Insert("Command", "toflv", "State", 11);
                // Each getlength task points at a missing file, so each is expected to end at
                // state 3.
                long low = server.Insert("Command", "getlength", "SourceFile", "/missing/a.avi", "Order", 0);
                long high = server.Insert("Command", "getlength", "SourceFile", "/missing/b.avi", "Order", 5);
                long high2 = server.Insert("Command", "getlength", "SourceFile", "/missing/c.avi", "Order", 5);
                // After 11 seconds with the slot taken, the waiting rows must still be in state 0.
                Thread.Sleep(11000);
                Assert.Equal(0, Server.State(server.Row(low)));
                Assert.Equal(0, Server.State(server.Row(high)));
                // Marking the running row done directly in the database frees the slot.
                using (SqliteConnection db = server.Db())
                using (SqliteCommand command = new SqliteCommand("Update [HXTask] Set [State]=2 Where [Id]=@Id", db))
                {
                    command.Parameters.AddWithValue("@Id", running);
                    command.ExecuteNonQuery();
                }
                // Completion times must run high, high2, low: Order 5 before Order 0, and equal
                // Order by insertion. The comparisons are strict, so the three times must differ.
                DateTime last = Convert.ToDateTime(server.WaitFor(low, 3)["CompleteTime"]);
                Assert.True(Convert.ToDateTime(server.Row(high)["CompleteTime"]) < Convert.ToDateTime(server.Row(high2)["CompleteTime"]));
                Assert.True(Convert.ToDateTime(server.Row(high2)["CompleteTime"]) < last);
            }
        }

        [Fact]
        public void DispatchRefusesBadTasksAndEndsThemThroughCallBack()
        {
            using (Server server = new Server("BackgroundThread=6"))
            {
                string small = Path.Combine(server.App, "small.avi"), big = Path.Combine(server.App, "big.avi"), avs = Path.Combine(server.App, "a.avs");
                File.WriteAllText(small, "x");
                File.WriteAllText(avs, "x");
                using (FileStream stream = File.Create(big))
                {
                    // 10485761 bytes is one byte over 10 MiB (10 × 1048576); the test expects this
                    // file to end with the Text(6) line.
                    stream.SetLength(10485761);
                }
                server.Start();
                long unknown = server.Insert("Command", "toxyz", "SourceFile", small);
                // An & in the target path, and a | in an option on the next row, are both expected
                // to give the Text(4) line.
                long badPath = server.Insert("Command", "toflv", "SourceFile", small, "TargetFile", "/tmp/a&b.flv");
                long badOption = server.Insert("Command", "toflv", "SourceFile", small, "VideoSize", "320x240|");
                long missing = server.Insert("Command", "getinfo", "SourceFile", small + ".missing");
                long tooBig = server.Insert("Command", "getinfo", "SourceFile", big);
                long script = server.Insert("Command", "getinfo", "SourceFile", avs);
                // Each pair is a task and the text expected under its Text(3) line: 4 for the path
                // and the option, 5 for the missing file, 6 for the big file, 9 for the .avs
                // script.
                foreach (long[] task in new[] { new[] { badPath, 4 }, new[] { badOption, 4 }, new[] { missing, 5 }, new[] { tooBig, 6 }, new[] { script, 9 } })
                {
                    DataRow row = server.WaitFor(task[0], 3);
                    // The Text(3) line must come first and the reason line after a line break, and
                    // each of these tasks must have a CompleteTime.
                    Assert.StartsWith(server.Text(3) + "[", row["StateText"].ToString());
                    Assert.Contains("\n" + server.Text((int)task[1]) + "[", row["StateText"].ToString());
                    Assert.NotEqual(DBNull.Value, row["CompleteTime"]);
                }
                // An unknown command is expected to end at state 7 with no CompleteTime, unlike
                // the failures above.
                DataRow refused = server.WaitFor(unknown, 7);
                Assert.StartsWith(server.Text(7) + "[", refused["StateText"].ToString());
                Assert.Equal(DBNull.Value, refused["CompleteTime"]);
            }
        }

        [Fact]
        public void CallBackSetsTheEndStateAndPostsTheRow()
        {
            // A local HTTP server records each post as path?decoded-body and answers "ok" plus the
            // path, so CallBackResult shows which URL a task used.
            HttpListener listener = new HttpListener();
            int port = Server.FreePort();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            string posted = "";
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    // The listener thread appends to posted while the test thread reads it, so
                    // both lock on listener.
                    lock (listener)
                    {
                        posted += context.Request.Url.AbsolutePath + "?" + WebUtility.UrlDecode(body) + "\n";
                    }
                    byte[] answer = Encoding.UTF8.GetBytes("ok " + context.Request.Url.AbsolutePath);
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            string url = "http://127.0.0.1:" + port + "/";
            // The settings give a default CallBackURL ending in /config.
            using (Server server = new Server("BackgroundThread=4", "CallBackURL=" + url + "config"))
            {
                server.Start();
                // own carries its own URL ending in /task, config has none and falls back to the
                // setting, and unreachable points at port 1 on the loopback. All three use missing
                // files and so end in state 3.
                long own = server.Insert("Command", "getinfo", "SourceFile", "/missing/a.avi", "Subject", "own", "CallBackURL", url + "task");
                long config = server.Insert("Command", "getinfo", "SourceFile", "/missing/b.avi");
                long unreachable = server.Insert("Command", "getinfo", "SourceFile", "/missing/c.avi", "CallBackURL", "http://127.0.0.1:1/");
                long success = server.Insert("Command", "getlength", "SourceFile", server.Clip("clip.avi"));
                // Only the clip task is waited for, up to 30 seconds; the other three are read
                // without waiting, so they must have ended by then.
                Server.WaitUntil(() => server.Row(success)["CallBackResult"].ToString() != "", 30);
                Assert.Equal(2, Server.State(server.Row(success)));
                Assert.Equal("ok /config", server.Row(success)["CallBackResult"]);
                Assert.Equal("ok /task", server.Row(own)["CallBackResult"]);
                Assert.Equal("ok /config", server.Row(config)["CallBackResult"]);
                // unreachable ends at 3 because its file is missing, and its failed post is
                // expected to leave CallBackResult empty.
                Assert.Equal(3, Server.State(server.Row(unreachable)));
                Assert.Equal("", server.Row(unreachable)["CallBackResult"]);
                lock (listener)
                {
                    // The body must open with CallBackDateTime, then list Id, Subject, Command,
                    // SourceFile and State in that order.
                    Assert.Contains("/task?CallBackDateTime=", posted);
                    Assert.Contains("&Id=" + own + "&Subject=own&Command=getinfo&SourceFile=/missing/a.avi&State=3&", posted);
                    Assert.Contains("&Id=" + success + "&", posted);
                    Assert.Contains("&Command=getlength&", posted);
                    Assert.Contains("&State=2&", posted);
                }
            }
            listener.Stop();
        }

        [Fact]
        public void CleanupDeletesOldSourceFilesAndRows()
        {
            using (Server server = new Server("KeepFileTime=600", "KeepDataTime=3600"))
            {
                server.Start();
                Func<string, int, int, int, long> task = (name, state, autoDelete, secondsAgo) =>
                {
                    string file = Path.Combine(server.App, name);
                    File.WriteAllText(file, "x");
                    // CompleteTime goes in as local time in yyyy-MM-dd HH:mm:ss form, the form
                    // SQLite's datetime('now','localtime') gives, so text comparisons with it line
                    // up.
                    return server.Insert("Command", "toflv", "SourceFile", file, "State", state, "AutoDELSourceFile", autoDelete,
                        "CompleteTime", DateTime.Now.AddSeconds(-secondsAgo).ToString("yyyy-MM-dd HH:mm:ss"));
                };
                // With limits of 600 and 3600 seconds, old (7200 s ago) is past both, so its file
                // and row should go. recent (1200 s ago) is past only the first, so only its file
                // goes. kept has AutoDELSourceFile 0 and keeps its file.
                long old = task("old.avi", 2, 1, 7200), recent = task("recent.avi", 2, 1, 1200), kept = task("kept.avi", 2, 0, 1200);
                // fresh is too new to touch, and failed keeps its file and row, although it is
                // 7200 s old, because its state is 3.
                long fresh = task("fresh.avi", 2, 1, 0), failed = task("failed.avi", 3, 1, 7200);
                // The cleanup may take up to 90 seconds to delete old.avi; its row is then given
                // 10 more seconds.
                Server.WaitUntil(() => !File.Exists(Path.Combine(server.App, "old.avi")), 90);
                Server.WaitUntil(() => server.Row(old) == null, 10);
                // The other rows are checked as soon as old's row is gone, on the expectation that
                // the same pass handled them.
                Assert.False(File.Exists(Path.Combine(server.App, "recent.avi")));
                Assert.NotNull(server.Row(recent));
                Assert.True(File.Exists(Path.Combine(server.App, "kept.avi")));
                Assert.True(File.Exists(Path.Combine(server.App, "fresh.avi")));
                Assert.True(File.Exists(Path.Combine(server.App, "failed.avi")));
                Assert.NotNull(server.Row(failed));
            }
        }

        [Fact]
        public void TrayMenuOpensTheSettingsAndExits()
        {
            // trayer gives the X desktop a 100×24 tray at the top left, so the server's tray icon
            // sits at a known place.
            using (Server server = new Server())
            using (Process tray = Process.Start("trayer", "--edge top --align left --widthtype pixel --width 100 --heighttype pixel --height 24"))
            {
                server.Start();
                // xdotool exits with 0 once a window named HYConvServer exists, which shows the
                // server is up.
                Server.WaitUntil(() => Server.Run("xdotool", "search --name HYConvServer") == 0, 30);
                Thread.Sleep(1000);
                // Right-click the icon at 12,12, wait a second, then click the menu at 60,27; the
                // pgrep that follows expects this click to have started HXServerSet.exe from the
                // server's folder.
                Server.Run("xdotool", "mousemove 12 12 click 3 sleep 1 mousemove 60 27 click 1");
                Server.WaitUntil(() => Server.Run("pgrep", "-f " + server.App + "/HXServerSet.exe") == 0, 20);
                Server.Run("pkill", "-f " + server.App + "/HXServerSet.exe");
                Thread.Sleep(1000);
                // The same menu, clicked at 60,48, is expected to end the server with exit code 0
                // within 20 seconds.
                Server.Run("xdotool", "mousemove 12 12 click 3 sleep 1 mousemove 60 48 click 1");
                Assert.True(server.Program.WaitForExit(20000));
                Assert.Equal(0, server.Program.ExitCode);
                tray.Kill();
            }
        }
    }
}
