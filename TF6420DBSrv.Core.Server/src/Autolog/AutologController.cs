/*
 * Builds and runs autolog entries from configuration data. The private InitAsync takes each
 * selected group and looks up its symbol list, database, failover database, table and ADS device
 * in the config. It creates an AutoLogEntry from them, awaits that entry's own init, and registers
 * it in AutoLogEntryList under the group ID. StartAsync and StopAsync then drive the chosen
 * entries at the same time through Task.WhenAll. A failure during init or start disposes all
 * entries and empties both dictionaries, and Dispose does the same synchronously.
 */
using Microsoft.Extensions.Logging;
using TF6420DBSrv.Configuration;
using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.DatabaseTypes;


namespace TF6420DBSrv.Core.Server.Autolog;

public class AutologController : IDisposable
{
    private TF6420ConfigData _configData;
    private ConfigurationFile _configurationFile;
    private ILogger _logger;
    private List<DBTypeAssembly> _dBTypeAssemblies;
    /// <summary>
    /// Supplied by the caller and handed unchanged to every AutoLogEntry; this class never waits on
    /// or releases it itself.
    /// </summary>
    private SemaphoreSlim _semaphoreSlim;
    private bool disposedValue;

    /// <summary>
    /// Keyed by autolog group ID; only the private InitAsync fills it, and both cleanup methods
    /// empty it.
    /// </summary>
    public Dictionary<uint, AutoLogEntry> AutoLogEntryList = [];
    public Dictionary<uint, AutoLogSymbolList> SymbolListList = [];

    public AutologController(ConfigurationFile configFile, List<DBTypeAssembly> dBTypeAssemblies, ILogger logger, SemaphoreSlim semaphoreSlim)
    {
        _configData = configFile.Config;
        _configurationFile = configFile;
        _logger = logger;
        _dBTypeAssemblies = dBTypeAssemblies;
        _semaphoreSlim = semaphoreSlim;
    }

    /// <summary>
    /// Inits the autolog groups from the configuration file; with autoStart only those that have the start mode AutoStart
    /// </summary>
    public async Task<bool> InitAsync(bool autoStart, CancellationToken token)
    {
        // Disposing earlier entries first lets a repeated init add the same group IDs again
        // without Add throwing on a duplicate key.
        await CleanupAsync().ConfigureAwait(false);
        try
        {
            if (!autoStart)
            {
                return await InitAsync(_configData.AutoLogGroupList, token).ConfigureAwait(false);
            }
            else
            {
                // Only groups whose StartMode is AutoStart pass, so with group 1 set to AutoStart
                // and group 2 to another mode, only group 1 is initialized.
                var groups = _configData.AutoLogGroupList.Where((Group) => Group.Value.StartMode == E_StartMode.AutoStart).ToDictionary((p) => p.Key, (p) => p.Value);
                return await InitAsync(groups, token).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, ex, ex.Message);
            await CleanupAsync().ConfigureAwait(false);
        }
        return false;
    }

    /// <summary>
    /// Inits all autolog groups of the specified IDs
    /// </summary>
    public async Task<bool> InitAsync(uint[] autologIds, CancellationToken token)
    {
        // This overload does not clear earlier entries, so an ID that is already initialized makes
        // the later AutologEntryList Add throw. An ID missing from AutoLogGroupList, or repeated
        // in the array, also throws; the catch then disposes every entry, older ones included.
        try
        {
            var groups = new Dictionary<uint, IAutoLogGroup>();
            foreach (var id in autologIds)
            {
                groups.Add(id, _configData.AutoLogGroupList[id]);
            }
            return await InitAsync(groups, token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, ex, ex.Message);
            await CleanupAsync().ConfigureAwait(false);
        }
        return false;
    }


    /// <summary>
    /// The symbol-list and database lookups use the indexer and throw KeyNotFoundException for
    /// unknown IDs, which the public callers catch. Entries added before such a failure stay until
    /// that cleanup. The result counts all entries in the dictionary, including ones from earlier
    /// calls.
    /// </summary>
    private async Task<bool> InitAsync(Dictionary<uint, IAutoLogGroup> autologGroups, CancellationToken token)
    {
        foreach (IAutoLogGroup autologGroup in autologGroups.Values)
        {
            var symbollist = new AutoLogSymbolList(_configData.SymbolsList[autologGroup.SymbolListID]);

            // Replacing rather than adding lets several groups share one symbol list ID; entries
            // built earlier keep the object they already received.
            if (SymbolListList.ContainsKey(symbollist.ID))
            {
                SymbolListList[symbollist.ID] = symbollist;
            }
            else
            {
                SymbolListList.Add(symbollist.ID, symbollist);
            }

            // For a database with a failover database, FailOverDBTableID is set to the ID of that
            // failover database.
            if (_configData.DatabaseList[autologGroup.DBID].FailOverDB)
            {
                autologGroup.FailOverDBTableID = _configData.DatabaseList[autologGroup.DBID].FailOverDBID;
                // The lookup's only effect is to throw when the failover database ID is absent,
                // which aborts init before the entry is built.
                _ = _configData.DatabaseList[autologGroup.FailOverDBTableID];
            }


            // Table, ADS device and failover database lookups fall back to the dictionary default
            // instead of throwing when an ID is missing.
            var entry = new AutoLogEntry(
                _configData.DatabaseList.GetValueOrDefault(autologGroup.DBID),
                _configData.DatabaseList.GetValueOrDefault(autologGroup.FailOverDBTableID),
                _configData.TableList.GetValueOrDefault(autologGroup.DBTableID),
                _configData.AdsDeviceList.GetValueOrDefault(autologGroup.ADSDevID),
                autologGroup,
                SymbolListList.GetValueOrDefault(autologGroup.SymbolListID), _semaphoreSlim);


            // The entry is registered only after its init succeeds, so an entry whose init throws
            // is never in AutoLogEntryList and is not disposed by the cleanup.
            await entry.InitAsync(_dBTypeAssemblies, _configurationFile, token).ConfigureAwait(false);

            AutoLogEntryList.Add(autologGroup.ID, entry);
        }

        return AutoLogEntryList.Count > 0;
    }

    /// <summary>
    /// Runs every initialized entry continuously, since runOnce is false.
    /// </summary>
    public async Task StartAsync(CancellationToken token)
    {
        await StartAsync(false, token).ConfigureAwait(false);
    }


    public async Task StartAsync(bool runOnce, CancellationToken token)
    {
        await StartAsync(runOnce, [.. AutoLogEntryList.Keys], token).ConfigureAwait(false);
    }

    public async Task StartAsync(bool runOnce, uint[] autologGrpIds, CancellationToken token)
    {
        try
        {
            // IDs with no entry are skipped silently. If any entry's start fails, WhenAll rethrows
            // and the catch disposes all entries, including those that started fine.
            await Task.WhenAll(AutoLogEntryList
                .Where((entry) => autologGrpIds.Contains(entry.Key))
                .Select((entry) => entry.Value.StartAsync(runOnce, token))).ConfigureAwait(false);

        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, ex, ex.Message);
            await CleanupAsync().ConfigureAwait(false);
        }
    }

    public async Task StopAsync(CancellationToken token)
    {
        try
        {
            // Unlike start failures, stop failures are only logged and the entries are kept.
            await StopAsync([.. AutoLogEntryList.Keys], token);
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, ex, ex.Message);
        }
    }

    public async Task StopAsync(uint[] autologGrpIds, CancellationToken token)
    {
        try
        {
            await Task.WhenAll(AutoLogEntryList
                .Where((entry) => autologGrpIds.Contains(entry.Key))
                .Select((entry) => entry.Value.StopAsync(token))).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, ex, ex.Message);
        }
    }

    /// <summary>
    /// Each DisposeAsync is guarded separately, so one failing entry does not stop the rest from
    /// being disposed, and both dictionaries are cleared regardless.
    /// </summary>
    private async Task CleanupAsync()
    {
        foreach (var entry in AutoLogEntryList)
        {
            try
            {
                await entry.Value.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to release autolog entry {Id} during cleanup", entry.Key);
            }
        }

        AutoLogEntryList.Clear();
        SymbolListList.Clear();
    }

    /// <summary>
    /// Synchronous counterpart used by Dispose: it blocks on Release, then calls Dispose, each
    /// guarded separately so a failed release still lets the dispose run.
    /// </summary>
    private void Cleanup()
    {
        foreach (var entry in AutoLogEntryList)
        {
            try
            {
                entry.Value.Release().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to release autolog entry {Id} during cleanup", entry.Key);
            }

            try
            {
                entry.Value.Dispose();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to dispose autolog entry {Id} during cleanup", entry.Key);
            }
        }

        AutoLogEntryList.Clear();
        SymbolListList.Clear();
    }
    /// <summary>
    /// disposedValue makes a second Dispose a no-op; entries are released only on the disposing
    /// path.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                Cleanup();
            }
            disposedValue = true;
        }
    }


    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

}
