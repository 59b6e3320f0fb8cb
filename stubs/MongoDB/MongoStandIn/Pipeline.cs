// Stand-in for the document database server that the MongoDB plug-in talks to (see Program.cs): the
// aggregation pipeline stages and expressions.
using MongoDB.Bson;

namespace MongoStandIn
{
    /// <summary>
    /// Runs an aggregation pipeline over an in-memory list one stage at a time, handing $match,
    /// $project and $sort to Documents, while $group buckets documents by an evaluated _id using
    /// Documents.Compare and knows only $sum. Unsupported stages, accumulators and expression
    /// operators raise a CommandException.
    /// </summary>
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
                        docs = docs.Select(d => Documents.Project(d, arg.AsBsonDocument)).ToList();
                        break;
                    case "$group":
                        docs = Group(docs, arg.AsBsonDocument);
                        break;
                    case "$sort":
                        docs = Documents.Sort(docs, arg.AsBsonDocument);
                        break;
                    case "$skip":
                        // A negative skip is not rejected here, unlike the server, which refuses a
                        // negative $skip; Skip with a negative count returns every document.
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
                    case "$out":
                        if (i != pipeline.Count - 1)
                            throw new CommandException(40601, "Location40601", "$out can only be the final stage in the pipeline");
                        // The document form reads only coll and ignores any db field, whereas the
                        // server writes to the database that db names.
                        outCollection = arg.IsBsonDocument ? arg["coll"].AsString : arg.AsString;
                        break;
                    default:
                        throw new CommandException(40324, "Location40324", "Unrecognized pipeline stage name: '" + name + "'");
                }
            }
            return docs.ToList();
        }

        private class GroupState
        {
            public BsonValue Key;
            public Dictionary<string, BsonValue> Values = new();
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
                    BsonValue value = Evaluate(field.Value.AsBsonDocument.GetElement(0).Value, doc);
                    group.Values.TryGetValue(field.Name, out BsonValue current);
                    switch (op)
                    {
                        case "$sum":
                            current = current ?? 0;
                            if (value.IsNumeric)
                                current = Add(current, value);
                            break;
                        default:
                            throw new CommandException(15952, "Location15952", "unknown group operator '" + op + "'");
                    }
                    group.Values[field.Name] = current;
                }
            }

            var result = new List<BsonDocument>();
            foreach (GroupState group in groups)
            {
                var doc = new BsonDocument("_id", group.Key);
                foreach (BsonElement field in accumulators)
                {
                    group.Values.TryGetValue(field.Name, out BsonValue value);
                    doc.Add(field.Name, value ?? BsonNull.Value);
                }
                result.Add(doc);
            }
            return result;
        }

        /// <summary>
        /// Expressions: "$path" reads a field (null when missing), "$$ROOT" the document,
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
                    throw new CommandException(168, "InvalidPipelineOperator", "Unrecognized expression '" + d.GetElement(0).Name + "'");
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
    }
}
