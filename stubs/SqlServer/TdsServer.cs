// Stand-in for SQL Server, which can't be had here: a small TDS 7.4 server on loopback that
// takes PRELOGIN (no encryption), LOGIN7 and RPC calls of the stored procedure ADD_URLS, the
// ones PCrawler makes through System.Data.SqlClient. Its URLS table is kept in memory and
// appended to a table file, one line a row: URL_STRING, TARGET_URL, WEB_PAGE as base64.
// Usage: SqlServer.exe [port, 1433] [table file, URLS.tsv]
namespace SqlServerStub
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    public class Row
    {
        public string UrlString, TargetUrl;
        public byte[] WebPage;
    }

    public class TdsServer
    {
        public readonly List<Row> Rows = new List<Row>();
        private readonly TcpListener listener;
        private readonly string tableFile;

        public TdsServer(int port, string tableFile)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.tableFile = tableFile;
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public static void Main(string[] args)
        {
            TdsServer server = new TdsServer(args.Length > 0 ? int.Parse(args[0]) : 1433, args.Length > 1 ? args[1] : "URLS.tsv");
            server.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + server.Port + ", table file " + Path.GetFullPath(server.tableFile));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            int packetSize = 4096;
            using (client)
            using (NetworkStream s = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] msg;
                    while ((msg = ReadMessage(s, out type)) != null)
                    {
                        // Only PRELOGIN, LOGIN7 and RPC messages get a reply; any other message,
                        // such as a SQL batch, ends the connection, whereas SQL Server would
                        // execute it.
                        if (type == 0x12)
                            Send(s, PreLogin(), packetSize);
                        else if (type == 0x10)
                        {
                            byte[] reply = Login(msg);
                            Send(s, reply, packetSize);
                            packetSize = BitConverter.ToInt32(msg, 8);
                        }
                        else if (type == 0x03)
                            Send(s, Rpc(msg), packetSize);
                        else
                            return;
                    }
                }
                catch (IOException) { }
            }
        }

        // A message is one or more packets; the last has the EOM bit (0x01) in its status.
        private static byte[] ReadMessage(Stream s, out byte type)
        {
            MemoryStream msg = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadAll(s, header, 8))
                    return null;
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadAll(s, body, body.Length))
                    return null;
                msg.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return msg.ToArray();
        }

        private static bool ReadAll(Stream s, byte[] buf, int count)
        {
            for (int read = 0, n; read < count; read += n)
                if ((n = s.Read(buf, read, count - read)) == 0)
                    return false;
            return true;
        }

        private static void Send(Stream s, byte[] data, int packetSize)
        {
            byte id = 1;
            for (int offset = 0; ; offset += packetSize - 8)
            {
                int n = Math.Min(packetSize - 8, data.Length - offset);
                bool last = offset + n == data.Length;
                byte[] packet = new byte[n + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = id++;
                Buffer.BlockCopy(data, offset, packet, 8, n);
                s.Write(packet, 0, packet.Length);
                if (last)
                    return;
            }
        }

        // Options VERSION and ENCRYPTION (ENCRYPT_NOT_SUP), then the terminator.
        private static byte[] PreLogin()
        {
            // Encryption is always refused, so a client that requires it fails here, while SQL
            // Server can negotiate TLS.
            return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 };
        }

        /// <summary>
        /// Reads only the database name and the requested packet size; the user name and password
        /// are never checked, so any login succeeds, unlike SQL Server, which refuses a login whose
        /// credentials fail.
        /// </summary>
        private static byte[] Login(byte[] login)
        {
            string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            EnvChange(w, 1, Text(database), Text("master"));
            // SQL_Latin1_General_CP1_CI_AS
            EnvChange(w, 7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[] { 0 });
            Token(w, 0xAD, t =>
            {
                t.Write((byte)1);
                t.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                t.Write(Text("SQL Server stand-in"));
                t.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            });
            EnvChange(w, 4, Text(BitConverter.ToInt32(login, 8).ToString()), Text("4096"));
            Done(w, 0xFD, 0x00, 0);
            return ms.ToArray();
        }

        private byte[] Rpc(byte[] msg)
        {
            int p = BitConverter.ToInt32(msg, 0);
            int nameLength = BitConverter.ToUInt16(msg, p);
            string proc = Encoding.Unicode.GetString(msg, p + 2, nameLength * 2);
            p += 4 + nameLength * 2;
            Dictionary<string, byte[]> values = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            while (p < msg.Length)
            {
                string name = Encoding.Unicode.GetString(msg, p + 1, msg[p] * 2);
                p += 1 + msg[p] * 2 + 1;
                byte type = msg[p++];
                int maxLength = BitConverter.ToUInt16(msg, p);
                p += type == 0xE7 || type == 0xA7 ? 7 : 2;
                values[name] = maxLength == 0xFFFF ? ReadPlp(msg, ref p) : ReadValue(msg, ref p);
            }

            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            if (!proc.Equals("ADD_URLS", StringComparison.OrdinalIgnoreCase))
            {
                Token(w, 0xAA, t =>
                {
                    string message = "Could not find stored procedure '" + proc + "'.";
                    t.Write(2812);
                    t.Write((byte)62);
                    t.Write((byte)16);
                    t.Write((ushort)message.Length);
                    t.Write(Encoding.Unicode.GetBytes(message));
                    t.Write(Text("127.0.0.1"));
                    t.Write(Text(""));
                    t.Write(1);
                });
                Done(w, 0xFE, 0x02, 0);
                return ms.ToArray();
            }

            Row row = new Row
            {
                UrlString = Encoding.Unicode.GetString(values["@URL_STRING"]),
                TargetUrl = Encoding.Unicode.GetString(values["@TARGET_URL"]),
                WebPage = values["@WEB_PAGE"]
            };
            lock (Rows)
            {
                Rows.Add(row);
                File.AppendAllText(tableFile, row.UrlString + "\t" + row.TargetUrl + "\t" + Convert.ToBase64String(row.WebPage) + "\n");
            }
            w.Write((byte)0x79);
            w.Write(0);
            Done(w, 0xFE, 0x10, 1);
            return ms.ToArray();
        }

        private static byte[] ReadValue(byte[] msg, ref int p)
        {
            int length = BitConverter.ToUInt16(msg, p);
            byte[] value = new byte[length];
            Buffer.BlockCopy(msg, p + 2, value, 0, length);
            p += 2 + length;
            return value;
        }

        // Partially length-prefixed: a total length (8 bytes), then chunks, each with its length
        // (4 bytes), up to a chunk of length 0.
        private static byte[] ReadPlp(byte[] msg, ref int p)
        {
            MemoryStream value = new MemoryStream();
            p += 8;
            for (int n; (n = BitConverter.ToInt32(msg, p)) > 0; p += n)
                value.Write(msg, p += 4, n);
            p += 4;
            return value.ToArray();
        }

        private static byte[] Text(string s)
        {
            byte[] text = new byte[1 + s.Length * 2];
            text[0] = (byte)s.Length;
            Encoding.Unicode.GetBytes(s, 0, s.Length, text, 1);
            return text;
        }

        private static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            Token(w, 0xE3, t =>
            {
                t.Write(type);
                t.Write(newValue);
                t.Write(oldValue);
            });
        }

        private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            MemoryStream ms = new MemoryStream();
            body(new BinaryWriter(ms));
            w.Write(token);
            w.Write((ushort)ms.Length);
            w.Write(ms.ToArray());
        }

        private static void Done(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }
    }
}
