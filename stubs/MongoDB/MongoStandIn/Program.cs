// Stand-in for the document database server that the MongoDB plug-in talks to, which cannot be had on
// this machine. An in-memory server on the loopback address that speaks the server's wire
// protocol (OP_MSG, and OP_QUERY/OP_REPLY for the legacy hello that opens a connection) with
// BSON documents, and answers the commands the client driver sends for the calls the MongoDB plug-in
// makes. Nothing is written to disk; the data lives as long as the process.
//
// Command line: MongoStandIn [--port N]   (default 27017; 0 picks a free port). The line
// "listening on 127.0.0.1:N" is written to standard output once the port is open.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoStandIn
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            int port = 27017;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length)
                    port = int.Parse(args[++i]);
                else
                {
                    Console.Error.WriteLine("usage: MongoStandIn [--port N]");
                    return 2;
                }
            }

            var commands = new Commands();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            int connectionId = 0;
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                var connection = new WireConnection(client, commands, Interlocked.Increment(ref connectionId));
                _ = Task.Run(connection.ServeAsync);
            }
        }
    }

    /// <summary>
    /// One client connection: reads messages (16-byte header: length, requestID, responseTo,
    /// opCode; little-endian) and writes one reply per request.
    /// </summary>
    public class WireConnection
    {
        private const int OpReply = 1;
        private const int OpQuery = 2004;
        private const int OpMsg = 2013;

        private readonly TcpClient _client;
        private readonly Commands _commands;
        private readonly int _connectionId;
        private int _nextRequestId = 1;

        public WireConnection(TcpClient client, Commands commands, int connectionId)
        {
            _client = client;
            _commands = commands;
            _connectionId = connectionId;
        }

        public async Task ServeAsync()
        {
            using (_client)
            {
                NetworkStream stream = _client.GetStream();
                var header = new byte[16];
                try
                {
                    while (true)
                    {
                        await stream.ReadExactlyAsync(header);
                        int length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(0));
                        int requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                        int opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
                        var body = new byte[length - 16];
                        await stream.ReadExactlyAsync(body);

                        byte[] reply;
                        switch (opCode)
                        {
                            case OpMsg:
                                reply = HandleMsg(body, requestId);
                                break;
                            case OpQuery:
                                reply = HandleQuery(body, requestId);
                                break;
                            default:
                                // OP_COMPRESSED and the removed legacy opcodes are never
                                // negotiated; the connection is closed.
                                Console.Error.WriteLine("unsupported opCode " + opCode);
                                return;
                        }
                        if (reply != null)
                            await stream.WriteAsync(reply);
                    }
                }
                catch (EndOfStreamException)
                {
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// OP_MSG: uint32 flagBits, then sections. Kind 0 is the command document; kind 1 is a
        /// document sequence (int32 size, cstring identifier, documents) that belongs into the
        /// command as an array under its identifier (e.g. "documents" of insert).
        /// </summary>
        private byte[] HandleMsg(byte[] body, int requestId)
        {
            uint flags = BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(0));
            int end = body.Length - ((flags & 1) != 0 ? 4 : 0); // checksumPresent
            int pos = 4;
            BsonDocument command = null;
            var sequences = new List<KeyValuePair<string, BsonArray>>();
            while (pos < end)
            {
                byte kind = body[pos++];
                int size = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos));
                if (kind == 0)
                {
                    command = ReadDocument(body, pos, size);
                    pos += size;
                }
                else if (kind == 1)
                {
                    int sectionEnd = pos + size;
                    pos += 4;
                    int nul = Array.IndexOf(body, (byte)0, pos);
                    string identifier = Encoding.UTF8.GetString(body, pos, nul - pos);
                    pos = nul + 1;
                    var documents = new BsonArray();
                    while (pos < sectionEnd)
                    {
                        int docSize = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos));
                        documents.Add(ReadDocument(body, pos, docSize));
                        pos += docSize;
                    }
                    sequences.Add(new KeyValuePair<string, BsonArray>(identifier, documents));
                }
                else
                {
                    throw new IOException("unknown OP_MSG section kind " + kind);
                }
            }
            foreach (var sequence in sequences)
                command[sequence.Key] = sequence.Value;

            BsonDocument response = _commands.Execute(command, _connectionId);
            if ((flags & 2) != 0) // moreToCome: the client expects no reply
                return null;

            byte[] payload = response.ToBson();
            var reply = new byte[16 + 4 + 1 + payload.Length];
            WriteHeader(reply, requestId, OpMsg);
            reply[20] = 0;
            payload.CopyTo(reply, 21);
            return reply;
        }

        /// <summary>
        /// OP_QUERY, used by the driver only for the first hello of a connection: int32 flags,
        /// cstring "db.$cmd", int32 skip, int32 return, query document. Answered by OP_REPLY.
        /// </summary>
        private byte[] HandleQuery(byte[] body, int requestId)
        {
            int pos = 4;
            int nul = Array.IndexOf(body, (byte)0, pos);
            string fullName = Encoding.UTF8.GetString(body, pos, nul - pos);
            pos = nul + 1 + 8;
            int size = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos));
            BsonDocument query = ReadDocument(body, pos, size);
            if (query.Contains("$query"))
                query = query["$query"].AsBsonDocument;
            string db = fullName.Split('.')[0];
            if (!query.Contains("$db"))
                query["$db"] = db;

            BsonDocument response = fullName.EndsWith(".$cmd")
                ? _commands.Execute(query, _connectionId)
                : Commands.Error(352, "UnsupportedOpQueryCommand", "Unsupported OP_QUERY command");

            byte[] payload = response.ToBson();
            var reply = new byte[16 + 20 + payload.Length];
            WriteHeader(reply, requestId, OpReply);
            BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(16), 0);   // responseFlags
            BinaryPrimitives.WriteInt64LittleEndian(reply.AsSpan(20), 0);   // cursorID
            BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(28), 0);   // startingFrom
            BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(32), 1);   // numberReturned
            payload.CopyTo(reply, 36);
            return reply;
        }

        private void WriteHeader(byte[] reply, int responseTo, int opCode)
        {
            BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(0), reply.Length);
            BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(4), _nextRequestId++);
            BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(8), responseTo);
            BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(12), opCode);
        }

        private static BsonDocument ReadDocument(byte[] buffer, int offset, int size)
        {
            using var stream = new MemoryStream(buffer, offset, size, false);
            return BsonSerializer.Deserialize<BsonDocument>(stream);
        }
    }
}
