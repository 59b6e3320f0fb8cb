using System.Buffers.Binary;
using System.Data;
using System.Text;
using TF6420DBSrv.Configuration;
using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.DatabaseTypes;
using TF6420DBSrv.DBTypeDefinition;
using TF6420DBSrv.Errors;
using TwinCAT.Ads;

namespace TF6420DBSrv.Core.Server.Autolog;

/// <summary>
/// One autolog group at run time. Every cycle (CycleTime ms) it reads the group's symbols from the
/// ADS device and writes them into the group's table (DeviceAsSource), or reads the table and
/// writes the values into the device's symbols (DeviceAsTarget). With LogMode onChange a cycle
/// writes only when a value differs from the one written last. A database that fails is replaced
/// by the fail-over database and table of the group; when that fails too, the group stops.
/// </summary>
public class AutoLogEntry : IDisposable, IAsyncDisposable
{
    private readonly IDatabase _database;
    private readonly IDatabase _failOverDatabase;
    private readonly ITable _table;
    private readonly IADSDevice _adsDevice;
    private readonly AutoLogSymbolList _symbols;
    private readonly SemaphoreSlim _semaphoreSlim;
    private readonly Dictionary<AutologSymbol, AdsDataTypeId> _types = [];
    private List<DBTypeAssembly> _dbTypeAssemblies;
    private ConfigurationFile _configurationFile;
    private AsyncDBConnector _connector;
    private AdsClient _adsClient;
    private string _tableName;
    private bool _written;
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

    /// <summary>
    /// Cycles run since the start, those that failed included.
    /// </summary>
    public uint CycleCount { get; private set; }

    /// <summary>
    /// The error of the last failed cycle; bError tells whether the last cycle failed.
    /// </summary>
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
    /// Connects to the ADS device and opens the group's database, or its fail-over database when
    /// the group's one cannot be opened.
    /// </summary>
    public async Task InitAsync(List<DBTypeAssembly> dbTypeAssemblies, ConfigurationFile configurationFile, CancellationToken token)
    {
        _dbTypeAssemblies = dbTypeAssemblies;
        _configurationFile = configurationFile;
        _adsClient = ((ADSDevice)_adsDevice).CreateTcClient();
        try
        {
            await OpenAsync(_database, _table.TableName, token).ConfigureAwait(false);
        }
        catch (TcDBSrvException) when (_failOverDatabase != null)
        {
            await FailOverAsync(token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// runOnce runs a single cycle and returns after it; otherwise the cycles run until StopAsync.
    /// </summary>
    public async Task StartAsync(bool runOnce, CancellationToken token)
    {
        await StopAsync(token).ConfigureAwait(false);
        if (runOnce)
        {
            await CycleAsync(token).ConfigureAwait(false);
            return;
        }
        _loopCts = new CancellationTokenSource();
        CancellationToken loopToken = _loopCts.Token;
        _loop = Task.Run(async () =>
        {
            try
            {
                while (!loopToken.IsCancellationRequested)
                {
                    // a cycle runs to its end; stopping ends the wait between cycles
                    await CycleAsync(CancellationToken.None).ConfigureAwait(false);
                    await Task.Delay(TimeSpan.FromMilliseconds(AutoLogGroup.CycleTime), loopToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (FailOverException)
            {
                // the group stops; its error stays in the status
            }
        });
    }

    public async Task StopAsync(CancellationToken token)
    {
        if (_loopCts == null)
            return;
        _loopCts.Cancel();
        await _loop.ConfigureAwait(false);
        _loopCts.Dispose();
        _loopCts = null;
        _loop = null;
    }

    /// <summary>
    /// Stops the cycles and closes the database and ADS connections.
    /// </summary>
    public async Task Release()
    {
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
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
                foreach (AutologSymbol symbol in _symbols)
                {
                    await ResolveAsync(symbol, token).ConfigureAwait(false);
                    ResultRead result = await _adsClient.ReadAsync(symbol.IndexGroup, symbol.IndexOffset, symbol.Value, token).ConfigureAwait(false);
                    CheckAds(symbol, result.ErrorCode);
                    changed |= !symbol.Value.Span.SequenceEqual(symbol.Value_OLD.Span);
                }
                if (AutoLogGroup.LogMode == E_LogMode.cyclic || changed || !_written)
                {
                    await WithFailOverAsync(WriteTableAsync, token).ConfigureAwait(false);
                    foreach (AutologSymbol symbol in _symbols)
                        symbol.Value_OLD = symbol.Value.ToArray();
                    _written = true;
                }
            }
            else
            {
                Dictionary<AutologSymbol, object> values = null;
                await WithFailOverAsync(async t => values = await ReadTableAsync(t).ConfigureAwait(false), token).ConfigureAwait(false);
                foreach ((AutologSymbol symbol, object value) in values)
                {
                    await ResolveAsync(symbol, token).ConfigureAwait(false);
                    symbol.Value = ToDevice(value, _types[symbol], (int)symbol.Size);
                    if (AutoLogGroup.LogMode == E_LogMode.onChange && _written && symbol.Value.Span.SequenceEqual(symbol.Value_OLD.Span))
                        continue;
                    ResultWrite result = await _adsClient.WriteAsync(symbol.IndexGroup, symbol.IndexOffset, symbol.Value, token).ConfigureAwait(false);
                    CheckAds(symbol, result.ErrorCode);
                    symbol.Value_OLD = symbol.Value.ToArray();
                }
                _written = true;
            }
            bError = false;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is not FailOverException)
        {
            SetError(ex as TcDBSrvException ?? new TcDBSrvException(HRESULT.E_UnknownInternalError));
        }
        finally
        {
            CycleCount++;
        }
    }

    private void SetError(TcDBSrvException ex)
    {
        hErrorCode = ex.ErrorCode;
        ErrorType = ex.ErrorType;
        ErrorStrc = ex.BaseError;
        bError = true;
    }

    private static void CheckAds(AutologSymbol symbol, AdsErrorCode errorCode)
    {
        symbol.ADSErrorCode = (uint)errorCode;
        if (errorCode != AdsErrorCode.NoError)
            throw new TcDBSrvException(ErrorConverter.ADSError_TO_HRESULT((int)errorCode));
    }

    /// <summary>
    /// Asks the device for the address, size and type of a symbol by its name: with bySymbolName
    /// before every access, with byIGroupIOffset once; the value is then read and written by index
    /// group and offset.
    /// </summary>
    private async Task ResolveAsync(AutologSymbol symbol, CancellationToken token)
    {
        if (_adsDevice.ConnectionType == E_ConnectionType.byIGroupIOffset && _types.ContainsKey(symbol))
            return;
        ResultValue<IAdsSymbol> info = await _adsClient.ReadSymbolAsync(symbol.Name, token).ConfigureAwait(false);
        CheckAds(symbol, info.ErrorCode);
        symbol.IndexGroup = info.Value.IndexGroup;
        symbol.IndexOffset = info.Value.IndexOffset;
        if (symbol.Size != info.Value.Size || symbol.Value.Length != info.Value.Size)
        {
            symbol.BitSize = (uint)info.Value.Size * 8;
            symbol.Value = new byte[info.Value.Size];
        }
        _types[symbol] = info.Value.DataTypeId;
    }

    /// <summary>
    /// Runs a database job; when the database fails and the group has a fail-over database that
    /// is not in use yet, the job runs again on the fail-over database.
    /// </summary>
    private async Task WithFailOverAsync(Func<CancellationToken, Task> job, CancellationToken token)
    {
        try
        {
            await job(token).ConfigureAwait(false);
        }
        catch (TcDBSrvException ex) when (ex.ErrorType == TcDBSrvException.E_ErrorType.DataBaseError && _failOverDatabase != null && _connector.DB != _failOverDatabase)
        {
            await FailOverAsync(token).ConfigureAwait(false);
            await job(token).ConfigureAwait(false);
        }
    }

    private async Task FailOverAsync(CancellationToken token)
    {
        try
        {
            await OpenAsync(_failOverDatabase, string.IsNullOrEmpty(_table.FailOverTableName) ? _table.TableName : _table.FailOverTableName, token).ConfigureAwait(false);
        }
        catch (TcDBSrvException ex)
        {
            SetError(ex);
            throw new FailOverException($"Autolog group {AutoLogGroup.ID}: fail-over database {_failOverDatabase.ID} failed: {ex.Message}");
        }
    }

    private async Task OpenAsync(IDatabase database, string tableName, CancellationToken token)
    {
        if (_connector != null)
            await _connector.ConnCloseAsync(token).ConfigureAwait(false);
        _connector = TcDbServer.CreateAsyncDbConnector(database, _dbTypeAssemblies, _configurationFile, _semaphoreSlim);
        _tableName = tableName;
        await _connector.ConnOpenAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// A standard table gets one row (Timestamp, Name, Value) per symbol, named by its allocation
    /// name. A custom table gets its columns filled by their mode: one row per symbol when it has
    /// SYMNAME or SYMVALUE columns, else one row per cycle with the MAPPED columns; AUTOID and
    /// UNMAPPED columns are left to the database.
    /// </summary>
    private async Task WriteTableAsync(CancellationToken token)
    {
        TransactionActive = true;
        try
        {
            DateTime timestamp = _connector.TimestampMode == AutogeneratedTimestampMode.LocalSystemFileTimeUtc ? DateTime.UtcNow : DateTime.Now;
            if (_table.TableMode == E_TableMode.STANDARD)
            {
                E_ValueType valueType = _connector.DB.DBValueType != E_ValueType.NONE ? _connector.DB.DBValueType : await _connector.GetValueTypeAsync(_tableName, false, token).ConfigureAwait(false);
                foreach (AutologSymbol symbol in _symbols)
                {
                    object value = valueType == E_ValueType.Alphanumeric ? ToDatabase(symbol) : symbol.Value.ToArray();
                    await _connector.PLCDBWriteAsync(_tableName, AutoLogGroup.WriteMode, timestamp, DBName(symbol), value, token).ConfigureAwait(false);
                }
            }
            else
            {
                List<IColumn> columns = _table.Columns.Where(c => c.Mode != E_ColumnMode.AUTOID && c.Mode != E_ColumnMode.UNMAPPED).ToList();
                bool rowPerSymbol = columns.Any(c => c.Mode == E_ColumnMode.SYMNAME || c.Mode == E_ColumnMode.SYMVALUE);
                foreach (AutologSymbol symbol in rowPerSymbol ? _symbols.Cast<AutologSymbol>() : [null])
                {
                    List<object> values = columns.Select(c =>
                    {
                        AutologSymbol mapped = c.Mode == E_ColumnMode.MAPPED || (c.Mode == E_ColumnMode.SYMALLOCATIONNAME && symbol == null) ? _symbols.Find(s => s.ID == c.MappedSymbolID) : symbol;
                        bool binary = c.Type == E_ColumnType.Binary || c.Type == E_ColumnType.VarBinary || c.Type == E_ColumnType.Image;
                        return c.Mode switch
                        {
                            E_ColumnMode.TIMESTAMP => timestamp,
                            E_ColumnMode.SYMNAME => mapped.Name,
                            E_ColumnMode.SYMALLOCATIONNAME => mapped.AllocationName,
                            _ => binary ? mapped.Value.ToArray() : ToDatabase(mapped)
                        };
                    }).ToList();
                    await _connector.PLCDBWriteStrcAsync(_tableName, AutoLogGroup.WriteMode, columns.Select(c => c.Name).ToList(), values, token).ConfigureAwait(false);
                }
            }
            await _connector.RingBufferAsync(_tableName, AutoLogGroup.WriteMode, AutoLogGroup.RingBuffParameter, AutoLogGroup.RingBuffParameterUnit, token).ConfigureAwait(false);
        }
        finally
        {
            TransactionActive = false;
        }
    }

    /// <summary>
    /// The latest value of each symbol in the table: in a standard table the last row of its
    /// allocation name; in a custom table the last row of its SYMNAME with the SYMVALUE column,
    /// or the MAPPED column of the symbol in the last row.
    /// </summary>
    private async Task<Dictionary<AutologSymbol, object>> ReadTableAsync(CancellationToken token)
    {
        var values = new Dictionary<AutologSymbol, object>();
        if (_table.TableMode == E_TableMode.STANDARD)
        {
            foreach (AutologSymbol symbol in _symbols)
            {
                var rows = await _connector.PLCDBReadAsync(_tableName, DBName(symbol), 0, 1, token).ConfigureAwait(false);
                if (rows.rowCount > 0)
                    values[symbol] = rows.dataInfo.Data[0][3];
            }
            return values;
        }
        List<IColumn> columns = _table.Columns.Where(c => c.Mode == E_ColumnMode.MAPPED || c.Mode == E_ColumnMode.SYMNAME || c.Mode == E_ColumnMode.SYMVALUE).ToList();
        string order = _table.Columns.FirstOrDefault(c => c.Mode == E_ColumnMode.AUTOID || c.Mode == E_ColumnMode.TIMESTAMP)?.Name;
        var read = await _connector.PLCDBReadStrcAsync(_tableName, columns.Select(c => c.Name).ToList(), order, 1, token).ConfigureAwait(false);
        int name = columns.FindIndex(c => c.Mode == E_ColumnMode.SYMNAME), value = columns.FindIndex(c => c.Mode == E_ColumnMode.SYMVALUE);
        foreach (AutologSymbol symbol in _symbols)
        {
            object[] row = read.dataInfo?.Data.FirstOrDefault(r => name < 0 || Equals(r[name], symbol.Name));
            int column = name < 0 ? columns.FindIndex(c => c.Mode == E_ColumnMode.MAPPED && c.MappedSymbolID == symbol.ID) : value;
            if (row != null && column >= 0)
                values[symbol] = row[column];
        }
        return values;
    }

    private static string DBName(AutologSymbol symbol) => string.IsNullOrEmpty(symbol.AllocationName) ? symbol.Name : symbol.AllocationName;

    /// <summary>
    /// The value of a symbol as number or text of its type (BOOL as 0/1, REAL as double).
    /// </summary>
    private object ToDatabase(AutologSymbol symbol)
    {
        ReadOnlySpan<byte> data = symbol.Value.Span;
        switch (_types[symbol])
        {
            case AdsDataTypeId.ADST_BIT: return data[0] != 0 ? 1 : 0;
            case AdsDataTypeId.ADST_INT8: return (sbyte)data[0];
            case AdsDataTypeId.ADST_UINT8: return data[0];
            case AdsDataTypeId.ADST_INT16: return BinaryPrimitives.ReadInt16LittleEndian(data);
            case AdsDataTypeId.ADST_UINT16: return BinaryPrimitives.ReadUInt16LittleEndian(data);
            case AdsDataTypeId.ADST_INT32: return BinaryPrimitives.ReadInt32LittleEndian(data);
            case AdsDataTypeId.ADST_UINT32: return BinaryPrimitives.ReadUInt32LittleEndian(data);
            case AdsDataTypeId.ADST_INT64: return BinaryPrimitives.ReadInt64LittleEndian(data);
            case AdsDataTypeId.ADST_UINT64: return BinaryPrimitives.ReadUInt64LittleEndian(data);
            case AdsDataTypeId.ADST_REAL32: return (double)BinaryPrimitives.ReadSingleLittleEndian(data);
            case AdsDataTypeId.ADST_REAL64: return BinaryPrimitives.ReadDoubleLittleEndian(data);
            case AdsDataTypeId.ADST_STRING: return AdsProtocolEncoding.Encoding.GetString(data).Split('\0')[0];
            case AdsDataTypeId.ADST_WSTRING: return Encoding.Unicode.GetString(data).Split('\0')[0];
            default: throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)ErrorConstants.C_INVALID_DATA_PARAMETER));
        }
    }

    /// <summary>
    /// A value from the table as the bytes of the symbol's type; bytes are taken as they are.
    /// </summary>
    private static byte[] ToDevice(object value, AdsDataTypeId type, int size)
    {
        byte[] bytes = value switch
        {
            byte[] raw => raw,
            _ => type switch
            {
                AdsDataTypeId.ADST_BIT => [Convert.ToBoolean(value) ? (byte)1 : (byte)0],
                AdsDataTypeId.ADST_INT8 => [(byte)Convert.ToSByte(value)],
                AdsDataTypeId.ADST_UINT8 => [Convert.ToByte(value)],
                AdsDataTypeId.ADST_INT16 => BitConverter.GetBytes(Convert.ToInt16(value)),
                AdsDataTypeId.ADST_UINT16 => BitConverter.GetBytes(Convert.ToUInt16(value)),
                AdsDataTypeId.ADST_INT32 => BitConverter.GetBytes(Convert.ToInt32(value)),
                AdsDataTypeId.ADST_UINT32 => BitConverter.GetBytes(Convert.ToUInt32(value)),
                AdsDataTypeId.ADST_INT64 => BitConverter.GetBytes(Convert.ToInt64(value)),
                AdsDataTypeId.ADST_UINT64 => BitConverter.GetBytes(Convert.ToUInt64(value)),
                AdsDataTypeId.ADST_REAL32 => BitConverter.GetBytes(Convert.ToSingle(value)),
                AdsDataTypeId.ADST_REAL64 => BitConverter.GetBytes(Convert.ToDouble(value)),
                AdsDataTypeId.ADST_STRING => AdsProtocolEncoding.Encoding.GetBytes(Convert.ToString(value)),
                AdsDataTypeId.ADST_WSTRING => Encoding.Unicode.GetBytes(Convert.ToString(value)),
                _ => throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)ErrorConstants.C_INVALID_DATA_PARAMETER))
            }
        };
        // strings keep their terminating zero
        int length = type == AdsDataTypeId.ADST_STRING ? size - 1 : type == AdsDataTypeId.ADST_WSTRING ? size - 2 : size;
        byte[] target = new byte[size];
        bytes.AsSpan(0, Math.Min(bytes.Length, Math.Max(length, 0))).CopyTo(target);
        return target;
    }
}
