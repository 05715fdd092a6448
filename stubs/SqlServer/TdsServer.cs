// Stand-in for SQL Server: a TDS 7.4 server on 127.0.0.1 that SqlClient logs in to without
// encryption. It runs the SQL batches and sp_executesql calls it is sent on SQLite (through
// TSql.cs, which rewrites the T-SQL forms the project uses), and answers rows as nvarchar columns,
// row counts and errors the way SQL Server reports them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer.StandIn
{
    public static class Program
    {
        /// <summary>
        /// Arguments: port, SQLite database file, then T-SQL files run once when the file is new.
        /// </summary>
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
            string database = args.Length > 1 ? args[1] : "his.db";
            bool isNew = !File.Exists(database);
            TSql engine = new TSql(database);
            if (isNew)
            {
                for (int i = 2; i < args.Length; i++)
                {
                    engine.Run(File.ReadAllText(args[i]), null, null);
                }
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + port + ", database " + database);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread thread = new Thread(new ThreadStart(new TdsSession(client, engine).Serve));
                thread.IsBackground = true;
                thread.Start();
            }
        }
    }

    /// <summary>One client connection: reads TDS messages and answers them.</summary>
    internal class TdsSession
    {
        private const int PacketSize = 4096;
        private readonly TcpClient myClient;
        private readonly NetworkStream myStream;
        private readonly TSql myEngine;

        internal TdsSession(TcpClient client, TSql engine)
        {
            myClient = client;
            myStream = client.GetStream();
            myEngine = engine;
        }

        internal void Serve()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    switch (type)
                    {
                        case 0x12:
                            Send(0x04, PreLoginResponse());
                            break;
                        case 0x10:
                            // Any login is accepted without checking its user or password, unlike
                            // SQL Server, which authenticates the login before answering.
                            Send(0x04, LoginResponse());
                            break;
                        case 0x01:
                            Send(0x04, Batch(message));
                            break;
                        case 0x03:
                            Send(0x04, Rpc(message));
                            break;
                        case 0x06:
                            Send(0x04, Done(0x0020, 0, 0));
                            break;
                        default: return;
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                myClient.Close();
            }
        }

        private byte[] ReadMessage(out byte type)
        {
            type = 0;
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            while (true)
            {
                if (!ReadFully(header, 8)) return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = new byte[length - 8];
                if (!ReadFully(body, body.Length)) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        private bool ReadFully(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = myStream.Read(buffer, read, count - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        private void Send(byte type, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int n = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + n >= data.Length;
                byte[] packet = new byte[n + 8];
                packet[0] = type;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)((n + 8) & 0xFF);
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, n);
                myStream.Write(packet, 0, packet.Length);
                offset += n;
            }
            while (offset < data.Length);
        }

        private static byte[] PreLoginResponse()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, then the data.
            byte[][] options =
            {
                new byte[] { 15, 0, 0x07, 0xD0, 0, 0 },
                new byte[] { 0x02 },
                new byte[] { 0x00 },
                new byte[0],
                new byte[] { 0x00 },
            };
            MemoryStream s = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                s.WriteByte((byte)i);
                s.WriteByte((byte)(offset >> 8));
                s.WriteByte((byte)offset);
                s.WriteByte(0);
                s.WriteByte((byte)options[i].Length);
                offset += options[i].Length;
            }
            s.WriteByte(0xFF);
            foreach (byte[] option in options) s.Write(option, 0, option.Length);
            return s.ToArray();
        }

        private static byte[] LoginResponse()
        {
            TokenWriter w = new TokenWriter();
            // The database is always reported as HIS, whatever database the login asked for, while
            // SQL Server switches to the requested one.
            byte[] env = EnvChange(1, "HIS", "master");
            w.Token(0xE3, env);
            // The collation that SqlClient writes with its string parameters.
            byte[] collation = { 7, 5, 0x04, 0x08, 0xD0, 0x00, 0x34, 0 };
            w.Token(0xE3, collation);
            TokenWriter ack = new TokenWriter();
            ack.Byte(1);
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BVarChar("Microsoft SQL Server");
            ack.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            byte[] a = ack.ToArray();
            w.Token(0xAD, a);
            w.Bytes(Done(0, 0, 0));
            return w.ToArray();
        }

        private static byte[] EnvChange(byte type, string newValue, string oldValue)
        {
            TokenWriter w = new TokenWriter();
            w.Byte(type);
            w.BVarChar(newValue);
            w.BVarChar(oldValue);
            return w.ToArray();
        }

        private static byte[] Done(int status, int command, long rows)
        {
            TokenWriter w = new TokenWriter();
            w.Byte(0xFD);
            w.UShort(status);
            w.UShort(command);
            w.Long(rows);
            return w.ToArray();
        }

        private static int SkipHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        private byte[] Batch(byte[] message)
        {
            int start = SkipHeaders(message);
            string sql = Encoding.Unicode.GetString(message, start, message.Length - start);
            return Results(sql, null);
        }

        // sp_executesql: @stmt, @params, then the values, all read as text or numbers.
        private byte[] Rpc(byte[] message)
        {
            TokenReader r = new TokenReader(message, SkipHeaders(message));
            if (r.UShort() != 0xFFFF)
            {
                return Error(2812, 16, "Could not find stored procedure.");
            }
            // The procedure ID and option flags are read and ignored, so any procedure sent by ID
            // runs as sp_executesql. A procedure sent by name gets error 2812 here, even where SQL
            // Server has that procedure.
            r.UShort();
            r.UShort();
            string sql = null;
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            int index = 0;
            while (!r.End)
            {
                string name = r.BVarChar();
                r.Byte();
                object value = r.Value();
                if (index == 0) sql = (string)value;
                else if (index > 1) parameters[name] = value;
                index++;
            }
            return Results(sql, parameters);
        }

        private byte[] Results(string sql, Dictionary<string, object> parameters)
        {
            TokenWriter w = new TokenWriter();
            myEngine.Run(sql, parameters, new ResultWriter(w));
            w.Bytes(Done(0, 0, 0));
            return w.ToArray();
        }

        internal static byte[] Error(int number, int severity, string text)
        {
            TokenWriter e = new TokenWriter();
            e.Int(number);
            e.Byte(1);
            e.Byte((byte)severity);
            e.UShort(text.Length);
            e.Bytes(Encoding.Unicode.GetBytes(text));
            // The server name is fixed and the procedure name is empty, and the error's line field
            // is always 1, while SQL Server reports its own name and the failing procedure and
            // line.
            e.BVarChar("STANDIN");
            e.BVarChar("");
            e.Int(1);
            byte[] body = e.ToArray();
            TokenWriter w = new TokenWriter();
            w.Token(0xAA, body);
            w.Bytes(Done(0x0002, 0, 0));
            return w.ToArray();
        }

        /// <summary>Writes a statement's outcome: a result set, a row count or an error.</summary>
        internal class ResultWriter
        {
            private readonly TokenWriter myWriter;

            internal ResultWriter(TokenWriter writer) { myWriter = writer; }

            internal void Rows(string[] columns, List<object[]> rows)
            {
                myWriter.Byte(0x81);
                myWriter.UShort(columns.Length);
                foreach (string column in columns)
                {
                    myWriter.Int(0);
                    myWriter.UShort(0x0001);
                    myWriter.Byte(0xE7);
                    myWriter.UShort(8000);
                    myWriter.Bytes(new byte[] { 0x04, 0x08, 0xD0, 0x00, 0x34 });
                    myWriter.BVarChar(column);
                }
                foreach (object[] row in rows)
                {
                    myWriter.Byte(0xD1);
                    foreach (object value in row)
                    {
                        if (value == null || value is DBNull)
                        {
                            myWriter.UShort(0xFFFF);
                            continue;
                        }
                        string text = value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss")
                            : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                        // Longer values are cut to 4000 characters, while SQL Server sends them
                        // whole.
                        if (text.Length > 4000) text = text.Substring(0, 4000);
                        myWriter.UShort(text.Length * 2);
                        myWriter.Bytes(Encoding.Unicode.GetBytes(text));
                    }
                }
                myWriter.Bytes(Done(0x0011, 0xC1, rows.Count));
            }

            internal void Count(int rows)
            {
                myWriter.Bytes(Done(0x0011, 0xC3, rows));
            }

            internal void Error(int number, int severity, string text)
            {
                myWriter.Bytes(TdsSession.Error(number, severity, text));
            }
        }
    }

    internal class TokenWriter
    {
        private readonly MemoryStream myStream = new MemoryStream();

        internal void Byte(byte b) { myStream.WriteByte(b); }
        internal void Bytes(byte[] b) { myStream.Write(b, 0, b.Length); }
        internal void UShort(int v)
        {
            Byte((byte)v);
            Byte((byte)(v >> 8));
        }
        internal void Int(int v) { Bytes(BitConverter.GetBytes(v)); }
        internal void Long(long v) { Bytes(BitConverter.GetBytes(v)); }

        // A token with its two-byte length ahead of its body.
        internal void Token(byte type, byte[] body)
        {
            Byte(type);
            UShort(body.Length);
            Bytes(body);
        }

        internal void BVarChar(string s)
        {
            Byte((byte)s.Length);
            Bytes(Encoding.Unicode.GetBytes(s));
        }

        internal byte[] ToArray() { return myStream.ToArray(); }
    }

    internal class TokenReader
    {
        private readonly byte[] myData;
        private int myPosition;

        internal TokenReader(byte[] data, int position)
        {
            myData = data;
            myPosition = position;
        }

        internal bool End { get { return myPosition >= myData.Length; } }
        internal byte Byte() { return myData[myPosition++]; }
        internal int UShort()
        {
            int v = BitConverter.ToUInt16(myData, myPosition);
            myPosition += 2;
            return v;
        }
        internal int Int()
        {
            int v = BitConverter.ToInt32(myData, myPosition);
            myPosition += 4;
            return v;
        }

        internal string BVarChar()
        {
            int n = Byte();
            string s = Encoding.Unicode.GetString(myData, myPosition, n * 2);
            myPosition += n * 2;
            return s;
        }

        private byte[] Take(int n)
        {
            byte[] b = new byte[n];
            Array.Copy(myData, myPosition, b, 0, n);
            myPosition += n;
            return b;
        }

        /// <summary>A parameter's TYPE_INFO and value: character types as text, numbers as numbers.</summary>
        internal object Value()
        {
            byte type = Byte();
            switch (type)
            {
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                {
                    int max = UShort();
                    Take(5);
                    bool unicode = type == 0xE7 || type == 0xEF;
                    byte[] bytes = max == 0xFFFF ? Plp() : Short();
                    if (bytes == null) return null;
                    return unicode ? Encoding.Unicode.GetString(bytes) : Encoding.UTF8.GetString(bytes);
                }
                case 0x26:
                {
                    Byte();
                    int n = Byte();
                    if (n == 0) return null;
                    byte[] b = Take(n);
                    return n == 1 ? b[0] : n == 2 ? BitConverter.ToInt16(b, 0) : n == 4 ? BitConverter.ToInt32(b, 0) : (object)BitConverter.ToInt64(b, 0);
                }
                case 0x68:
                {
                    Byte();
                    int n = Byte();
                    return n == 0 ? null : (object)(Take(1)[0] != 0 ? 1 : 0);
                }
                case 0x6D:
                {
                    Byte();
                    int n = Byte();
                    if (n == 0) return null;
                    byte[] b = Take(n);
                    return n == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                }
            }
            // Other parameter types, such as decimal, datetime or binary, are not read here, while
            // SQL Server accepts them.
            throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
        }

        private byte[] Short()
        {
            int n = UShort();
            return n == 0xFFFF ? null : Take(n);
        }

        private byte[] Plp()
        {
            long total = BitConverter.ToInt64(myData, myPosition);
            myPosition += 8;
            if (total == -1) return null;
            MemoryStream s = new MemoryStream();
            int chunk;
            while ((chunk = Int()) != 0)
            {
                s.Write(myData, myPosition, chunk);
                myPosition += chunk;
            }
            return s.ToArray();
        }
    }
}
