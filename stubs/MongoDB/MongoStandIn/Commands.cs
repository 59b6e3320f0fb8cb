// Stand-in for the document database server that the MongoDB plug-in talks to (see Program.cs): the
// in-memory store and the database commands.
using MongoDB.Bson;

namespace MongoStandIn
{
    /// <summary>
    /// A command that fails; answered as { ok: 0, errmsg, code, codeName }.
    /// </summary>
    public class CommandException : Exception
    {
        public CommandException(int code, string codeName, string message) : base(message)
        {
            Code = code;
            CodeName = codeName;
        }

        public int Code { get; }
        public string CodeName { get; }
    }

    public class Commands
    {
        private const int MaxWireVersion = 17;
        private const int DefaultBatchSize = 101;

        private readonly object _lock = new object();
        // database name -> collection name -> documents in insertion order
        private readonly SortedDictionary<string, SortedDictionary<string, List<BsonDocument>>> _databases = new();
        private readonly Dictionary<long, Cursor> _cursors = new();
        private long _nextCursorId = 1000;

        private class Cursor
        {
            public string Namespace;
            public Queue<BsonDocument> Remaining;
        }

        public static BsonDocument Error(int code, string codeName, string message)
        {
            return new BsonDocument { { "ok", 0.0 }, { "errmsg", message }, { "code", code }, { "codeName", codeName } };
        }

        public BsonDocument Execute(BsonDocument command, int connectionId)
        {
            string name = command.GetElement(0).Name;
            string db = command.GetValue("$db", "admin").AsString;
            try
            {
                lock (_lock)
                {
                    BsonDocument response = Dispatch(name, db, command, connectionId);
                    if (!response.Contains("ok"))
                        response.Add("ok", 1.0);
                    return response;
                }
            }
            catch (CommandException ex)
            {
                return Error(ex.Code, ex.CodeName, ex.Message);
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is KeyNotFoundException || ex is ArgumentException || ex is FormatException)
            {
                // Here every cast, missing-key, argument or format error in a command becomes
                // TypeMismatch (14). MongoDB reports a missing required field with a different
                // code.
                return Error(14, "TypeMismatch", name + ": " + ex.Message);
            }
        }

        private BsonDocument Dispatch(string name, string db, BsonDocument cmd, int connectionId)
        {
            switch (name)
            {
                case "hello":
                case "isMaster":
                case "ismaster":
                    return Hello(name == "hello", connectionId);
                case "ping":
                case "endSessions":
                    return new BsonDocument();
                case "listCollections":
                    return ListCollections(db, cmd);
                case "create":
                    return Create(db, cmd);
                case "drop":
                    return Drop(db, cmd);
                case "insert":
                    return Insert(db, cmd);
                case "update":
                    return Update(db, cmd);
                case "delete":
                    return Delete(db, cmd);
                case "find":
                    return Find(db, cmd);
                case "aggregate":
                    return Aggregate(db, cmd);
                case "getMore":
                    return GetMore(db, cmd);
                case "killCursors":
                    return KillCursors(db, cmd);
                default:
                    // Commands not listed here, such as createIndexes, count, distinct or the
                    // authentication commands, fail with CommandNotFound in this stub, while
                    // MongoDB serves them.
                    throw new CommandException(59, "CommandNotFound", "no such command: '" + name + "'");
            }
        }

        private static BsonDocument Hello(bool hello, int connectionId)
        {
            // A standalone server: no replica set name, so the driver neither retries writes nor
            // sends transaction numbers. logicalSessionTimeoutMinutes makes it use sessions.
            return new BsonDocument
            {
                { "helloOk", true },
                { hello ? "isWritablePrimary" : "ismaster", true },
                { "maxBsonObjectSize", 16 * 1024 * 1024 },
                { "maxMessageSizeBytes", 48000000 },
                { "maxWriteBatchSize", 100000 },
                { "localTime", new BsonDateTime(DateTime.UtcNow) },
                { "logicalSessionTimeoutMinutes", 30 },
                { "connectionId", connectionId },
                { "minWireVersion", 0 },
                { "maxWireVersion", MaxWireVersion },
                { "readOnly", false },
            };
        }

        #region Store

        private static void CheckCollectionName(string db, string collection)
        {
            if (string.IsNullOrEmpty(collection) || collection.Contains('$') || collection.Contains('\0'))
                throw new CommandException(73, "InvalidNamespace", "Invalid namespace specified '" + db + "." + collection + "'");
        }

        private List<BsonDocument> GetCollection(string db, string collection)
        {
            if (_databases.TryGetValue(db, out var collections) && collections.TryGetValue(collection, out var documents))
                return documents;
            return null;
        }

        private List<BsonDocument> GetOrCreateCollection(string db, string collection)
        {
            CheckCollectionName(db, collection);
            if (!_databases.TryGetValue(db, out var collections))
            {
                collections = new SortedDictionary<string, List<BsonDocument>>(StringComparer.Ordinal);
                _databases[db] = collections;
            }
            if (!collections.TryGetValue(collection, out var documents))
            {
                documents = new List<BsonDocument>();
                collections[collection] = documents;
            }
            return documents;
        }

        private static string CollectionName(BsonDocument cmd)
        {
            BsonValue value = cmd.GetElement(0).Value;
            if (!value.IsString)
                throw new CommandException(73, "InvalidNamespace", "collection name has invalid type " + value.BsonType);
            return value.AsString;
        }

        #endregion

        #region Catalog

        private BsonDocument ListCollections(string db, BsonDocument cmd)
        {
            bool nameOnly = cmd.GetValue("nameOnly", false).ToBoolean();
            var infos = new List<BsonDocument>();
            if (_databases.TryGetValue(db, out var collections))
            {
                foreach (string name in collections.Keys)
                {
                    var info = new BsonDocument { { "name", name }, { "type", "collection" } };
                    if (!nameOnly)
                    {
                        info.Add("options", new BsonDocument());
                        // MongoDB also puts the collection's uuid into info; this stub gives only
                        // readOnly.
                        info.Add("info", new BsonDocument("readOnly", false));
                        info.Add("idIndex", new BsonDocument { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } });
                    }
                    if (cmd.Contains("filter") && !Documents.Matches(info, cmd["filter"].AsBsonDocument))
                        continue;
                    infos.Add(info);
                }
            }
            return CursorReply(db + ".$cmd.listCollections", infos, cmd.GetValue("cursor", new BsonDocument()).AsBsonDocument, false);
        }

        private BsonDocument Create(string db, BsonDocument cmd)
        {
            string collection = CollectionName(cmd);
            if (GetCollection(db, collection) != null)
                throw new CommandException(48, "NamespaceExists", "Collection " + db + "." + collection + " already exists.");
            GetOrCreateCollection(db, collection);
            return new BsonDocument();
        }

        private BsonDocument Drop(string db, BsonDocument cmd)
        {
            string collection = CollectionName(cmd);
            if (GetCollection(db, collection) == null)
                throw new CommandException(26, "NamespaceNotFound", "ns not found");
            _databases[db].Remove(collection);
            if (_databases[db].Count == 0)
                _databases.Remove(db);
            return new BsonDocument { { "nIndexesWas", 1 }, { "ns", db + "." + collection } };
        }

        #endregion

        #region Writes

        private BsonDocument Insert(string db, BsonDocument cmd)
        {
            string collection = CollectionName(cmd);
            List<BsonDocument> documents = GetOrCreateCollection(db, collection);
            bool ordered = cmd.GetValue("ordered", true).ToBoolean();
            var writeErrors = new BsonArray();
            int n = 0;
            BsonArray input = cmd.GetValue("documents", new BsonArray()).AsBsonArray;
            for (int i = 0; i < input.Count; i++)
            {
                try
                {
                    BsonDocument doc = input[i].AsBsonDocument.DeepClone().AsBsonDocument;
                    if (!doc.Contains("_id"))
                        doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                    CheckDuplicateId(db, collection, documents, doc["_id"]);
                    documents.Add(doc);
                    n++;
                }
                catch (CommandException ex)
                {
                    writeErrors.Add(WriteError(i, ex));
                    if (ordered)
                        break;
                }
            }
            return WriteReply(n, writeErrors);
        }

        private static void CheckDuplicateId(string db, string collection, List<BsonDocument> documents, BsonValue id)
        {
            if (documents.Any(d => Documents.Compare(d["_id"], id) == 0))
                throw new CommandException(11000, "DuplicateKey", "E11000 duplicate key error collection: " + db + "." + collection + " index: _id_ dup key: { _id: " + id.ToJson() + " }");
        }

        private BsonDocument Update(string db, BsonDocument cmd)
        {
            string collection = CollectionName(cmd);
            bool ordered = cmd.GetValue("ordered", true).ToBoolean();
            var writeErrors = new BsonArray();
            var upserted = new BsonArray();
            int n = 0;
            int nModified = 0;
            BsonArray statements = cmd.GetValue("updates", new BsonArray()).AsBsonArray;
            for (int i = 0; i < statements.Count; i++)
            {
                BsonDocument statement = statements[i].AsBsonDocument;
                try
                {
                    BsonDocument query = statement.GetValue("q", new BsonDocument()).AsBsonDocument;
                    // MongoDB also accepts an array for u, an aggregation pipeline of update
                    // stages; this stub takes only an update document and fails the statement
                    // otherwise.
                    if (!statement.GetValue("u", BsonNull.Value).IsBsonDocument)
                        throw new CommandException(9, "FailedToParse", "Update argument must be a document; pipeline updates are not supported");
                    BsonDocument update = statement["u"].AsBsonDocument;
                    bool multi = statement.GetValue("multi", false).ToBoolean();
                    bool upsert = statement.GetValue("upsert", false).ToBoolean();

                    List<BsonDocument> documents = GetCollection(db, collection);
                    List<BsonDocument> matches = documents == null ? new List<BsonDocument>() : documents.Where(d => Documents.Matches(d, query)).ToList();
                    if (!multi && matches.Count > 1)
                        matches = matches.Take(1).ToList();

                    if (matches.Count > 0)
                    {
                        foreach (BsonDocument doc in matches)
                        {
                            BsonDocument before = doc.DeepClone().AsBsonDocument;
                            BsonDocument changed = doc.DeepClone().AsBsonDocument;
                            Documents.ApplyUpdate(changed, update);
                            if (Documents.Compare(changed["_id"], before["_id"]) != 0)
                                throw new CommandException(66, "ImmutableField", "Performing an update on the path '_id' would modify the immutable field '_id'");
                            n++;
                            if (!changed.Equals(before))
                            {
                                doc.Clear();
                                doc.AddRange(changed);
                                nModified++;
                            }
                        }
                    }
                    else if (upsert)
                    {
                        List<BsonDocument> target = GetOrCreateCollection(db, collection);
                        BsonDocument doc = Documents.UpsertSeed(query);
                        Documents.ApplyUpdate(doc, update);
                        if (!doc.Contains("_id"))
                            doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                        CheckDuplicateId(db, collection, target, doc["_id"]);
                        target.Add(doc);
                        n++;
                        upserted.Add(new BsonDocument { { "index", i }, { "_id", doc["_id"] } });
                    }
                }
                catch (CommandException ex)
                {
                    writeErrors.Add(WriteError(i, ex));
                    if (ordered)
                        break;
                }
            }
            BsonDocument response = WriteReply(n, writeErrors);
            response.InsertAt(1, new BsonElement("nModified", nModified));
            if (upserted.Count > 0)
                response.InsertAt(2, new BsonElement("upserted", upserted));
            return response;
        }

        private BsonDocument Delete(string db, BsonDocument cmd)
        {
            string collection = CollectionName(cmd);
            bool ordered = cmd.GetValue("ordered", true).ToBoolean();
            var writeErrors = new BsonArray();
            int n = 0;
            BsonArray statements = cmd.GetValue("deletes", new BsonArray()).AsBsonArray;
            for (int i = 0; i < statements.Count; i++)
            {
                BsonDocument statement = statements[i].AsBsonDocument;
                try
                {
                    BsonDocument query = statement.GetValue("q", new BsonDocument()).AsBsonDocument;
                    // MongoDB rejects a delete limit other than 0 or 1; here any other value is
                    // taken like 0 and removes every match.
                    int limit = statement.GetValue("limit", 0).ToInt32();
                    List<BsonDocument> documents = GetCollection(db, collection);
                    if (documents == null)
                        continue;
                    List<BsonDocument> matches = documents.Where(d => Documents.Matches(d, query)).ToList();
                    if (limit == 1 && matches.Count > 1)
                        matches = matches.Take(1).ToList();
                    foreach (BsonDocument doc in matches)
                        documents.Remove(doc);
                    n += matches.Count;
                }
                catch (CommandException ex)
                {
                    writeErrors.Add(WriteError(i, ex));
                    if (ordered)
                        break;
                }
            }
            return WriteReply(n, writeErrors);
        }

        private static BsonDocument WriteError(int index, CommandException ex)
        {
            return new BsonDocument { { "index", index }, { "code", ex.Code }, { "errmsg", ex.Message } };
        }

        private static BsonDocument WriteReply(int n, BsonArray writeErrors)
        {
            var response = new BsonDocument("n", n);
            if (writeErrors.Count > 0)
                response.Add("writeErrors", writeErrors);
            return response;
        }

        #endregion

        #region Reads

        private BsonDocument Find(string db, BsonDocument cmd)
        {
            string collection = CollectionName(cmd);
            IEnumerable<BsonDocument> result = (GetCollection(db, collection) ?? new List<BsonDocument>()).ToList();

            BsonDocument filter = cmd.GetValue("filter", new BsonDocument()).AsBsonDocument;
            result = result.Where(d => Documents.Matches(d, filter)).ToList();
            if (cmd.Contains("sort"))
                result = Documents.Sort(result, cmd["sort"].AsBsonDocument);
            int skip = cmd.GetValue("skip", 0).ToInt32();
            if (skip < 0)
                throw new CommandException(51024, "Location51024", "BSON field 'skip' value must be >= 0, actual value '" + skip + "'");
            result = result.Skip(skip);
            long limit = cmd.GetValue("limit", 0).ToInt64();
            bool singleBatch = cmd.GetValue("singleBatch", false).ToBoolean();
            if (limit < 0)
            {
                limit = -limit;
                singleBatch = true;
            }
            if (limit > 0)
                result = result.Take((int)limit);
            if (cmd.Contains("projection"))
            {
                BsonDocument projection = cmd["projection"].AsBsonDocument;
                result = result.Select(d => Documents.Project(d, projection)).ToList();
            }

            var cursorOptions = new BsonDocument();
            if (cmd.Contains("batchSize"))
                cursorOptions["batchSize"] = cmd["batchSize"];
            return CursorReply(db + "." + collection, result.Select(d => d.DeepClone().AsBsonDocument).ToList(), cursorOptions, singleBatch);
        }

        private BsonDocument Aggregate(string db, BsonDocument cmd)
        {
            string collection = CollectionName(cmd);
            BsonArray pipeline = cmd.GetValue("pipeline", new BsonArray()).AsBsonArray;
            var input = (GetCollection(db, collection) ?? new List<BsonDocument>()).Select(d => d.DeepClone().AsBsonDocument).ToList();
            List<BsonDocument> result = Pipeline.Run(input, pipeline, out string outCollection);
            if (outCollection != null)
            {
                List<BsonDocument> target = GetOrCreateCollection(db, outCollection);
                var written = new List<BsonDocument>();
                foreach (BsonDocument doc in result)
                {
                    if (!doc.Contains("_id"))
                        doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                    CheckDuplicateId(db, outCollection, written, doc["_id"]);
                    written.Add(doc);
                }
                target.Clear();
                target.AddRange(written);
                result = new List<BsonDocument>();
            }
            return CursorReply(db + "." + collection, result, cmd.GetValue("cursor", new BsonDocument()).AsBsonDocument, false);
        }

        /// <summary>
        /// { cursor: { firstBatch, id, ns } }. Documents beyond the batch size stay in a cursor
        /// that getMore reads on and killCursors closes.
        /// </summary>
        private BsonDocument CursorReply(string ns, List<BsonDocument> documents, BsonDocument cursorOptions, bool singleBatch)
        {
            // MongoDB also ends a batch once it reaches 16 MiB of documents; this stub cuts
            // batches by document count only, so a large first or later batch can exceed that
            // size.
            int batchSize = cursorOptions.GetValue("batchSize", DefaultBatchSize).ToInt32();
            if (batchSize <= 0)
                batchSize = batchSize == 0 && cursorOptions.Contains("batchSize") ? 0 : DefaultBatchSize;
            var batch = new BsonArray(documents.Take(batchSize));
            long id = 0;
            if (!singleBatch && documents.Count > batchSize)
            {
                id = _nextCursorId++;
                _cursors[id] = new Cursor { Namespace = ns, Remaining = new Queue<BsonDocument>(documents.Skip(batchSize)) };
            }
            return new BsonDocument("cursor", new BsonDocument { { "firstBatch", batch }, { "id", id }, { "ns", ns } });
        }

        private BsonDocument GetMore(string db, BsonDocument cmd)
        {
            long id = cmd["getMore"].ToInt64();
            string ns = db + "." + cmd.GetValue("collection", "").AsString;
            if (!_cursors.TryGetValue(id, out Cursor cursor) || cursor.Namespace != ns)
                throw new CommandException(43, "CursorNotFound", "cursor id " + id + " not found");
            int batchSize = cmd.GetValue("batchSize", 0).ToInt32();
            if (batchSize <= 0)
                batchSize = int.MaxValue;
            var batch = new BsonArray();
            while (batch.Count < batchSize && cursor.Remaining.Count > 0)
                batch.Add(cursor.Remaining.Dequeue());
            if (cursor.Remaining.Count == 0)
            {
                _cursors.Remove(id);
                id = 0;
            }
            return new BsonDocument("cursor", new BsonDocument { { "nextBatch", batch }, { "id", id }, { "ns", ns } });
        }

        private BsonDocument KillCursors(string db, BsonDocument cmd)
        {
            var killed = new BsonArray();
            var notFound = new BsonArray();
            foreach (BsonValue id in cmd.GetValue("cursors", new BsonArray()).AsBsonArray)
            {
                if (_cursors.Remove(id.ToInt64()))
                    killed.Add(id);
                else
                    notFound.Add(id);
            }
            return new BsonDocument
            {
                { "cursorsKilled", killed },
                { "cursorsNotFound", notFound },
                { "cursorsAlive", new BsonArray() },
                { "cursorsUnknown", new BsonArray() },
            };
        }

        #endregion
    }
}
