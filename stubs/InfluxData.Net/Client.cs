// Stand-in for the InfluxDB 1.x client library "InfluxData.Net" (the client and its
// sub-modules), which no registry here serves. Only the members the InfluxDB plug-in calls are
// here. It talks to the server's HTTP API:
//   GET  /ping                                  -> Diagnostics.PingAsync
//   POST /query  q, db, epoch (form body)       -> QueryAsync, SHOW ..., CREATE DATABASE, DROP SERIES
//   POST /write?db=&rp=&precision=  line protocol -> WriteAsync, PostWriteAsync, batch writer
// A response with an error status, or a statement result carrying "error", raises
// InfluxDataApiException; transport failures come through as they are (HttpRequestException).
using System.Net;
using System.Text;
using System.Text.Json;
using InfluxData.Net.Common.Enums;
using InfluxData.Net.Common.Infrastructure;
using InfluxData.Net.InfluxDb.ClientSubModules;
using InfluxData.Net.InfluxDb.Models;
using InfluxData.Net.InfluxDb.Models.Responses;

namespace InfluxData.Net.InfluxDb
{
    public interface IInfluxDbClient
    {
        BasicClientModule Client { get; }
        InfluxDbRequestClient RequestClient { get; }
        DiagnosticsClientModule Diagnostics { get; }
        SerieClientModule Serie { get; }
        DatabaseClientModule Database { get; }
    }

    public class InfluxDbClient : IInfluxDbClient
    {
        /// <param name="endpointUri">Server base address, e.g. http://127.0.0.1:8086/</param>
        /// <param name="username">User name; null or empty sends no credentials.</param>
        /// <param name="version">Only the 1.x API exists here.</param>
        /// <param name="queryLocation">Only FormData exists: the query goes in the POST body.</param>
        /// <param name="httpClient">Client to use; null creates one.</param>
        /// <param name="throwOnWarning">Warning messages in query results are not read; the plug-in passes false.</param>
        public InfluxDbClient(string endpointUri, string username, string password, InfluxDbVersion version, QueryLocation queryLocation = QueryLocation.FormData, HttpClient httpClient = null, bool throwOnWarning = false)
        {
            RequestClient = new InfluxDbRequestClient(endpointUri, username, password, httpClient ?? new HttpClient());
            Client = new BasicClientModule(RequestClient);
            Diagnostics = new DiagnosticsClientModule(RequestClient);
            Serie = new SerieClientModule(RequestClient);
            Database = new DatabaseClientModule(RequestClient);
        }

        public BasicClientModule Client { get; }
        public InfluxDbRequestClient RequestClient { get; }
        public DiagnosticsClientModule Diagnostics { get; }
        public SerieClientModule Serie { get; }
        public DatabaseClientModule Database { get; }
    }
}

namespace InfluxData.Net.InfluxDb.ClientSubModules
{
    public class InfluxDbRequestClient
    {
        private readonly Uri _endpoint;
        private readonly string _username;
        private readonly string _password;
        private readonly HttpClient _httpClient;

        internal InfluxDbRequestClient(string endpointUri, string username, string password, HttpClient httpClient)
        {
            _endpoint = new Uri(endpointUri.EndsWith("/") ? endpointUri : endpointUri + "/");
            _username = username;
            _password = password;
            _httpClient = httpClient;
        }

        /// <summary>Writes line protocol text (one point per line) with the server's default precision (ns).</summary>
        public Task<IInfluxDataApiResponse> PostWriteAsync(string lineProtocol, string dbName)
        {
            return WriteAsync(lineProtocol, dbName, null, null);
        }

        internal async Task<IInfluxDataApiResponse> PingAsync()
        {
            using var response = await _httpClient.GetAsync(new Uri(_endpoint, "ping")).ConfigureAwait(false);
            return await ToApiResponse(response).ConfigureAwait(false);
        }

        internal async Task<IInfluxDataApiResponse> WriteAsync(string lineProtocol, string dbName, string retentionPolicy, string precision)
        {
            var parameters = new Dictionary<string, string> { { "db", dbName } };
            if (!String.IsNullOrEmpty(retentionPolicy))
                parameters.Add("rp", retentionPolicy);
            if (!String.IsNullOrEmpty(precision))
                parameters.Add("precision", precision);
            AddCredentials(parameters);
            var uri = new Uri(_endpoint, "write?" + Encode(parameters));
            using var content = new StringContent(lineProtocol, Encoding.UTF8, "text/plain");
            using var response = await _httpClient.PostAsync(uri, content).ConfigureAwait(false);
            return await ToApiResponse(response).ConfigureAwait(false);
        }

        /// <summary>Runs InfluxQL (one or more statements) and returns the series of all statements.</summary>
        internal async Task<IEnumerable<Serie>> QueryAsync(string query, string dbName, string epochFormat)
        {
            var parameters = new Dictionary<string, string> { { "q", query } };
            if (!String.IsNullOrEmpty(dbName))
                parameters.Add("db", dbName);
            if (!String.IsNullOrEmpty(epochFormat))
                parameters.Add("epoch", epochFormat);
            AddCredentials(parameters);

            using var content = new FormUrlEncodedContent(parameters);
            using var response = await _httpClient.PostAsync(new Uri(_endpoint, "query"), content).ConfigureAwait(false);
            var apiResponse = await ToApiResponse(response).ConfigureAwait(false);
            return ParseSeries(apiResponse.Body);
        }

        /// <summary>{"results":[{"statement_id":0,"series":[{"name":..,"columns":[..],"values":[[..]]}],"error":..}]}</summary>
        private List<Serie> ParseSeries(string body)
        {
            var series = new List<Serie>();
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var topError))
                throw new InfluxDataApiException(HttpStatusCode.BadRequest, topError.GetString());
            if (!doc.RootElement.TryGetProperty("results", out var results))
                return series;

            foreach (var result in results.EnumerateArray())
            {
                if (result.TryGetProperty("error", out var error))
                    throw new InfluxDataApiException(HttpStatusCode.BadRequest, error.GetString());
                if (!result.TryGetProperty("series", out var resultSeries))
                    continue;

                foreach (var s in resultSeries.EnumerateArray())
                {
                    var serie = new Serie
                    {
                        Name = s.TryGetProperty("name", out var name) ? name.GetString() : null,
                        Columns = new List<string>(),
                        Values = new List<IList<object>>()
                    };
                    if (s.TryGetProperty("columns", out var columns))
                        foreach (var column in columns.EnumerateArray())
                            serie.Columns.Add(column.GetString());
                    if (s.TryGetProperty("values", out var values))
                    {
                        foreach (var row in values.EnumerateArray())
                        {
                            var cells = new List<object>();
                            foreach (var cell in row.EnumerateArray())
                                cells.Add(ToValue(cell));
                            serie.Values.Add(cells);
                        }
                    }
                    series.Add(serie);
                }
            }
            return series;
        }

        /// <summary>JSON integers become long, other numbers double; strings, booleans and null as they are.</summary>
        private static object ToValue(JsonElement cell)
        {
            switch (cell.ValueKind)
            {
                case JsonValueKind.Number:
                    if (cell.TryGetInt64(out long l))
                        return l;
                    return cell.GetDouble();
                case JsonValueKind.String:
                    return cell.GetString();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Null:
                    return null;
                default:
                    return cell.GetRawText();
            }
        }

        private void AddCredentials(Dictionary<string, string> parameters)
        {
            if (!String.IsNullOrEmpty(_username))
            {
                parameters.Add("u", _username);
                parameters.Add("p", _password ?? String.Empty);
            }
        }

        private static string Encode(Dictionary<string, string> parameters)
        {
            return String.Join("&", parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? String.Empty)));
        }

        private static async Task<IInfluxDataApiResponse> ToApiResponse(HttpResponseMessage response)
        {
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var apiResponse = new InfluxDataApiResponse(response.StatusCode, body);
            if (!apiResponse.Success)
                throw new InfluxDataApiException(response.StatusCode, body);
            return apiResponse;
        }

        internal static string QuoteIdentifier(string identifier)
        {
            return "\"" + identifier.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }

    public class BasicClientModule
    {
        private readonly InfluxDbRequestClient _requestClient;

        internal BasicClientModule(InfluxDbRequestClient requestClient)
        {
            _requestClient = requestClient;
        }

        /// <summary>The parameters object is not bound into the query (the query is sent as given).</summary>
        public Task<IEnumerable<Serie>> QueryAsync(string query, object parameters, string dbName = null, string epochFormat = null)
        {
            return _requestClient.QueryAsync(query, dbName, epochFormat);
        }

        public Task<IEnumerable<Serie>> QueryAsync(string query, string dbName = null, string epochFormat = null)
        {
            return _requestClient.QueryAsync(query, dbName, epochFormat);
        }

        public Task<IInfluxDataApiResponse> WriteAsync(IEnumerable<Point> points, string dbName = null, string retentionPolicy = null, string precision = "ns")
        {
            return _requestClient.WriteAsync(String.Join("\n", points.Select(p => p.ToLineProtocol(precision))), dbName, retentionPolicy, precision);
        }

        public Task<IInfluxDataApiResponse> WriteAsync(Point point, string dbName = null, string retentionPolicy = null, string precision = "ns")
        {
            return WriteAsync(new[] { point }, dbName, retentionPolicy, precision);
        }
    }

    public class DiagnosticsClientModule
    {
        private readonly InfluxDbRequestClient _requestClient;

        internal DiagnosticsClientModule(InfluxDbRequestClient requestClient)
        {
            _requestClient = requestClient;
        }

        public async Task<Pong> PingAsync()
        {
            var response = await _requestClient.PingAsync().ConfigureAwait(false);
            return new Pong { Success = response.Success };
        }
    }

    public class DatabaseClientModule
    {
        private readonly InfluxDbRequestClient _requestClient;

        internal DatabaseClientModule(InfluxDbRequestClient requestClient)
        {
            _requestClient = requestClient;
        }

        public async Task<IInfluxDataApiResponse> CreateDatabaseAsync(string dbName)
        {
            await _requestClient.QueryAsync("CREATE DATABASE " + InfluxDbRequestClient.QuoteIdentifier(dbName), null, null).ConfigureAwait(false);
            // This stub returns a fixed 200 response with an empty body rather than the server's
            // response to the CREATE DATABASE query; a failing statement still throws from
            // QueryAsync first.
            return new InfluxDataApiResponse(HttpStatusCode.OK, String.Empty);
        }
    }

    public class SerieClientModule
    {
        private readonly InfluxDbRequestClient _requestClient;

        internal SerieClientModule(InfluxDbRequestClient requestClient)
        {
            _requestClient = requestClient;
        }

        /// <param name="withClause">Appended to SHOW MEASUREMENTS when given, e.g. WITH MEASUREMENT =~ /cpu.*/</param>
        public async Task<IEnumerable<Measurement>> GetMeasurementsAsync(string dbName, string withClause = null)
        {
            string query = String.IsNullOrEmpty(withClause) ? "SHOW MEASUREMENTS" : "SHOW MEASUREMENTS " + withClause;
            var series = await _requestClient.QueryAsync(query, dbName, null).ConfigureAwait(false);
            return Column(series, "name").Select(n => new Measurement { Name = (string)n }).ToList();
        }

        public async Task<IEnumerable<FieldKey>> GetFieldKeysAsync(string dbName, string measurementName)
        {
            var series = await _requestClient.QueryAsync("SHOW FIELD KEYS FROM " + InfluxDbRequestClient.QuoteIdentifier(measurementName), dbName, null).ConfigureAwait(false);
            var fieldKeys = new List<FieldKey>();
            foreach (var serie in series)
            {
                int nameIndex = serie.Columns.IndexOf("fieldKey");
                int typeIndex = serie.Columns.IndexOf("fieldType");
                foreach (var row in serie.Values)
                    fieldKeys.Add(new FieldKey { Name = (string)row[nameIndex], Type = (string)row[typeIndex] });
            }
            return fieldKeys;
        }

        public async Task<IEnumerable<string>> GetTagKeysAsync(string dbName, string measurementName)
        {
            var series = await _requestClient.QueryAsync("SHOW TAG KEYS FROM " + InfluxDbRequestClient.QuoteIdentifier(measurementName), dbName, null).ConfigureAwait(false);
            return Column(series, "tagKey").Select(t => (string)t).ToList();
        }

        /// <summary>DROP SERIES FROM "m" [WHERE c1 AND c2 ...]; the server takes tag conditions only.</summary>
        public async Task<IInfluxDataApiResponse> DropSeriesAsync(string dbName, string measurementName, List<string> whereClauses = null)
        {
            string query = "DROP SERIES FROM " + InfluxDbRequestClient.QuoteIdentifier(measurementName);
            if (whereClauses != null && whereClauses.Count > 0)
                query += " WHERE " + String.Join(" AND ", whereClauses);
            await _requestClient.QueryAsync(query, dbName, null).ConfigureAwait(false);
            // As with CreateDatabaseAsync, this stub gives back a fixed 200 response with an empty
            // body instead of the server's reply; an error status or a statement error has already
            // thrown in QueryAsync.
            return new InfluxDataApiResponse(HttpStatusCode.OK, String.Empty);
        }

        public IBatchWriter CreateBatchWriter(string dbName, string retentionPolicy = null, string precision = "ns")
        {
            return new BatchWriter(_requestClient, dbName, retentionPolicy, precision);
        }

        private static IEnumerable<object> Column(IEnumerable<Serie> series, string column)
        {
            foreach (var serie in series)
            {
                int index = serie.Columns.IndexOf(column);
                foreach (var row in serie.Values)
                    yield return row[index];
            }
        }
    }

    public interface IBatchWriter
    {
        event EventHandler<Exception> OnError;
        void SetMaxBatchSize(long maxBatchSize);
        void Start(int interval);
        void Stop();
        void AddPoint(Point point);
    }

    /// <summary>Queues points and writes them in one request every interval, or as soon as the maximum batch size is reached.</summary>
    internal class BatchWriter : IBatchWriter
    {
        private readonly InfluxDbRequestClient _requestClient;
        private readonly string _dbName;
        private readonly string _retentionPolicy;
        private readonly string _precision;
        private readonly List<Point> _points = new List<Point>();
        private long _maxBatchSize;
        private Timer _timer;

        internal BatchWriter(InfluxDbRequestClient requestClient, string dbName, string retentionPolicy, string precision)
        {
            _requestClient = requestClient;
            _dbName = dbName;
            _retentionPolicy = retentionPolicy;
            _precision = precision;
        }

        public event EventHandler<Exception> OnError;

        public void SetMaxBatchSize(long maxBatchSize)
        {
            _maxBatchSize = maxBatchSize;
        }

        /// <param name="interval">Milliseconds between writes.</param>
        public void Start(int interval)
        {
            _timer = new Timer(_ => Flush(), null, interval, interval);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
            Flush();
        }

        public void AddPoint(Point point)
        {
            bool full;
            lock (_points)
            {
                _points.Add(point);
                full = _maxBatchSize > 0 && _points.Count >= _maxBatchSize;
            }
            if (full)
                Flush();
        }

        private void Flush()
        {
            List<Point> batch;
            lock (_points)
            {
                if (_points.Count == 0)
                    return;
                batch = new List<Point>(_points);
                _points.Clear();
            }
            try
            {
                _requestClient.WriteAsync(String.Join("\n", batch.Select(p => p.ToLineProtocol(_precision))), _dbName, _retentionPolicy, _precision).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                OnError?.Invoke(this, e);
            }
        }
    }
}
