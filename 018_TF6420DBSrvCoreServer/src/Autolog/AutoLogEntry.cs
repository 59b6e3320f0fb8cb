using System.Data;
using TF6420DBSrv.Configuration;
using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.Data;
using TF6420DBSrv.DatabaseTypes;
using TF6420DBSrv.DBTypeDefinition;
using TF6420DBSrv.Errors;
using TwinCAT.Ads;

namespace TF6420DBSrv.Core.Server.Autolog;

/// <summary>
/// One autolog group at run time. Every cycle (CycleTime ms) it reads the group's symbols from
/// the ADS device and writes them as rows (timestamp, name, value) into the group's table, or,
/// for DeviceAsTarget, writes the latest value of each symbol from the table to the device. With
/// LogMode onChange a cycle writes only when a value differs from the last one written. A failing
/// write on a database with a failover database moves the group to the failover database.
/// </summary>
public class AutoLogEntry : IDisposable, IAsyncDisposable
{
    private readonly IDatabase _database;
    private readonly IDatabase _failOverDatabase;
    private readonly ITable _table;
    private readonly IADSDevice _adsDevice;
    private readonly AutoLogSymbolList _symbols;
    private readonly SemaphoreSlim _semaphoreSlim;
    private List<DBTypeAssembly> _dbTypeAssemblies;
    private ConfigurationFile _configurationFile;
    private AsyncDBConnector _connector;
    private AdsClient _adsClient;
    private string _tableName;
    private CancellationTokenSource _loopCts;
    private Task _loop;

    public AutoLogEntry(IDatabase database, IDatabase failOverDatabase, ITable table, IADSDevice adsDevice, IAutoLogGroup autoLogGroup, AutoLogSymbolList symbols, SemaphoreSlim semaphoreSlim)
    {
        _database = database;
        _failOverDatabase = failOverDatabase;
        _table = table;
        _adsDevice = adsDevice;
        AutoLogGroup = autoLogGroup;
        _symbols = symbols;
        _semaphoreSlim = semaphoreSlim;
        hErrorCode = HRESULT.S_OK;
        ErrorType = TcDBSrvException.E_ErrorType.noError;
        ErrorStrc = new ErrorStrc(string.Empty, 0);
    }

    public IAutoLogGroup AutoLogGroup { get; }

    public uint CycleCount { get; private set; }

    public HRESULT hErrorCode { get; private set; }

    public TcDBSrvException.E_ErrorType ErrorType { get; private set; }

    public bool bError { get; private set; }

    public ErrorStrc ErrorStrc { get; private set; }

    public bool Connected => _connector != null && _connector.State == ConnectionState.Open;

    /// <summary>
    /// True while the rows of a cycle are being written.
    /// </summary>
    public bool TransactionActive { get; private set; }

    /// <summary>
    /// Opens the database connection and the ADS connection of the group.
    /// </summary>
    public async Task InitAsync(List<DBTypeAssembly> dbTypeAssemblies, ConfigurationFile configurationFile, CancellationToken token)
    {
        _dbTypeAssemblies = dbTypeAssemblies;
        _configurationFile = configurationFile;
        _tableName = _table.TableName;
        _connector = CreateConnector(_database);
        await _connector.ConnOpenAsync(token).ConfigureAwait(false);
        _adsClient = ((ADSDevice)_adsDevice).CreateTcClient();
    }

    /// <summary>
    /// runOnce runs a single cycle and returns after it; otherwise the cycles run until StopAsync.
    /// </summary>
    public async Task StartAsync(bool runOnce, CancellationToken token)
    {
        if (runOnce)
        {
            await CycleAsync(token).ConfigureAwait(false);
            return;
        }
        await StopAsync(token).ConfigureAwait(false);
        _loopCts = new CancellationTokenSource();
        CancellationToken loopToken = _loopCts.Token;
        _loop = Task.Run(async () =>
        {
            while (!loopToken.IsCancellationRequested)
            {
                await CycleAsync(loopToken).ConfigureAwait(false);
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(AutoLogGroup.CycleTime, 1u)), loopToken).ConfigureAwait(false);
            }
        }, loopToken);
    }

    public async Task StopAsync(CancellationToken token)
    {
        if (_loopCts == null)
            return;
        _loopCts.Cancel();
        try
        {
            await _loop.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        _loopCts.Dispose();
        _loopCts = null;
        _loop = null;
    }

    /// <summary>
    /// Closes the database and ADS connections.
    /// </summary>
    public async Task Release()
    {
        if (_connector != null)
        {
            await _connector.ConnCloseAsync().ConfigureAwait(false);
            _connector = null;
        }
        _adsClient?.Dispose();
        _adsClient = null;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        await Release().ConfigureAwait(false);
    }

    public void Dispose()
    {
        _loopCts?.Cancel();
        _adsClient?.Dispose();
        _adsClient = null;
    }

    private async Task CycleAsync(CancellationToken token)
    {
        try
        {
            if (AutoLogGroup.WriteDirection == E_WriteDirection.DeviceAsSource)
            {
                bool changed = false;
                foreach (ISymbol item in _symbols)
                {
                    AutologSymbol symbol = (AutologSymbol)item;
                    ResultRead result = await _adsClient.ReadAsync(symbol.IndexGroup, symbol.IndexOffset, symbol.Value, token).ConfigureAwait(false);
                    symbol.ADSErrorCode = (uint)result.ErrorCode;
                    if (!result.Succeeded)
                        throw new TcDBSrvException(ErrorConverter.ADSError_TO_HRESULT((int)result.ErrorCode));
                    changed |= !symbol.Value.Span.SequenceEqual(symbol.Value_OLD.Span);
                }
                if (AutoLogGroup.LogMode == E_LogMode.cyclic || changed || CycleCount == 0)
                {
                    await WriteToDatabaseAsync(token).ConfigureAwait(false);
                }
            }
            else
            {
                foreach (ISymbol item in _symbols)
                {
                    AutologSymbol symbol = (AutologSymbol)item;
                    var values = await _connector.PLCDBReadAsync(_tableName, symbol.Name, 0, 1, token).ConfigureAwait(false);
                    if (values.dataInfo != null && values.rowCount > 0)
                    {
                        int valueColumn = Math.Max(values.dataInfo.Schema.FindIndex(s => string.Equals(s.sColumnName, "Value", StringComparison.OrdinalIgnoreCase)), 0);
                        ST_RecordInfo record = values.dataInfo.GetRecordInfoList(0, 1, _configurationFile.Config.DBSrvSettings.MaxStringLength, _configurationFile.Config.DBSrvSettings.MaxByteArrayLength, _configurationFile.Config.DBSrvSettings.DBNULLAllowed)[0];
                        byte[] value = record.Values[valueColumn].Value;
                        ResultWrite result = await _adsClient.WriteAsync(symbol.IndexGroup, symbol.IndexOffset, value.AsMemory(0, Math.Min(value.Length, (int)symbol.Size)), token).ConfigureAwait(false);
                        symbol.ADSErrorCode = (uint)result.ErrorCode;
                        if (!result.Succeeded)
                            throw new TcDBSrvException(ErrorConverter.ADSError_TO_HRESULT((int)result.ErrorCode));
                    }
                }
            }
            CycleCount++;
            bError = false;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            TcDBSrvException dbEx = ex as TcDBSrvException ?? new TcDBSrvException(HRESULT.E_UnknownInternalError);
            hErrorCode = dbEx.ErrorCode;
            ErrorType = dbEx.ErrorType;
            ErrorStrc = dbEx.BaseError;
            bError = true;
        }
    }

    private async Task WriteToDatabaseAsync(CancellationToken token)
    {
        TransactionActive = true;
        try
        {
            DateTime timestamp = _connector.TimestampMode == AutogeneratedTimestampMode.LocalSystemFileTimeUtc ? DateTime.UtcNow : DateTime.Now;
            foreach (ISymbol item in _symbols)
            {
                AutologSymbol symbol = (AutologSymbol)item;
                await _connector.PLCDBWriteAsync(_tableName, AutoLogGroup.WriteMode, timestamp, symbol.Name, symbol.Value.ToArray(), token).ConfigureAwait(false);
                symbol.Value_OLD = symbol.Value.ToArray();
            }
            await _connector.RingBufferAsync(_tableName, AutoLogGroup.WriteMode, AutoLogGroup.RingBuffParameter, AutoLogGroup.RingBuffParameterUnit, token).ConfigureAwait(false);
        }
        catch (TcDBSrvException) when (_failOverDatabase != null && _connector.DB != _failOverDatabase)
        {
            // The failover database takes over; the rows of this cycle go there.
            await _connector.ConnCloseAsync(token).ConfigureAwait(false);
            _connector = CreateConnector(_failOverDatabase);
            _tableName = string.IsNullOrEmpty(_table.FailOverTableName) ? _table.TableName : _table.FailOverTableName;
            await _connector.ConnOpenAsync(token).ConfigureAwait(false);
            TransactionActive = false;
            await WriteToDatabaseAsync(token).ConfigureAwait(false);
        }
        finally
        {
            TransactionActive = false;
        }
    }

    /// <summary>
    /// The connector of a database as the server builds it: the asynchronous connector of the
    /// extension, else its synchronous one behind the shared semaphore.
    /// </summary>
    private AsyncDBConnector CreateConnector(IDatabase database)
    {
        DBTypeAssembly dbTypeAssembly = _dbTypeAssemblies.FirstOrDefault(d => d.DBType.DBTypeID == (int)database.DBType)
            ?? throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT(25));
        var settings = _configurationFile.Config.DBSrvSettings;
        if (dbTypeAssembly.DBType.InterfaceType.HasFlag(DBType_Interface.ITcDBSrvConnectorAsync))
        {
            return new AsyncDBConnector(database, dbTypeAssembly.CreateAsyncTcDBSrvConnector(), settings.MaxStringLength, settings.MaxByteArrayLength, settings.DBCommandTimeout, settings.DBConnectionTimeout, settings.DBNULLAllowed, settings.WSTRINGSupportActive, _configurationFile.ApplicationSettings.JsonWriterSettings, settings.TimestampMode);
        }
        if (dbTypeAssembly.DBType.InterfaceType.HasFlag(DBType_Interface.ITcDBSrvConnector))
        {
            return new AsyncDBConnectorWrapper(database, dbTypeAssembly.CreateTcDBSrvConnector(), settings.MaxStringLength, settings.MaxByteArrayLength, settings.DBCommandTimeout, settings.DBConnectionTimeout, settings.DBNULLAllowed, settings.WSTRINGSupportActive, _configurationFile.ApplicationSettings.JsonWriterSettings, _semaphoreSlim, settings.TimestampMode);
        }
        throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT(3));
    }
}
