// Stand-in for SQL Server: listens on 127.0.0.1 (port from the first argument, default 1433),
// answers the part of TDS 7.4 that the program's SqlClient sends (prelogin, login, begin, commit
// and rollback of a transaction, one sp_executesql call per statement) and runs each statement with
// its parameters through SQLite on the file <database>.db in the working directory, over one
// SQLite connection a client. Any login is accepted.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    class Program
    {
        static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 1433);
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)).Start();
            }
        }

        static void Serve(TcpClient client)
        {
            SqliteConnection connection = null;
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte type;
                byte[] message;
                while ((message = Read(stream, out type)) != null)
                {
                    MemoryStream tokens = new MemoryStream();
                    BinaryWriter writer = new BinaryWriter(tokens);
                    if (type == 0x12)
                    {
                        // VERSION at 11 (6 bytes), ENCRYPTION at 17 (1 byte): not supported
                        writer.Write(new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x0F, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02 });
                    }
                    else if (type == 0x10)
                    {
                        string database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70));
                        connection = new SqliteConnection("Data Source=" + database + ".db");
                        connection.Open();
                        // ENVCHANGE collation, LOGINACK for TDS 7.4
                        writer.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05, 0x09, 0x04, 0xD0, 0x00, 0x34, 0x00, 0xAD, 0x0A, 0x00, 0x01, 0x74, 0x00, 0x00, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00 });
                        WriteDone(writer, 0, 0);
                    }
                    else if (type == 0x03)
                    {
                        Execute(connection, message, writer);
                    }
                    else if (type == 0x0E)
                    {
                        // after ALL_HEADERS: request 5 begins, 7 commits, 8 rolls back; answered
                        // with ENVCHANGE 8, 9 or 10 and the transaction descriptor 1
                        ushort request = BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0));
                        SqliteCommand command = connection.CreateCommand();
                        command.CommandText = request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK";
                        command.ExecuteNonQuery();
                        writer.Write(new byte[] { 0xE3, 0x0B, 0x00, (byte)(request == 5 ? 8 : request + 2) });
                        writer.Write(request == 5 ? new byte[] { 0x08, 0x01, 0, 0, 0, 0, 0, 0, 0, 0x00 } : new byte[] { 0x00, 0x08, 0x01, 0, 0, 0, 0, 0, 0, 0 });
                        WriteDone(writer, 0, 0);
                    }
                    byte[] packet = new byte[8 + tokens.Length];
                    packet[0] = 0x04;
                    packet[1] = 0x01;
                    packet[2] = (byte)(packet.Length >> 8);
                    packet[3] = (byte)packet.Length;
                    packet[6] = 1;
                    tokens.ToArray().CopyTo(packet, 8);
                    stream.Write(packet);
                }
            }
            connection?.Dispose();
        }

        static byte[] Read(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                {
                    type = 0;
                    return null;
                }
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            }
            while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        static void Execute(SqliteConnection connection, byte[] rpc, BinaryWriter writer)
        {
            // after ALL_HEADERS: 0xFFFF, procedure id (sp_executesql), option flags
            int at = BitConverter.ToInt32(rpc, 0) + 6;
            SqliteCommand command = connection.CreateCommand();
            // each parameter: name, status, NVARCHAR type, max length, collation, length, text
            for (int i = 0; at < rpc.Length; i++)
            {
                string name = Encoding.Unicode.GetString(rpc, at + 1, 2 * rpc[at]);
                at += 1 + 2 * rpc[at] + 9;
                int length = BitConverter.ToUInt16(rpc, at);
                string value = Encoding.Unicode.GetString(rpc, at + 2, length);
                at += 2 + length;
                if (i == 0)
                {
                    command.CommandText = value;
                }
                else if (i > 1)
                {
                    // Each value is bound as text whatever its declared type, and the second
                    // parameter, the declaration list that SQL Server's sp_executesql uses to type
                    // the parameters, is skipped.
                    command.Parameters.AddWithValue(name, value);
                }
            }
            try
            {
                // Every statement runs as a non-query and is answered with a DONE token carrying
                // only the row count, so a SELECT returns no rows here, unlike SQL Server, which
                // sends column metadata and rows.
                WriteDone(writer, 0x10, command.ExecuteNonQuery());
            }
            catch (SqliteException e)
            {
                // Any SQLite failure is reported as error number 50000, state 1, severity 16,
                // rather than the number SQL Server would give for that error.
                writer.Write((byte)0xAA);
                writer.Write((ushort)(14 + 2 * e.Message.Length));
                writer.Write(50000);
                writer.Write((byte)1);
                writer.Write((byte)16);
                writer.Write((ushort)e.Message.Length);
                writer.Write(Encoding.Unicode.GetBytes(e.Message));
                writer.Write((ushort)0);
                writer.Write(1);
                WriteDone(writer, 0x02, 0);
            }
        }

        static void WriteDone(BinaryWriter writer, ushort status, long count)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(count);
        }
    }
}
