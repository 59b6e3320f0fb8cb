// Stand-in for the document database server that plug-in 006 talks to (see Program.cs): the
// aggregation pipeline stages and expressions.
using MongoDB.Bson;

namespace MongoStandIn
{
    public static class Pipeline
    {
        /// <summary>
        /// Runs the stages in order. A final $out stage names the collection that receives the
        /// result (outCollection); the caller writes it.
        /// </summary>
        public static List<BsonDocument> Run(List<BsonDocument> input, BsonArray pipeline, out string outCollection)
        {
            outCollection = null;
            IEnumerable<BsonDocument> docs = input;
            for (int i = 0; i < pipeline.Count; i++)
            {
                BsonDocument stage = pipeline[i].AsBsonDocument;
                if (stage.ElementCount != 1)
                    throw new CommandException(40323, "Location40323", "A pipeline stage specification object must contain exactly one field.");
                string name = stage.GetElement(0).Name;
                BsonValue arg = stage.GetElement(0).Value;
                switch (name)
                {
                    case "$match":
                        docs = docs.Where(d => Documents.Matches(d, arg.AsBsonDocument)).ToList();
                        break;
                    case "$project":
                        docs = docs.Select(d => Project(d, arg.AsBsonDocument)).ToList();
                        break;
                    case "$addFields":
                    case "$set":
                        docs = docs.Select(d =>
                        {
                            BsonDocument copy = d.DeepClone().AsBsonDocument;
                            foreach (BsonElement field in arg.AsBsonDocument)
                                Documents.SetPath(copy, field.Name, Evaluate(field.Value, d));
                            return copy;
                        }).ToList();
                        break;
                    case "$unset":
                        {
                            var fields = arg.IsBsonArray ? arg.AsBsonArray.Select(v => v.AsString).ToList() : new List<string> { arg.AsString };
                            docs = docs.Select(d =>
                            {
                                BsonDocument copy = d.DeepClone().AsBsonDocument;
                                foreach (string field in fields)
                                    Documents.RemovePath(copy, field);
                                return copy;
                            }).ToList();
                        }
                        break;
                    case "$group":
                        docs = Group(docs, arg.AsBsonDocument);
                        break;
                    case "$sort":
                        docs = Documents.Sort(docs, arg.AsBsonDocument);
                        break;
                    case "$skip":
                        docs = docs.Skip((int)arg.ToInt64()).ToList();
                        break;
                    case "$limit":
                        if (arg.ToInt64() <= 0)
                            throw new CommandException(15958, "Location15958", "the limit must be positive");
                        docs = docs.Take((int)arg.ToInt64()).ToList();
                        break;
                    case "$count":
                        {
                            int n = docs.Count();
                            docs = n == 0 ? new List<BsonDocument>() : new List<BsonDocument> { new BsonDocument(arg.AsString, n) };
                        }
                        break;
                    case "$unwind":
                        {
                            string path = (arg.IsBsonDocument ? arg["path"].AsString : arg.AsString).TrimStart('$');
                            var result = new List<BsonDocument>();
                            foreach (BsonDocument d in docs)
                            {
                                List<BsonValue> values = Documents.Resolve(d, path);
                                if (values.Count == 1 && values[0] is BsonArray array)
                                {
                                    foreach (BsonValue element in array)
                                    {
                                        BsonDocument copy = d.DeepClone().AsBsonDocument;
                                        Documents.SetPath(copy, path, element.DeepClone());
                                        result.Add(copy);
                                    }
                                }
                                else if (values.Count == 1 && !values[0].IsBsonNull)
                                {
                                    result.Add(d);
                                }
                            }
                            docs = result;
                        }
                        break;
                    case "$out":
                        if (i != pipeline.Count - 1)
                            throw new CommandException(40601, "Location40601", "$out can only be the final stage in the pipeline");
                        outCollection = arg.IsBsonDocument ? arg["coll"].AsString : arg.AsString;
                        break;
                    default:
                        throw new CommandException(40324, "Location40324", "Unrecognized pipeline stage name: '" + name + "'");
                }
            }
            return docs.ToList();
        }

        /// <summary>
        /// $project: 1/true keeps a field, 0/false drops it, any other value is an expression
        /// that computes the field.
        /// </summary>
        private static BsonDocument Project(BsonDocument doc, BsonDocument spec)
        {
            var plain = new BsonDocument();
            var computed = new List<BsonElement>();
            foreach (BsonElement field in spec)
            {
                if (field.Value.IsBoolean || field.Value.IsNumeric)
                    plain.Add(field);
                else
                    computed.Add(field);
            }
            var fields = new BsonDocument(plain.Elements.Where(e => e.Name != "_id"));
            if (computed.Count == 0 && !fields.Elements.Any(e => Documents.IsTrue(e.Value)))
                return Documents.Project(doc, plain);

            if (fields.Elements.Any(e => !Documents.IsTrue(e.Value)))
                throw new CommandException(31254, "Location31254", "Cannot do exclusion in an inclusion projection");
            bool keepId = !plain.Contains("_id") || Documents.IsTrue(plain["_id"]);
            BsonDocument result;
            if (fields.ElementCount > 0)
            {
                fields.InsertAt(0, new BsonElement("_id", keepId ? 1 : 0));
                result = Documents.Project(doc, fields);
            }
            else
            {
                result = new BsonDocument();
                if (keepId && doc.Contains("_id"))
                    result.Add("_id", doc["_id"]);
            }
            foreach (BsonElement field in computed)
                Documents.SetPath(result, field.Name, Evaluate(field.Value, doc));
            return result;
        }

        private class GroupState
        {
            public BsonValue Key;
            public Dictionary<string, BsonValue> Values = new();
            public Dictionary<string, int> Counts = new();
        }

        private static List<BsonDocument> Group(IEnumerable<BsonDocument> docs, BsonDocument spec)
        {
            if (!spec.Contains("_id"))
                throw new CommandException(15955, "Location15955", "a group specification must include an _id");
            var groups = new List<GroupState>();
            var accumulators = spec.Elements.Where(e => e.Name != "_id").ToList();
            foreach (BsonDocument doc in docs)
            {
                BsonValue key = Evaluate(spec["_id"], doc);
                GroupState group = groups.FirstOrDefault(g => Documents.Compare(g.Key, key) == 0);
                if (group == null)
                {
                    group = new GroupState { Key = key };
                    groups.Add(group);
                }
                foreach (BsonElement field in accumulators)
                {
                    if (!field.Value.IsBsonDocument || field.Value.AsBsonDocument.ElementCount != 1)
                        throw new CommandException(40234, "Location40234", "The field '" + field.Name + "' must be an accumulator object");
                    string op = field.Value.AsBsonDocument.GetElement(0).Name;
                    BsonValue value = op == "$count" ? 1 : Evaluate(field.Value.AsBsonDocument.GetElement(0).Value, doc);
                    group.Values.TryGetValue(field.Name, out BsonValue current);
                    group.Counts.TryGetValue(field.Name, out int count);
                    switch (op)
                    {
                        case "$sum":
                        case "$count":
                            current = current ?? 0;
                            if (value.IsNumeric)
                                current = Add(current, value);
                            break;
                        case "$avg":
                            if (value.IsNumeric)
                            {
                                current = Add(current ?? 0, value);
                                count++;
                            }
                            break;
                        case "$min":
                            if (!value.IsBsonNull && (current == null || Documents.Compare(value, current) < 0))
                                current = value;
                            break;
                        case "$max":
                            if (!value.IsBsonNull && (current == null || Documents.Compare(value, current) > 0))
                                current = value;
                            break;
                        case "$first":
                            if (count++ == 0)
                                current = value;
                            break;
                        case "$last":
                            current = value;
                            break;
                        case "$push":
                            current = current ?? new BsonArray();
                            current.AsBsonArray.Add(value);
                            break;
                        case "$addToSet":
                            current = current ?? new BsonArray();
                            if (!current.AsBsonArray.Any(v => Documents.Compare(v, value) == 0))
                                current.AsBsonArray.Add(value);
                            break;
                        default:
                            throw new CommandException(15952, "Location15952", "unknown group operator '" + op + "'");
                    }
                    group.Values[field.Name] = current;
                    group.Counts[field.Name] = count;
                }
            }

            var result = new List<BsonDocument>();
            foreach (GroupState group in groups)
            {
                var doc = new BsonDocument("_id", group.Key);
                foreach (BsonElement field in accumulators)
                {
                    string op = field.Value.AsBsonDocument.GetElement(0).Name;
                    group.Values.TryGetValue(field.Name, out BsonValue value);
                    if (op == "$avg")
                        value = value == null ? BsonNull.Value : (BsonValue)(value.ToDouble() / group.Counts[field.Name]);
                    doc.Add(field.Name, value ?? BsonNull.Value);
                }
                result.Add(doc);
            }
            return result;
        }

        /// <summary>
        /// Expressions: "$path" reads a field (null when missing), "$$ROOT" the document, a few
        /// operators ($literal, $add, $subtract, $multiply, $divide, $concat, $toString),
        /// documents and arrays of expressions, and constants.
        /// </summary>
        public static BsonValue Evaluate(BsonValue expression, BsonDocument doc)
        {
            if (expression.IsString && expression.AsString.StartsWith("$"))
            {
                string path = expression.AsString;
                if (path == "$$ROOT" || path == "$$CURRENT")
                    return doc;
                List<BsonValue> values = Documents.Resolve(doc, path.Substring(1));
                if (values.Count == 0)
                    return BsonNull.Value;
                return values.Count == 1 ? values[0] : new BsonArray(values);
            }
            if (expression is BsonDocument d)
            {
                if (d.ElementCount == 1 && d.GetElement(0).Name.StartsWith("$"))
                {
                    string op = d.GetElement(0).Name;
                    BsonValue arg = d.GetElement(0).Value;
                    if (op == "$literal")
                        return arg;
                    List<BsonValue> args = (arg.IsBsonArray ? arg.AsBsonArray.ToList() : new List<BsonValue> { arg }).Select(a => Evaluate(a, doc)).ToList();
                    if (args.Any(a => a.IsBsonNull) && op != "$concat")
                        return BsonNull.Value;
                    switch (op)
                    {
                        case "$add":
                            return args.Aggregate((BsonValue)0, Add);
                        case "$subtract":
                            return Add(args[0], Negate(args[1]));
                        case "$multiply":
                            return args.Aggregate((BsonValue)1, (a, b) => a.IsInt32 && b.IsInt32 ? (BsonValue)((long)a.AsInt32 * b.AsInt32) : (BsonValue)(a.ToDouble() * b.ToDouble()));
                        case "$divide":
                            return args[0].ToDouble() / args[1].ToDouble();
                        case "$concat":
                            return args.Any(a => a.IsBsonNull) ? BsonNull.Value : (BsonValue)string.Concat(args.Select(a => a.AsString));
                        case "$toString":
                            return args[0].IsString ? args[0] : (BsonValue)args[0].ToString();
                        default:
                            throw new CommandException(168, "InvalidPipelineOperator", "Unrecognized expression '" + op + "'");
                    }
                }
                var result = new BsonDocument();
                foreach (BsonElement element in d)
                    result.Add(element.Name, Evaluate(element.Value, doc));
                return result;
            }
            if (expression is BsonArray array)
                return new BsonArray(array.Select(e => Evaluate(e, doc)));
            return expression;
        }

        /// <summary>
        /// Adds two numbers keeping the narrowest type: Int32, Int64, Double, Decimal128.
        /// </summary>
        public static BsonValue Add(BsonValue a, BsonValue b)
        {
            if (a.IsDecimal128 || b.IsDecimal128)
                return new BsonDecimal128(a.ToDecimal() + b.ToDecimal());
            if (a.IsDouble || b.IsDouble)
                return a.ToDouble() + b.ToDouble();
            long sum = a.ToInt64() + b.ToInt64();
            if (a.IsInt32 && b.IsInt32 && sum >= int.MinValue && sum <= int.MaxValue)
                return (int)sum;
            return sum;
        }

        private static BsonValue Negate(BsonValue v)
        {
            if (v.IsDecimal128) return new BsonDecimal128(-v.ToDecimal());
            if (v.IsDouble) return -v.AsDouble;
            if (v.IsInt32) return -(long)v.AsInt32;
            return -v.ToInt64();
        }
    }
}
