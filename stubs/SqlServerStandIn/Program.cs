// Stand-in for SQL Server (stubs/), for this machine only: listens on 127.0.0.1 at the port given
// on its command line, speaks TDS 7.1 as far as FreeTDS's ODBC driver needs, and runs each
// statement on SQLite in one database file, translating the few T-SQL forms that DalroNex and
// its schema use. When the database file is new, it first runs the schema file.
// Usage: mono SqlServerStandIn.exe PORT DATABASE-FILE SCHEMA-FILE
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    class Program
    {
        private static readonly byte[] PreloginAnswer = { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 8, 0, 0, 0, 0, 0, 2 };
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static string ConnStr;

        static void Main(string[] args)
        {
            ConnStr = "Data Source=" + args[1];
            if (!File.Exists(args[1]))
            {
                using (SqliteConnection db = new SqliteConnection(ConnStr))
                {
                    db.Open();
                    new SqliteCommand(Translate(File.ReadAllText(args[2])), db).ExecuteNonQuery();
                }
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (SqliteConnection db = new SqliteConnection(ConnStr))
            {
                db.Open();
                Stream stream = client.GetStream();
                int packetSize = 4096, type;
                byte[] data;
                while ((data = Receive(stream, out type)) != null)
                {
                    MemoryStream answer = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(answer);
                    if (type == 0x12)
                    {
                        w.Write(PreloginAnswer);
                    }
                    else if (type == 0x10)
                    {
                        // Any login is accepted, because the user name and password in the message
                        // are never read, while SQL Server refuses wrong credentials. Only the
                        // packet size the client asks for is used.
                        packetSize = Math.Max(512, BitConverter.ToInt32(data, 8));
                        WriteToken(w, 0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x71, 0, 0, 1 }); WriteName(b, "SqlServerStandIn"); b.Write(new byte[] { 8, 0, 0, 0 }); });
                        WriteDone(w, 0, 0);
                    }
                    else if (type == 0x01)
                    {
                        Run(db, Encoding.Unicode.GetString(data), w, answer);
                    }
                    else
                    {
                        // Any other message type gets only a DONE token, so an RPC request, which
                        // SQL Server would run, does nothing here.
                        WriteDone(w, type == 0x06 ? 0x20 : 0, 0);
                    }
                    Send(stream, answer.ToArray(), packetSize);
                }
            }
        }

        /// <summary>One message, put together from its packets; null when the client has gone.</summary>
        private static byte[] Receive(Stream stream, out int type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFull(stream, header))
                {
                    return null;
                }
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFull(stream, body))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        private static bool ReadFull(Stream stream, byte[] buffer)
        {
            for (int done = 0, n; done < buffer.Length; done += n)
            {
                if ((n = stream.Read(buffer, done, buffer.Length - done)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Sends a reply as packets of the client's packet size.</summary>
        private static void Send(Stream stream, byte[] data, int packetSize)
        {
            int chunk = packetSize - 8, offset = 0, id = 1;
            do
            {
                int n = Math.Min(chunk, data.Length - offset);
                bool last = offset + n >= data.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 }, 0, 8);
                stream.Write(data, offset, n);
                offset += n;
            }
            while (offset < data.Length);
        }

        private static void Run(SqliteConnection db, string sql, BinaryWriter w, MemoryStream answer)
        {
            try
            {
                using (SqliteCommand command = new SqliteCommand(Translate(sql), db))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                    {
                        WriteDone(w, 0x10, Math.Max(0, reader.RecordsAffected));
                        return;
                    }
                    List<object[]> rows = new List<object[]>();
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    char[] kinds = new char[reader.FieldCount];
                    w.Write((byte)0x81);
                    w.Write((ushort)kinds.Length);
                    for (int i = 0; i < kinds.Length; i++)
                    {
                        kinds[i] = KindOf(reader.GetDataTypeName(i), rows.Count > 0 ? rows[0][i] : null);
                        w.Write((ushort)0);
                        w.Write((ushort)1);
                        switch (kinds[i])
                        {
                            case 'i': w.Write(new byte[] { 0x26, 4 }); break;
                            case 'f': w.Write(new byte[] { 0x6D, 8 }); break;
                            case 'd': w.Write(new byte[] { 0x6F, 8 }); break;
                            case 'n': w.Write((byte)0x63); w.Write(int.MaxValue); w.Write(Collation); w.Write((ushort)0); break;
                            default: w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); break;
                        }
                        WriteName(w, reader.GetName(i));
                    }
                    foreach (object[] row in rows)
                    {
                        w.Write((byte)0xD1);
                        for (int i = 0; i < kinds.Length; i++)
                        {
                            WriteValue(w, kinds[i], row[i]);
                        }
                    }
                    WriteDone(w, 0x10, rows.Count);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message + ": " + sql);
                answer.SetLength(0);
                // Every failure goes out as error 50000 at severity 16 with SQLite's message, and
                // any rows already written are dropped first; SQL Server gives each error its own
                // number and text.
                WriteToken(w, 0xAA, b => { b.Write(50000); b.Write((byte)1); b.Write((byte)16); b.Write((ushort)e.Message.Length); b.Write(Encoding.Unicode.GetBytes(e.Message)); WriteName(b, "SqlServerStandIn"); WriteName(b, ""); b.Write((ushort)1); });
                WriteDone(w, 2, 0);
            }
        }

        /// <summary>The TDS type of a column: i INTN, f FLTN, d DATETIMN, n NTEXT, s NVARCHAR.</summary>
        private static char KindOf(string declared, object value)
        {
            string type = (declared ?? "").ToLowerInvariant();
            if (type == "")
            {
                // A column SQLite gives no declared type, such as an expression, is typed from its
                // first row's value, and it goes as text when there are no rows or that value is
                // null; SQL Server types it from the expression itself.
                type = value is long || value is int ? "int" : value is double ? "float" : "";
            }
            return type.StartsWith("int") ? 'i' : type.StartsWith("float") || type.StartsWith("real") ? 'f' : type.StartsWith("datetime") ? 'd' : type == "ntext" ? 'n' : 's';
        }

        private static void WriteValue(BinaryWriter w, char kind, object value)
        {
            if (value == null || value is DBNull)
            {
                if (kind == 's')
                {
                    w.Write((ushort)0xFFFF);
                }
                else
                {
                    w.Write((byte)0);
                }
                return;
            }
            switch (kind)
            {
                case 'i': w.Write((byte)4); w.Write(Convert.ToInt32(value)); return;
                case 'f': w.Write((byte)8); w.Write(Convert.ToDouble(value)); return;
                case 'd':
                    DateTime date = Convert.ToDateTime(value);
                    w.Write((byte)8);
                    w.Write((date.Date - new DateTime(1900, 1, 1)).Days);
                    w.Write((int)(date.TimeOfDay.Ticks * 3 / 100000));
                    return;
            }
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (kind == 'n')
            {
                w.Write((byte)16);
                w.Write(new byte[24]);
                w.Write(Encoding.Unicode.GetByteCount(text));
            }
            else
            {
                // Text longer than 4000 characters is cut, where SQL Server sends an nvarchar(max)
                // value whole.
                text = text.Length > 4000 ? text.Substring(0, 4000) : text;
                w.Write((ushort)Encoding.Unicode.GetByteCount(text));
            }
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void WriteToken(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            MemoryStream data = new MemoryStream();
            body(new BinaryWriter(data));
            w.Write(token);
            w.Write((ushort)data.Length);
            w.Write(data.ToArray());
        }

        private static void WriteDone(BinaryWriter w, int status, int count)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)0);
            w.Write(count);
        }

        private static void WriteName(BinaryWriter w, string name)
        {
            w.Write((byte)name.Length);
            w.Write(Encoding.Unicode.GetBytes(name));
        }

        /// <summary>
        /// T-SQL to SQLite, outside string literals only: Top N, getDate(), DATEADD(s, n, getDate()),
        /// 'text' + [col], the identity column, and text columns that compare without case.
        /// </summary>
        private static string Translate(string sql)
        {
            string[] parts = Regex.Split(sql, "('(?:[^']|'')*')");
            for (int i = 0; i < parts.Length; i += 2)
            {
                string part = i > 0 ? Regex.Replace(parts[i], @"^\s*\+", " ||") : parts[i];
                // Only DATEADD with unit s, a whole literal number and getDate() is translated;
                // any other DATEADD reaches SQLite unchanged and fails there, where SQL Server
                // would run it.
                part = Regex.Replace(part, @"DATEADD\(\s*s\s*,\s*(-?\d+)\s*,\s*getDate\(\)\s*\)", "datetime('now','localtime','$1 seconds')", RegexOptions.IgnoreCase);
                part = Regex.Replace(part, @"getDate\(\)", "datetime('now','localtime')", RegexOptions.IgnoreCase);
                part = Regex.Replace(part, @"\bint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)[^,]*", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
                parts[i] = Regex.Replace(part, @"\b(nvarchar\s*\(\s*\d+\s*\)|ntext)", "$1 COLLATE NOCASE", RegexOptions.IgnoreCase);
            }
            sql = string.Concat(parts);
            Match top = Regex.Match(sql, @"^\s*select\s+top\s+(\d+)\s", RegexOptions.IgnoreCase);
            // Only a TOP right after the statement's first select becomes LIMIT; a TOP in a
            // subquery stays and fails in SQLite, unlike SQL Server.
            return top.Success ? "select " + sql.Substring(top.Length) + " limit " + top.Groups[1].Value : sql;
        }
    }
}
