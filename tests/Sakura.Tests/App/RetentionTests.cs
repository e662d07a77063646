/*
 * Checks the retention clean-up run at start, on a database made from the default dump. Rows are
 * inserted 3 to 4 days back and at the current time. Trends, signal states and alarms are kept for
 * one day, events for zero days. After the host starts, exactly one row of each of the first three
 * kinds remains and the old event is kept. The test then polls for the clean-up's own journal
 * event and checks its formatted description.
 */
using Sakura.Core.Locale;
using Sakura.Modules.Event.Enums;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.App;

/// <summary>
/// The clean-up at start (and daily): rows older than the configured days go, 0 keeps all.
/// </summary>
public class RetentionTests
{
    [Fact]
    public async Task TheCleanUpDeletesOldTrendsSignalsAndAlarmsAndKeepsEventsAtZeroDays()
    {
        await using var database = await TestDatabase.CreateAsync();
        var connection = database.ConnectionString;
        // The unit and entity exist so that the signal states and alarms can name EntityId 1. The
        // two signal states differ only in TimeOff, and the two alarms only in TimeAck.
        await Sql.ScalarAsync(connection, """
            INSERT INTO system."Unit" ("Id", "Name", "PollingRate", "State", "Type") VALUES (1, 'unit', 1000, 'DEACTIVE', 'UniversalFillingUnit');
            INSERT INTO system."Entity" ("Id", "UnitId", "Name", "Type") VALUES (1, 1, 'entity', 'Pump');
            INSERT INTO system."Trend_Data" ("Time") VALUES (now() - interval '3 days'), (now());
            INSERT INTO system."Event" ("Action", "Time") VALUES (0, now() - interval '3 days');
            INSERT INTO system."EntitySignalState" ("EntityId", "Type", "TimeOn", "TimeOff") VALUES
                (1, 'Alarm', now() - interval '4 days', now() - interval '3 days'), (1, 'Alarm', now() - interval '4 days', now());
            INSERT INTO system."Alarm" ("EntityId", "TimeOn", "TimeOff", "TimeAck") VALUES
                (1, now() - interval '4 days', now() - interval '3 days', now() - interval '3 days'), (1, now() - interval '4 days', now() - interval '3 days', now());
            """);
        using var contentRoot = new TestContentRoot(u =>
        {
            u["Connection"] = connection;
            // DatabaseSettings is replaced as a whole by these four values.
            u["DatabaseSettings"] = new Newtonsoft.Json.Linq.JObject { ["DaysToStoreTrends"] = 1, ["DaysToStoreEvents"] = 0, ["DaysToStoreEntitySignals"] = 1, ["DaysToStoreAlarms"] = 1 };
        });
        await using var factory = new SakuraFactory(contentRoot.Path);
        // The asserts below run without waiting, so the rows are already gone by the time the host
        // has started.
        factory.CreateClient().Dispose();

        // Of the two trend rows, the one 3 days old has been deleted.
        Assert.Equal(1, await Sql.CountAsync(connection, "system.\"Trend_Data\""));
        // At 0 days nothing is deleted, so the 3-day-old event is still there.
        Assert.Equal(1, await Sql.CountAsync(connection, "system.\"Event\" WHERE \"Time\" < now() - interval '2 days'"));
        Assert.Equal(1, await Sql.CountAsync(connection, "system.\"EntitySignalState\""));
        Assert.Equal(1, await Sql.CountAsync(connection, "system.\"Alarm\""));

        // The clean-up is logged with the number of rows it deleted (events are written in batches).
        var until = DateTime.Now.AddSeconds(20);
        string payload;
        // The payload is read as text and is null until the clean-up's event is written; this
        // polls every 500 ms for up to 20 seconds.
        while ((payload = (string)await Sql.ScalarAsync(connection, "SELECT \"Payload\"::text FROM system.\"Event\" WHERE \"Action\" = $1", (int)EventAction.CleanerTrends)) == null && DateTime.Now < until)
        {
            await Task.Delay(500);
        }
        // The formatted description carries the count 1, the single old trend row deleted.
        Assert.Equal("Удалено <b>1</b> записей", EventActionLocale.FormatDescription(EventAction.CleanerTrends, payload));
    }
}
