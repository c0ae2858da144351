// Stand-in for SQL Server: one client connection over TDS 7.4, as Microsoft.Data.SqlClient speaks it with Encrypt=False.
// PRELOGIN is answered with encryption NOT_SUP, any SQL login is accepted, SQL batches run on the Engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public class TdsSession
    {
        private const byte Response = 0x04;
        private const ushort DoneMore = 0x01;
        private const ushort DoneError = 0x02;
        private const ushort DoneCount = 0x10;
        private readonly TcpClient client;
        private readonly Engine engine;
        private readonly Stream stream;
        private int packetSize = 4096;
        private byte packetId;

        public TdsSession(TcpClient client, Engine engine)
        {
            this.client = client;
            this.engine = engine;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                for (var (type, payload) = ReadMessage(); payload != null; (type, payload) = ReadMessage())
                {
                    if (type == 0x12)
                    {
                        // PRELOGIN: VERSION 16.0.2000, ENCRYPTION NOT_SUP.
                        Send(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0x07, 0xD0, 0, 0, 0x02 });
                    }
                    else if (type == 0x10)
                    {
                        // The client's requested packet size is adopted as sent, and only LOGINACK
                        // and DONE come back; SQL Server also sends ENVCHANGE tokens for the
                        // database, collation and packet size.
                        packetSize = BitConverter.ToInt32(payload, 8);
                        Send(Tokens(w =>
                        {
                            var name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
                            w.Write((byte)0xAD);
                            w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
                            w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2) });
                            w.Write(name);
                            w.Write(new byte[] { 16, 0, 0x07, 0xD0 });
                            Done(w, 0, 0);
                        }));
                    }
                    else if (type == 0x01)
                    {
                        // The ALL_HEADERS block, which carries the transaction descriptor, is
                        // skipped unread.
                        int headers = BitConverter.ToInt32(payload, 0);
                        Send(Batch(Encoding.Unicode.GetString(payload, headers, payload.Length - headers)));
                    }
                    else
                    {
                        // Any other message, RPC requests included, gets an empty DONE without
                        // being executed; an attention gets DONE with the attention flag.
                        Send(Tokens(w => Done(w, type == 0x06 ? (ushort)0x20 : (ushort)0, 0)));
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                client.Close();
            }
        }

        private byte[] Batch(string sql)
        {
            List<Result> results;
            try
            {
                results = engine.Run(sql);
            }
            catch (SqliteException ex)
            {
                // Every SQLite failure is reported as error 50000, severity 16, state 1, rather
                // than with SQL Server's own error numbers; other exception types escape Run and
                // end the session.
                return Tokens(w =>
                {
                    Error(w, ex.Message);
                    Done(w, DoneError, 0);
                });
            }

            return Tokens(w =>
            {
                for (int i = 0; i < results.Count; i++)
                {
                    if (results[i].Columns != null)
                    {
                        ResultSet(w, results[i]);
                    }

                    int count = results[i].Columns != null ? results[i].Rows.Count : results[i].RecordsAffected;
                    Done(w, (ushort)((i < results.Count - 1 ? DoneMore : 0) | (count >= 0 ? DoneCount : 0)), count);
                }

                if (results.Count == 0)
                {
                    Done(w, 0, 0);
                }
            });
        }

        // Each column is sent as bigint, float or nvarchar(4000), whichever holds all of its values.
        private static void ResultSet(BinaryWriter w, Result result)
        {
            var types = Enumerable.Range(0, result.Columns.Count).Select(i =>
            {
                var values = result.Rows.Select(r => r[i]).Where(v => v is not DBNull).ToList();
                return values.Count > 0 && values.All(v => v is long) ? 'I' : values.Count > 0 && values.All(v => v is long || v is double) ? 'F' : 'S';
            }).ToArray();

            w.Write((byte)0x81);
            w.Write((ushort)result.Columns.Count);
            for (int i = 0; i < types.Length; i++)
            {
                w.Write(0u);
                w.Write((ushort)0x0001);
                w.Write(types[i] == 'I' ? new byte[] { 0x26, 8 } : types[i] == 'F' ? new byte[] { 0x6D, 8 } : new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                BVarChar(w, result.Columns[i]);
            }

            foreach (var row in result.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                {
                    if (types[i] == 'S')
                    {
                        var text = row[i] is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture));
                        w.Write(text == null ? (ushort)0xFFFF : (ushort)text.Length);
                        w.Write(text ?? Array.Empty<byte>());
                    }
                    else if (row[i] is DBNull)
                    {
                        w.Write((byte)0);
                    }
                    else
                    {
                        w.Write((byte)8);
                        w.Write(types[i] == 'I' ? BitConverter.GetBytes((long)row[i]) : BitConverter.GetBytes(Convert.ToDouble(row[i])));
                    }
                }
            }
        }

        private static void Error(BinaryWriter w, string message)
        {
            var text = Encoding.Unicode.GetBytes(message);
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(text);
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write(1);
        }

        private static void Done(BinaryWriter w, ushort status, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0xC1);
            w.Write(Math.Max(count, 0));
        }

        private static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static byte[] Tokens(Action<BinaryWriter> write)
        {
            using (var buffer = new MemoryStream())
            using (var w = new BinaryWriter(buffer))
            {
                write(w);
                w.Flush();
                return buffer.ToArray();
            }
        }

        private (byte, byte[]) ReadMessage()
        {
            var payload = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (!Fill(header))
                {
                    return (0, null);
                }

                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!Fill(body))
                {
                    return (0, null);
                }

                payload.Write(body);
            }
            while ((header[1] & 0x01) == 0);

            return (header[0], payload.ToArray());
        }

        private bool Fill(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                {
                    return false;
                }
            }

            return true;
        }

        private void Send(byte[] message)
        {
            int chunk = packetSize - 8;
            for (int offset = 0; offset == 0 || offset < message.Length; offset += chunk)
            {
                int length = Math.Min(chunk, message.Length - offset);
                var packet = new byte[8 + length];
                packet[0] = Response;
                packet[1] = (byte)(offset + length >= message.Length ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = ++packetId;
                Array.Copy(message, offset, packet, 8, length);
                stream.Write(packet);
            }
        }
    }
}
