// Stand-in for SQL Server: answers the two [crt] procedures over TDS, on the channel database file the login names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Dynamics.Commerce.Runtime.Data;

namespace ChannelDatabaseServer
{
    public class TdsListener : IDisposable
    {
        private const int PacketSize = 4096;
        private const byte PreLoginPacket = 0x12;
        private const byte LoginPacket = 0x10;
        private const byte RpcPacket = 0x03;
        private const byte TabularResultPacket = 0x04;
        internal const byte IntN = 0x26;
        internal const byte NVarChar = 0xE7;
        internal const byte TableValue = 0xF3;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpListener _listener;

        /// <summary>
        /// Port 0 takes a free port; Port tells which.
        /// </summary>
        public TdsListener(int port)
        {
            // This stub binds to the loopback address only, so no other machine can connect. SQL
            // Server can listen on other interfaces as well.
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(Accept);
        }

        public int Port { get; }

        public void Dispose()
        {
            _listener.Stop();
        }

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    return;
                }

                _ = Task.Run(() => Serve(client));
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                string database = null;
                try
                {
                    while (true)
                    {
                        var message = ReadMessage(stream, out var type);
                        if (type == PreLoginPacket)
                        {
                            Send(stream, PreLoginAnswer());
                        }
                        else if (type == LoginPacket)
                        {
                            // This stub accepts any login without checking the user or password,
                            // and it keeps the database name from the login as the path of the
                            // channel database file. SQL Server authenticates the login and opens
                            // a database it hosts.
                            database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70));
                            Send(stream, LoginAnswer(database));
                        }
                        else
                        {
                            // Any other packet type, a SQL batch included, gets this error,
                            // whereas SQL Server runs batches. Only RPC requests reach the
                            // procedures.
                            Send(stream, type == RpcPacket ? Call(database, message) : Error("Only the [crt] procedures are served."));
                        }
                    }
                }
                catch (IOException)
                {
                    // The client closed the connection.
                }
            }
        }

        /// <summary>
        /// Joins the packets up to the one marked end of message; a closed connection throws.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var payload = new byte[(header[2] << 8 | header[3]) - header.Length];
                stream.ReadExactly(payload);
                body.Write(payload);
            } while ((header[1] & 0x01) == 0);

            type = header[0];
            return body.ToArray();
        }

        private static void Send(Stream stream, byte[] message)
        {
            byte packetId = 1;
            var offset = 0;
            do
            {
                var length = Math.Min(PacketSize - 8, message.Length - offset);
                var last = offset + length == message.Length;
                var total = length + 8;
                stream.Write(new byte[] { TabularResultPacket, (byte)(last ? 0x01 : 0x00), (byte)(total >> 8), (byte)total, 0, 0, packetId++, 0 });
                stream.Write(message, offset, length);
                offset += length;
            } while (offset < message.Length);
        }

        /// <summary>
        /// VERSION, ENCRYPTION not supported, INSTOPT, THREADID and no MARS: the client logs in
        /// without TLS.
        /// </summary>
        private static byte[] PreLoginAnswer()
        {
            // Indexed by option token.
            var options = new[] { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            var table = new List<byte>();
            var data = new List<byte>();
            var offset = options.Length * 5 + 1;
            for (var token = 0; token < options.Length; token++)
            {
                table.AddRange(new[] { (byte)token, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)options[token].Length });
                data.AddRange(options[token]);
                offset += options[token].Length;
            }

            table.Add(0xFF);
            return table.Concat(data).ToArray();
        }

        private static byte[] LoginAnswer(string database)
        {
            return Write(w =>
            {
                Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, database); BVarChar(t, ""); });
                Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)Collation.Length); t.Write(Collation); t.Write((byte)0); });
                // This stub always reports the packet size as PacketSize, whatever size the client
                // asked for in its login. SQL Server can agree to a size the client requests.
                Token(w, 0xE3, t => { t.Write((byte)4); BVarChar(t, PacketSize.ToString()); BVarChar(t, PacketSize.ToString()); });
                Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 0x04 }); BVarChar(t, "Channel database stand-in"); t.Write(new byte[] { 16, 0, 0, 0 }); });
                Done(w, 0xFD, 0, 0);
            });
        }

        private static byte[] Call(string database, byte[] message)
        {
            try
            {
                var reader = new RpcReader(message);
                var procedure = reader.Procedure;
                var parameters = reader.Parameters();
                var channelId = (long)parameters["@bi_ChannelId"];
                if (procedure == "[crt].GETALLLISTINGSMAP")
                    return ListingsMap(ChannelDatabase.Load(database).Channel(channelId));

                if (procedure == "[crt].DELETELISTINGSBYCOMPOSITEIDS")
                    return DeleteListings(database, channelId, (long)parameters["@bi_CatalogId"], (List<object[]>)parameters["@tvp_ProductIds"]);

                return Error($"Could not find stored procedure '{procedure}'.");
            }
            catch (Exception ex)
            {
                return Error(ex.Message);
            }
        }

        /// <summary>
        /// The channel's listing rows: LISTINGRECID, LANGUAGEID, CATALOGID and LISTID.
        /// </summary>
        private static byte[] ListingsMap(ChannelRow channel)
        {
            var columns = new[] { ("LISTINGRECID", IntN), ("LANGUAGEID", NVarChar), ("CATALOGID", IntN), ("LISTID", NVarChar) };
            return Write(w =>
            {
                w.Write((byte)0x81);
                w.Write((ushort)columns.Length);
                foreach (var (name, type) in columns)
                {
                    w.Write(0u);
                    w.Write((ushort)0x0001);
                    w.Write(type);
                    if (type == IntN)
                    {
                        w.Write((byte)8);
                    }
                    else
                    {
                        w.Write((ushort)8000);
                        w.Write(Collation);
                    }

                    BVarChar(w, name);
                }

                foreach (var listing in channel.Listings)
                {
                    w.Write((byte)0xD1);
                    BigInt(w, listing.ProductId);
                    NVarCharValue(w, listing.LanguageId);
                    BigInt(w, listing.CatalogId);
                    NVarCharValue(w, listing.ChannelListingId);
                }

                ProcedureEnd(w, channel.Listings.Count);
            });
        }

        /// <summary>
        /// Removes the listing rows of the channel and catalog whose product id and language are
        /// in the table, and saves the file.
        /// </summary>
        private static byte[] DeleteListings(string database, long channelId, long catalogId, List<object[]> ids)
        {
            var removed = 0;
            ChannelDatabase.Update(database, channelDatabase => removed = channelDatabase.Channel(channelId).Listings.RemoveAll(l =>
                l.CatalogId == catalogId && ids.Any(id => (long)id[0] == l.ProductId && (string)id[1] == l.LanguageId)));
            return Write(w => ProcedureEnd(w, removed));
        }

        private static byte[] Error(string text)
        {
            return Write(w =>
            {
                // Every failure, whether an unknown procedure or a missing channel, carries the
                // same error number, state and class. SQL Server gives each kind of error its own
                // number.
                Token(w, 0xAA, t => { t.Write(50000); t.Write((byte)1); t.Write((byte)16); t.Write((ushort)text.Length); t.Write(Encoding.Unicode.GetBytes(text)); BVarChar(t, "ChannelDatabase"); BVarChar(t, ""); t.Write(0); });
                Done(w, 0xFD, 0x0002, 0);
            });
        }

        private static byte[] Write(Action<BinaryWriter> write)
        {
            var buffer = new MemoryStream();
            using (var writer = new BinaryWriter(buffer))
            {
                write(writer);
            }

            return buffer.ToArray();
        }

        private static void Token(BinaryWriter writer, byte token, Action<BinaryWriter> write)
        {
            var body = Write(write);
            writer.Write(token);
            writer.Write((ushort)body.Length);
            writer.Write(body);
        }

        private static void Done(BinaryWriter writer, byte token, ushort status, long count)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(count);
        }

        /// <summary>
        /// DONEINPROC with the row count, RETURNSTATUS 0, then DONEPROC.
        /// </summary>
        private static void ProcedureEnd(BinaryWriter writer, long count)
        {
            Done(writer, 0xFF, 0x0010, count);
            writer.Write((byte)0x79);
            writer.Write(0);
            Done(writer, 0xFE, 0, 0);
        }

        private static void BVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void BigInt(BinaryWriter writer, long value)
        {
            writer.Write((byte)8);
            writer.Write(value);
        }

        private static void NVarCharValue(BinaryWriter writer, string text)
        {
            if (text == null)
            {
                writer.Write(ushort.MaxValue);
                return;
            }

            var bytes = Encoding.Unicode.GetBytes(text);
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }
    }
}
