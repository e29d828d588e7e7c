// Stand-in for SQL Server, which cannot be had here: a small TDS server on 127.0.0.1 that takes a login only
// with its password and answers the one query of the project, SELECT Password FROM TBL_Admin WHERE
// UserName=@UserName, from a file of UserName<TAB>Password lines (the login's AttachDBFilename, else TABLEFILE).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1], args[2]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1 (port 0: a free one) on a background thread; returns the port.
        /// </summary>
        public static int Start(int port, string password, string tableFile)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client, password, tableFile)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static void Serve(TcpClient client, string password, string table)
        {
            using (client)
            {
                Stream stream = client.GetStream();
                BinaryReader reader = new BinaryReader(stream);
                byte[] header;
                while ((header = reader.ReadBytes(8)).Length == 8)
                {
                    byte[] message = reader.ReadBytes((header[2] << 8 | header[3]) - 8);
                    if (header[0] == 0x12)
                    {
                        Send(stream, Hex("0100060001FF02")); // ENCRYPTION: not supported
                    }
                    else if (header[0] == 0x10)
                    {
                        string attachFile = Login7String(message, 82, false);
                        // Only the password is checked, not the login name, and a bad login just
                        // closes the connection, where SQL Server sends an error message.
                        if (Login7String(message, 44, true) != password || (attachFile.Length > 0 && !File.Exists(attachFile)))
                            return;
                        // The attached file is read as a tab-separated text table, where SQL
                        // Server would attach a database file.
                        if (attachFile.Length > 0)
                            table = attachFile;
                        Send(stream, Hex("E3080007050904D0003400" + "AD0A0001740000040010000000" + Done));
                    }
                    else if (header[0] == 0x03)
                    {
                        // Every RPC gets the same one-column answer built from @UserName whatever
                        // its SQL text, where SQL Server would run the statement sent.
                        Send(stream, Answer(message, table));
                    }
                }
            }
        }

        private const string Done = "FD000000000000000000000000";

        private static string Login7String(byte[] message, int position, bool isPassword)
        {
            int offset = BitConverter.ToUInt16(message, position);
            byte[] value = message.Skip(offset).Take(BitConverter.ToUInt16(message, position + 2) * 2)
                .Select(b => isPassword ? (byte)((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4) : b).ToArray();
            return Encoding.Unicode.GetString(value);
        }

        /// <summary>
        /// The RPC is sp_executesql with three parameters: the SQL text, its declaration and @UserName.
        /// </summary>
        private static byte[] Answer(byte[] message, string table)
        {
            int position = BitConverter.ToInt32(message, 0) + 6;
            string userName = string.Empty;
            for (int i = 0; i < 3; i++)
            {
                position += message[position] * 2 + 10;
                int length = BitConverter.ToUInt16(message, position);
                userName = Encoding.Unicode.GetString(message, position + 2, length);
                position += length + 2;
            }
            string[] row = File.ReadAllLines(table).Select(line => line.Split('\t')).FirstOrDefault(fields => fields[0] == userName);
            string reply = "810100000000000000E7C8000904D00034" + "08" + ToHex(Encoding.Unicode.GetBytes("Password"));
            if (row != null)
            {
                byte[] value = Encoding.Unicode.GetBytes(row[1]);
                reply += "D1" + ToHex(BitConverter.GetBytes((ushort)value.Length)) + ToHex(value);
            }
            return Hex(reply + Done);
        }

        private static void Send(Stream stream, byte[] body)
        {
            int length = body.Length + 8;
            byte[] packet = new byte[] { 4, 1, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }.Concat(body).ToArray();
            stream.Write(packet, 0, packet.Length);
        }

        private static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }

        private static byte[] Hex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
