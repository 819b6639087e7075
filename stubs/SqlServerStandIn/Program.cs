// Stand-in for Microsoft SQL Server, for trying and testing this project's code only: it is not
// SQL Server. It listens on 127.0.0.1 and speaks just enough TDS for the SqlClient of Mono (PRELOGIN
// without encryption, LOGIN7, SQL batches, result and error tokens). The login's database name
// selects the plain SQL file <name>.sql in the data folder, which is loaded into an in-memory
// SQLite database for the connection; each batch is run there and its real rows are returned, each
// column typed from its values. An unknown database or a failing statement answers a TDS error.
// Usage: mono SqlServerStandIn.exe PORT DATA_FOLDER
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public class Program
    {
        const byte PACKET_PRELOGIN = 0x12, PACKET_LOGIN7 = 0x10, PACKET_SQL_BATCH = 0x01, PACKET_REPLY = 0x04;
        const byte TOKEN_COLMETADATA = 0x81, TOKEN_ROW = 0xD1, TOKEN_DONE = 0xFD, TOKEN_ERROR = 0xAA, TOKEN_LOGINACK = 0xAD, TOKEN_ENVCHANGE = 0xE3;
        const byte TYPE_INTN = 0x26, TYPE_FLTN = 0x6D, TYPE_NVARCHAR = 0xE7;
        const ushort DONE_ERROR = 0x02, DONE_COUNT = 0x10;
        const int MAX_PACKET_DATA = 4088;
        const string SERVER_NAME = "SqlServerStandIn";

        public static void Main(string[] args)
        {
            start(int.Parse(args[0]), args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        // starts accepting connections on 127.0.0.1 at the port, serving each on its own thread
        public static TcpListener start(int port, string dataFolder)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port + " with databases from " + dataFolder);
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => serve(client, dataFolder)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void serve(TcpClient client, string dataFolder)
        {
            SQLiteConnection database = null;
            try
            {
                NetworkStream stream = client.GetStream();
                byte type;
                byte[] message;
                while ((message = readMessage(stream, out type)) != null)
                {
                    if (type == PACKET_PRELOGIN)
                    {
                        // options VERSION and ENCRYPTION (not supported), then the terminator
                        send(stream, new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 0x02 });
                    }
                    else if (type == PACKET_LOGIN7)
                    {
                        database = login(stream, message, dataFolder);
                    }
                    else if (type == PACKET_SQL_BATCH && database != null)
                    {
                        // skip ALL_HEADERS, whose first four bytes give its length
                        int headersLength = BitConverter.ToInt32(message, 0);
                        runBatch(stream, database, Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength));
                    }
                }
            }
            catch (IOException) { }
            finally
            {
                if (database != null) database.Dispose();
                client.Close();
            }
        }

        // reads the packets of one message, returning null when the client has closed the connection
        static byte[] readMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!readFully(stream, header, 8)) return null;
                type = header[0];
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!readFully(stream, data, data.Length)) return null;
                message.Write(data, 0, data.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        static bool readFully(Stream stream, byte[] buffer, int count)
        {
            int read = 0, n;
            while (read < count && (n = stream.Read(buffer, read, count - read)) > 0) read += n;
            return read == count;
        }

        // sends a reply message split into packets
        static void send(Stream stream, byte[] data)
        {
            byte packetID = 1;
            for (int offset = 0; offset < data.Length || offset == 0; offset += MAX_PACKET_DATA, packetID++)
            {
                int length = Math.Min(MAX_PACKET_DATA, data.Length - offset);
                bool last = offset + length >= data.Length;
                stream.Write(new byte[] { PACKET_REPLY, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetID, 0 }, 0, 8);
                stream.Write(data, offset, length);
                if (last) break;
            }
        }

        // opens the login's database from its SQL file and acknowledges the login, or answers an error
        static SQLiteConnection login(Stream stream, byte[] message, string dataFolder)
        {
            string databaseName = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
            string databaseFile = Path.Combine(dataFolder, Path.GetFileName(databaseName) + ".sql");
            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply);
            if (!File.Exists(databaseFile))
            {
                writeError(writer, 4060, "Cannot open database \"" + databaseName + "\" requested by the login. The login failed.");
                send(stream, reply.ToArray());
                return null;
            }
            SQLiteConnection database = new SQLiteConnection("Data Source=:memory:");
            database.Open();
            new SQLiteCommand(File.ReadAllText(databaseFile), database).ExecuteNonQuery();

            writer.Write(TOKEN_ENVCHANGE);
            writer.Write((ushort)(3 + 2 * databaseName.Length));
            writer.Write((byte)1);
            writeBVarChar(writer, databaseName);
            writeBVarChar(writer, "");

            writer.Write(TOKEN_LOGINACK);
            writer.Write((ushort)(10 + 2 * SERVER_NAME.Length));
            writer.Write((byte)1);
            // the client's TDS version, written most significant byte first
            writer.Write(message.Skip(4).Take(4).Reverse().ToArray());
            writeBVarChar(writer, SERVER_NAME);
            writer.Write(new byte[] { 1, 0, 0, 0 });
            writeDone(writer, 0, 0);
            send(stream, reply.ToArray());
            return database;
        }

        // runs a batch, answering its rows with the columns typed from their values, or an error
        static void runBatch(Stream stream, SQLiteConnection database, string sql)
        {
            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply);
            try
            {
                using (SQLiteDataReader reader = new SQLiteCommand(sql, database).ExecuteReader())
                {
                    List<object[]> rows = new List<object[]>();
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    if (reader.FieldCount > 0)
                    {
                        // a column is an integer, a float or text: the widest kind among its values
                        byte[] types = Enumerable.Range(0, reader.FieldCount).Select(column => rows
                            .Select(row => row[column] is DBNull ? (byte)0 : row[column] is long ? TYPE_INTN : row[column] is double ? TYPE_FLTN : TYPE_NVARCHAR)
                            .Aggregate(TYPE_INTN, (widest, type) => type == TYPE_NVARCHAR || widest == TYPE_NVARCHAR ? TYPE_NVARCHAR : type == TYPE_FLTN ? TYPE_FLTN : widest)).ToArray();
                        writeColumns(writer, reader, types);
                        foreach (object[] row in rows)
                        {
                            writer.Write(TOKEN_ROW);
                            for (int column = 0; column < row.Length; column++) writeValue(writer, types[column], row[column]);
                        }
                    }
                    writeDone(writer, DONE_COUNT, reader.FieldCount > 0 ? rows.Count : Math.Max(reader.RecordsAffected, 0));
                }
            }
            catch (Exception ex)
            {
                reply.SetLength(0);
                writeError(writer, 208, ex.Message);
            }
            send(stream, reply.ToArray());
        }

        static void writeColumns(BinaryWriter writer, SQLiteDataReader reader, byte[] types)
        {
            writer.Write(TOKEN_COLMETADATA);
            writer.Write((ushort)types.Length);
            for (int column = 0; column < types.Length; column++)
            {
                writer.Write((uint)0);
                writer.Write((ushort)0x0001);
                writer.Write(types[column]);
                if (types[column] == TYPE_NVARCHAR)
                {
                    writer.Write((ushort)8000);
                    writer.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                }
                else
                {
                    writer.Write((byte)8);
                }
                writeBVarChar(writer, reader.GetName(column));
            }
        }

        static void writeValue(BinaryWriter writer, byte type, object value)
        {
            if (type == TYPE_NVARCHAR)
            {
                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value));
                writer.Write(value is DBNull ? (ushort)0xFFFF : (ushort)text.Length);
                if (!(value is DBNull)) writer.Write(text);
            }
            else if (value is DBNull)
            {
                writer.Write((byte)0);
            }
            else
            {
                writer.Write((byte)8);
                if (type == TYPE_INTN) writer.Write(Convert.ToInt64(value)); else writer.Write(Convert.ToDouble(value));
            }
        }

        static void writeError(BinaryWriter writer, int number, string text)
        {
            writer.Write(TOKEN_ERROR);
            writer.Write((ushort)(4 + 1 + 1 + 2 + 2 * text.Length + 1 + 2 * SERVER_NAME.Length + 1 + 4));
            writer.Write(number);
            writer.Write((byte)1);
            writer.Write((byte)16);
            writer.Write((ushort)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
            writeBVarChar(writer, SERVER_NAME);
            writeBVarChar(writer, "");
            writer.Write(1);
            writeDone(writer, DONE_ERROR, 0);
        }

        static void writeDone(BinaryWriter writer, ushort status, long rowCount)
        {
            writer.Write(TOKEN_DONE);
            writer.Write(status);
            writer.Write((ushort)0xC1);
            writer.Write(rowCount);
        }

        static void writeBVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
