/*
 * Buffers entity readings in memory and bulk-writes them to Trend_Data in batches. Add queues a
 * reading and starts a one-shot 30-second timer. When the timer fires, OnTime drains the buffer
 * under the lock, reloads the active meta if flagged, matches readings to meta by entity and tag,
 * and merges the values into one row per second before a binary COPY. SyncMeta only raises the
 * flag, so changed meta takes effect at the next flush.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Sakura.Core;
using Sakura.Core.Factories;
using Sakura.Modules.Trend.Dto;
using Sakura.Modules.Trend.Models;
using Sakura.Modules.Trend.Repositories;

namespace Sakura.Modules.Trend.Managers;

public class TrendMetaManager
{
    private readonly RepositoryContextFactory _repositoryContextFactory;
    private readonly ILogger<TrendMetaManager> _logger;
    private readonly System.Timers.Timer _timer;
    private readonly object _syncObject;
    private readonly List<TrendDataDto> _cache;
    /// <summary>
    /// Starts true so the first flush loads the meta; SyncMeta and a failed flush set it again.
    /// </summary>
    private bool _isNeedSyncMeta;
    private List<TrendMetaModel> _meta;
    
    private readonly string _copyCommand = "COPY system.\"Trend_Data\" (\"Time\", \"Data\") FROM STDIN (FORMAT BINARY)";

    public TrendMetaManager(RepositoryContextFactory repositoryContextFactory, ILogger<TrendMetaManager> logger)
    {
        _repositoryContextFactory = repositoryContextFactory;
        _logger = logger;
        _timer = new System.Timers.Timer();
        // With AutoReset off, the timer fires once and is then idle, so the next Add starts it
        // again. A batch therefore collects readings for up to 30 seconds after its first one.
        _timer.Interval = 30000;
        _timer.Enabled = false;
        _timer.AutoReset = false;
        _timer.Elapsed += OnTime;
        _syncObject = new object();
        _cache = new List<TrendDataDto>();
        _isNeedSyncMeta = true;
        _meta = new List<TrendMetaModel>();
    }
    
    public void Add(TrendDataDto data)
    {
        lock (_syncObject)
        {
            _cache.Add(data);
            if (!_timer.Enabled)
            {
                _timer.Start();
            }
        }
    }
    
    public void SyncMeta()
    {
        _isNeedSyncMeta = true;
    }

    private void OnTime(object s, System.Timers.ElapsedEventArgs e)
    {
        TrendDataDto[] items;
        lock (_syncObject)
        {
            items = _cache.ToArray();
            _cache.Clear();
        }

        // With no reload pending and no active meta, nothing can match, so the drained readings
        // are dropped.
        if (items.Length == 0 || !_isNeedSyncMeta && !_meta.Any())
        {
            return;
        }

        try
        {
            using var context = _repositoryContextFactory.CreateAppDbContext();
            // Opened once so the meta query and the COPY share one open connection, which
            // BeginBinaryImport needs.
            context.Database.OpenConnection();
            if (_isNeedSyncMeta)
            {
                // Reset first, so a request made while the meta loads is kept for the next flush.
                _isNeedSyncMeta = false;
                SyncMeta(context);
            }

            var dataByTime = new SortedDictionary<ulong, Dictionary<int, object>>();
            foreach (var metaItem in _meta)
            {
                // A tag such as "sensor.temp" reads Data["sensor"]["temp"]; parts after the second
                // are ignored.
                var metaTag = metaItem.Tag.Split('.');
                var matches = items.Where(u => u.EntityId == metaItem.EntityId);
                foreach (var match in matches)
                {
                    // A tag without a dot, or one the reading lacks, leaves this meta out of the row.
                    if (metaTag.Length < 2 || !match.Data.TryGetValue(metaTag[0], out var group) || !group.TryGetValue(metaTag[1], out var value))
                    {
                        continue;
                    }

                    // Whole seconds since DateTime.MinValue, rounded by Convert, so readings in
                    // the same second share one row. The sorted keys make rows go out in time
                    // order.
                    var time = Convert.ToUInt64(match.Time.Subtract(DateTime.MinValue).TotalSeconds);
                    if (!dataByTime.ContainsKey(time))
                    {
                        dataByTime.Add(time, new Dictionary<int, object>());
                    }

                    // For the same meta in the same second, the reading added later overwrites the
                    // earlier one.
                    if (dataByTime[time].ContainsKey(metaItem.Id))
                    {
                        dataByTime[time][metaItem.Id] = value;
                    }
                    else
                    {
                        dataByTime[time].Add(metaItem.Id, value);
                    }
                }
            }

            if (dataByTime.Any())
            {
                var connection = (Npgsql.NpgsqlConnection)context.Database.GetDbConnection();
                using (var writer = connection.BeginBinaryImport(_copyCommand))
                {
                    foreach (var item in dataByTime)
                    {
                        // The DateTime kind is Unspecified, so the local offset is applied,
                        // matching the DateTime.Now stamps from TrendMetaHandler.
                        var time = new DateTimeOffset(DateTime.MinValue.AddSeconds(item.Key));
                        // Newtonsoft writes the int keys as strings, e.g. {"5":21.3} for meta Id
                        // 5.
                        var json = JsonConvert.SerializeObject(item.Value);
                        writer.StartRow();
                        writer.Write(time);
                        writer.Write(json);
                    }

                    // Values were written in the COPY column order, Time then Data. Without
                    // Complete, disposing the importer cancels the COPY and nothing is stored.
                    writer.Complete();
                }
            }

            context.Database.CloseConnection();
        }
        catch (Exception exception)
        {
            // Errors are logged and swallowed; drained readings are not put back. The meta is
            // loaded again at the next flush, in case this load failed.
            _isNeedSyncMeta = true;
            _logger.LogCritical(exception, nameof(OnTime));
        }
    }
    
    private void SyncMeta(ApplicationContext context)
    {
        var metaRepository = new TrendMetaRepository(context);
        _meta.Clear();
        // Keeps only IsActual meta; soft-deleted rows are already hidden by the query filter in
        // TrendModule.
        _meta = metaRepository.GetAsMinimalQueryable().Where(u => u.IsActual).ToList();
    }
}
