// Stand-in for the document database server that the MongoDB plug-in talks to (see Program.cs): query
// filters, sort order, projections and update operators on BSON documents.
using MongoDB.Bson;

namespace MongoStandIn
{
    /// <summary>
    /// Matches, sorts, projects and updates in-memory BsonDocuments, reaching fields through
    /// Resolve, SetPath and RemovePath and ordering values with Compare, so filters, sort keys and
    /// range operators share one cross-type order. Each entry point covers only part of what the
    /// server accepts, and any operator outside that part raises a CommandException rather than
    /// being skipped.
    /// </summary>
    public static class Documents
    {
        #region Paths

        /// <summary>
        /// The values a dotted path reaches. Arrays on the way are walked into: a numeric part
        /// selects an element, any other part is looked up in every document element. A missing
        /// field gives no value.
        /// </summary>
        public static List<BsonValue> Resolve(BsonValue root, string path)
        {
            var result = new List<BsonValue>();
            Resolve(root, path.Split('.'), 0, result);
            return result;
        }

        private static void Resolve(BsonValue current, string[] parts, int index, List<BsonValue> result)
        {
            if (index == parts.Length)
            {
                result.Add(current);
                return;
            }
            if (current is BsonDocument doc)
            {
                if (doc.TryGetValue(parts[index], out BsonValue value))
                    Resolve(value, parts, index + 1, result);
            }
            else if (current is BsonArray array)
            {
                if (int.TryParse(parts[index], out int i) && i >= 0 && i < array.Count)
                    Resolve(array[i], parts, index + 1, result);
                foreach (BsonValue element in array)
                {
                    if (element is BsonDocument)
                        Resolve(element, parts, index, result);
                }
            }
        }

        /// <summary>
        /// Sets a dotted path, creating the documents on the way; a numeric part indexes an
        /// array (padded with nulls).
        /// </summary>
        public static void SetPath(BsonDocument doc, string path, BsonValue value)
        {
            string[] parts = path.Split('.');
            BsonValue current = doc;
            for (int i = 0; i < parts.Length; i++)
            {
                bool last = i == parts.Length - 1;
                if (current is BsonDocument d)
                {
                    if (last)
                    {
                        d[parts[i]] = value;
                        return;
                    }
                    if (!d.TryGetValue(parts[i], out BsonValue next) || !(next is BsonDocument || next is BsonArray))
                    {
                        if (d.Contains(parts[i]) && !d[parts[i]].IsBsonNull)
                            throw new CommandException(28, "PathNotViable", "Cannot create field '" + parts[i + 1] + "' in element {" + parts[i] + ": " + d[parts[i]].ToJson() + "}");
                        next = new BsonDocument();
                        d[parts[i]] = next;
                    }
                    current = next;
                }
                else if (current is BsonArray a)
                {
                    if (!int.TryParse(parts[i], out int index) || index < 0)
                        throw new CommandException(28, "PathNotViable", "Cannot create field '" + parts[i] + "' in an array");
                    while (a.Count <= index)
                        a.Add(BsonNull.Value);
                    if (last)
                    {
                        a[index] = value;
                        return;
                    }
                    if (!(a[index] is BsonDocument || a[index] is BsonArray))
                        a[index] = new BsonDocument();
                    current = a[index];
                }
            }
        }

        public static void RemovePath(BsonDocument doc, string path)
        {
            string[] parts = path.Split('.');
            BsonValue current = doc;
            for (int i = 0; i < parts.Length; i++)
            {
                bool last = i == parts.Length - 1;
                if (current is BsonDocument d)
                {
                    if (last)
                    {
                        d.Remove(parts[i]);
                        return;
                    }
                    if (!d.TryGetValue(parts[i], out current))
                        return;
                }
                else if (current is BsonArray a && int.TryParse(parts[i], out int index) && index >= 0 && index < a.Count)
                {
                    if (last)
                    {
                        a[index] = BsonNull.Value;
                        return;
                    }
                    current = a[index];
                }
                else
                {
                    return;
                }
            }
        }

        #endregion

        #region Comparison

        /// <summary>
        /// The server's order of types: null, numbers, strings, documents, arrays, binary data,
        /// object ids, booleans, dates, timestamps, regular expressions.
        /// </summary>
        private static int TypeOrder(BsonValue v)
        {
            switch (v.BsonType)
            {
                case BsonType.MinKey: return 1;
                case BsonType.Null:
                case BsonType.Undefined: return 2;
                case BsonType.Double:
                case BsonType.Int32:
                case BsonType.Int64:
                case BsonType.Decimal128: return 3;
                case BsonType.String:
                case BsonType.Symbol: return 4;
                case BsonType.Document: return 5;
                case BsonType.Array: return 6;
                case BsonType.Binary: return 7;
                case BsonType.ObjectId: return 8;
                case BsonType.Boolean: return 9;
                case BsonType.DateTime: return 10;
                case BsonType.Timestamp: return 11;
                case BsonType.RegularExpression: return 12;
                case BsonType.MaxKey: return 14;
                default: return 13;
            }
        }

        public static bool SameTypeOrder(BsonValue a, BsonValue b)
        {
            return TypeOrder(a) == TypeOrder(b);
        }

        public static int Compare(BsonValue a, BsonValue b)
        {
            int ta = TypeOrder(a), tb = TypeOrder(b);
            if (ta != tb)
                return ta.CompareTo(tb);
            switch (ta)
            {
                case 2:
                    return 0;
                case 3:
                    if (a.IsDecimal128 || b.IsDecimal128)
                        return a.ToDecimal().CompareTo(b.ToDecimal());
                    if ((a.IsInt32 || a.IsInt64) && (b.IsInt32 || b.IsInt64))
                        return a.ToInt64().CompareTo(b.ToInt64());
                    return a.ToDouble().CompareTo(b.ToDouble());
                case 4:
                    return string.CompareOrdinal(a.ToString(), b.ToString());
                case 5:
                    {
                        BsonDocument da = a.AsBsonDocument, db = b.AsBsonDocument;
                        for (int i = 0; i < Math.Min(da.ElementCount, db.ElementCount); i++)
                        {
                            int c = Compare(da.GetElement(i).Value, db.GetElement(i).Value);
                            if (c == 0)
                                c = string.CompareOrdinal(da.GetElement(i).Name, db.GetElement(i).Name);
                            if (c != 0)
                                return c;
                        }
                        return da.ElementCount.CompareTo(db.ElementCount);
                    }
                case 6:
                    {
                        BsonArray aa = a.AsBsonArray, ab = b.AsBsonArray;
                        for (int i = 0; i < Math.Min(aa.Count, ab.Count); i++)
                        {
                            int c = Compare(aa[i], ab[i]);
                            if (c != 0)
                                return c;
                        }
                        return aa.Count.CompareTo(ab.Count);
                    }
                case 9:
                    return a.AsBoolean.CompareTo(b.AsBoolean);
                case 10:
                    return a.AsBsonDateTime.MillisecondsSinceEpoch.CompareTo(b.AsBsonDateTime.MillisecondsSinceEpoch);
                default:
                    return a.CompareTo(b);
            }
        }

        #endregion

        #region Filter

        /// <summary>
        /// Only $and and $or are read as top-level operators; the server also accepts others such
        /// as $nor and $expr, which this stub rejects as unknown.
        /// </summary>
        public static bool Matches(BsonDocument doc, BsonDocument filter)
        {
            foreach (BsonElement element in filter)
            {
                switch (element.Name)
                {
                    case "$and":
                        if (!Clauses(element).All(c => Matches(doc, c)))
                            return false;
                        break;
                    case "$or":
                        if (!Clauses(element).Any(c => Matches(doc, c)))
                            return false;
                        break;
                    default:
                        if (element.Name.StartsWith("$"))
                            throw new CommandException(2, "BadValue", "unknown top level operator: " + element.Name);
                        if (!MatchesField(Resolve(doc, element.Name), element.Value))
                            return false;
                        break;
                }
            }
            return true;
        }

        private static IEnumerable<BsonDocument> Clauses(BsonElement element)
        {
            if (!element.Value.IsBsonArray || element.Value.AsBsonArray.Count == 0)
                throw new CommandException(2, "BadValue", element.Name + " must be a nonempty array");
            return element.Value.AsBsonArray.Select(c => c.AsBsonDocument);
        }

        private static bool IsOperatorDocument(BsonValue condition)
        {
            return condition is BsonDocument d && d.ElementCount > 0 && d.GetElement(0).Name.StartsWith("$");
        }

        private static bool MatchesField(List<BsonValue> values, BsonValue condition)
        {
            if (IsOperatorDocument(condition))
            {
                BsonDocument operators = condition.AsBsonDocument;
                foreach (BsonElement op in operators)
                {
                    if (!MatchesOperator(values, op.Name, op.Value))
                        return false;
                }
                return true;
            }
            return Equal(values, condition);
        }

        /// <summary>
        /// A field that holds an array is compared by the whole array and by each element.
        /// </summary>
        private static IEnumerable<BsonValue> Candidates(List<BsonValue> values)
        {
            foreach (BsonValue value in values)
            {
                yield return value;
                if (value is BsonArray array)
                {
                    foreach (BsonValue element in array)
                        yield return element;
                }
            }
        }

        private static bool Equal(List<BsonValue> values, BsonValue condition)
        {
            if (condition.IsBsonNull)
                return values.Count == 0 || Candidates(values).Any(v => v.IsBsonNull);
            return Candidates(values).Any(v => Compare(v, condition) == 0);
        }

        /// <summary>
        /// Only $eq, $ne, the four range operators and $in are understood here; operators the
        /// server supports, such as $nin, $exists or $regex, throw BadValue instead of filtering.
        /// </summary>
        private static bool MatchesOperator(List<BsonValue> values, string op, BsonValue arg)
        {
            switch (op)
            {
                case "$eq":
                    return Equal(values, arg);
                case "$ne":
                    return !Equal(values, arg);
                case "$gt":
                    return Candidates(values).Any(v => SameTypeOrder(v, arg) && Compare(v, arg) > 0);
                case "$gte":
                    return Candidates(values).Any(v => SameTypeOrder(v, arg) && Compare(v, arg) >= 0);
                case "$lt":
                    return Candidates(values).Any(v => SameTypeOrder(v, arg) && Compare(v, arg) < 0);
                case "$lte":
                    return Candidates(values).Any(v => SameTypeOrder(v, arg) && Compare(v, arg) <= 0);
                case "$in":
                    if (!arg.IsBsonArray)
                        throw new CommandException(2, "BadValue", "$in needs an array");
                    return arg.AsBsonArray.Any(e => MatchesField(values, e));
                default:
                    throw new CommandException(2, "BadValue", "unknown operator: " + op);
            }
        }

        #endregion

        #region Sort and projection

        /// <summary>
        /// Stable sort by { field: 1 | -1, ... }; a missing field sorts as null. An array field
        /// sorts by its smallest element ascending and by its largest descending.
        /// </summary>
        public static List<BsonDocument> Sort(IEnumerable<BsonDocument> documents, BsonDocument sort)
        {
            // Any negative direction sorts descending and every other value ascending, whereas the
            // server accepts only 1, -1 or a $meta document and rejects other values.
            var keys = sort.Elements.Select(e => (e.Name, Direction: e.Value.ToDouble() < 0 ? -1 : 1)).ToList();
            if (keys.Count == 0)
                return documents.ToList();
            return documents.OrderBy(d => d, Comparer<BsonDocument>.Create((x, y) =>
            {
                foreach (var key in keys)
                {
                    int c = Compare(SortKey(x, key.Name, key.Direction), SortKey(y, key.Name, key.Direction));
                    if (c != 0)
                        return c * key.Direction;
                }
                return 0;
            })).ToList();
        }

        private static BsonValue SortKey(BsonDocument doc, string path, int direction)
        {
            List<BsonValue> values = Candidates(Resolve(doc, path)).Where(v => !v.IsBsonArray || v.AsBsonArray.Count == 0).ToList();
            if (values.Count == 0)
                return BsonNull.Value;
            values.Sort(Compare);
            return direction > 0 ? values.First() : values.Last();
        }

        public static bool IsTrue(BsonValue value)
        {
            return value.IsBoolean ? value.AsBoolean : value.IsNumeric ? value.ToDouble() != 0 : true;
        }

        /// <summary>
        /// A find projection: { a: 1, "b.c": 1 } keeps the named fields (and _id unless
        /// { _id: 0 }); { a: 0 } drops the named fields. Fields keep their document order.
        /// </summary>
        public static BsonDocument Project(BsonDocument doc, BsonDocument projection)
        {
            // Projection operators the server supports, such as $slice, $elemMatch or positional
            // paths, are not handled: each value is read only as true or false through IsTrue.
            if (projection.ElementCount == 0)
                return doc;
            bool keepId = !projection.Contains("_id") || IsTrue(projection["_id"]);
            var fields = projection.Elements.Where(e => e.Name != "_id").ToList();
            bool inclusion = fields.Any(e => IsTrue(e.Value));
            if (inclusion && fields.Any(e => !IsTrue(e.Value)))
                throw new CommandException(31254, "Location31254", "Cannot do exclusion on field " + fields.First(e => !IsTrue(e.Value)).Name + " in inclusion projection");

            if (inclusion)
            {
                var result = new BsonDocument();
                if (keepId && doc.Contains("_id"))
                    result.Add("_id", doc["_id"]);
                Include(doc, result, fields.Select(e => e.Name.Split('.')).ToList());
                return result;
            }

            BsonDocument copy = doc.DeepClone().AsBsonDocument;
            foreach (BsonElement field in fields)
                RemovePath(copy, field.Name);
            if (!keepId)
                copy.Remove("_id");
            return copy;
        }

        private static void Include(BsonDocument source, BsonDocument target, List<string[]> paths)
        {
            foreach (BsonElement element in source)
            {
                if (element.Name == "_id" && target.Contains("_id"))
                    continue;
                var matching = paths.Where(p => p[0] == element.Name).ToList();
                if (matching.Count == 0)
                    continue;
                if (matching.Any(p => p.Length == 1))
                {
                    target[element.Name] = element.Value;
                }
                else if (element.Value is BsonDocument sub)
                {
                    var subTarget = new BsonDocument();
                    Include(sub, subTarget, matching.Select(p => p.Skip(1).ToArray()).ToList());
                    target[element.Name] = subTarget;
                }
                else if (element.Value is BsonArray array)
                {
                    var subArray = new BsonArray();
                    foreach (BsonValue item in array)
                    {
                        if (item is BsonDocument itemDoc)
                        {
                            var subTarget = new BsonDocument();
                            Include(itemDoc, subTarget, matching.Select(p => p.Skip(1).ToArray()).ToList());
                            subArray.Add(subTarget);
                        }
                    }
                    target[element.Name] = subArray;
                }
            }
        }

        #endregion

        #region Update

        /// <summary>
        /// Applies an update document: $set or, without operators, a replacement that keeps the
        /// _id.
        /// </summary>
        public static void ApplyUpdate(BsonDocument doc, BsonDocument update)
        {
            if (update.ElementCount == 0 || !update.GetElement(0).Name.StartsWith("$"))
            {
                BsonValue id = doc.GetValue("_id", BsonNull.Value);
                doc.Clear();
                if (!id.IsBsonNull)
                    doc.Add("_id", id);
                foreach (BsonElement element in update)
                    doc[element.Name] = element.Value.DeepClone();
                return;
            }

            // Only $set is applied; other modifiers the server supports, such as $inc, $unset or
            // $push, are rejected here as unknown.
            foreach (BsonElement op in update)
            {
                if (!op.Value.IsBsonDocument)
                    throw new CommandException(9, "FailedToParse", "Modifiers operate on fields but we found type " + op.Value.BsonType + " instead");
                foreach (BsonElement field in op.Value.AsBsonDocument)
                {
                    switch (op.Name)
                    {
                        case "$set":
                            SetPath(doc, field.Name, field.Value.DeepClone());
                            break;
                        default:
                            throw new CommandException(9, "FailedToParse", "Unknown modifier: " + op.Name + ". Expected a valid update modifier or pipeline-style update specified as an array");
                    }
                }
            }
        }

        /// <summary>
        /// The document an upsert starts from: the equality fields of its query.
        /// </summary>
        public static BsonDocument UpsertSeed(BsonDocument query)
        {
            var doc = new BsonDocument();
            foreach (BsonElement element in query)
            {
                if (element.Name == "$and")
                {
                    foreach (BsonValue clause in element.Value.AsBsonArray)
                        doc.Merge(UpsertSeed(clause.AsBsonDocument), true);
                }
                else if (!element.Name.StartsWith("$"))
                {
                    if (!IsOperatorDocument(element.Value))
                        SetPath(doc, element.Name, element.Value.DeepClone());
                    else if (element.Value.AsBsonDocument.Contains("$eq"))
                        SetPath(doc, element.Name, element.Value["$eq"].DeepClone());
                }
            }
            return doc;
        }

        #endregion
    }
}
