using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Sakura.Core;
using Sakura.Modules.Entity.Enums;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Glossary.Unit.Models;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.Operations;

/// <summary>
/// The operations tests share the program's static open-shift cache, so they run alone, one class
/// after another.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class OperationsCollection
{
    public const string Name = "Operations";
}

/// <summary>
/// Rows the tests stand on that no endpoint of this area makes (devices, glossary rows), written
/// through the program's own context.
/// </summary>
public static class Seed
{
    public static async Task<T> AddAsync<T>(SakuraFactory factory, T item) where T : class
    {
        using var scope = factory.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationContext>();
        context.Add(item);
        await context.SaveChangesAsync();
        return item;
    }

    public static async Task<AsnModel> AsnAsync(SakuraFactory factory, string name, AsnState state = AsnState.Work, string meta = null)
    {
        var unit = await AddAsync(factory, new UnitModel { Name = name, State = UnitState.DEACTIVE, Type = UnitType.UniversalFillingUnit });
        return await AddAsync(factory, new AsnModel { Name = name, UnitId = unit.Id, Type = EntityType.Tzk, State = state, Algorithm = "A", Meta = meta });
    }

    public static async Task UpdateAsync<T>(SakuraFactory factory, T item) where T : class
    {
        using var scope = factory.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationContext>();
        context.Update(item);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Runs a singleton's timer handler now instead of after its interval.
    /// </summary>
    public static void Elapse<T>(SakuraFactory factory)
    {
        var manager = factory.Services.GetRequiredService<T>();
        typeof(T).GetMethod("OnTime", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(manager, [null, null]);
    }

    public static async Task<JToken> GetAsync(HttpClient client, string uri)
    {
        var response = await client.GetAsync(uri);
        Assert.True(response.IsSuccessStatusCode, $"{uri}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }

    public static string Filter(string field, object value, int op = 13) =>
        Uri.EscapeDataString(new JArray(new JObject { ["field"] = field, ["operator"] = op, ["value"] = JToken.FromObject(value) }).ToString());

    /// <summary>
    /// Asks again until the check passes (background batches write a few seconds late).
    /// </summary>
    public static async Task<JToken> WaitAsync(HttpClient client, string uri, Func<JToken, bool> check, int seconds = 15)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (true)
        {
            var result = await GetAsync(client, uri);
            if (check(result))
            {
                return result;
            }
            Assert.True(DateTime.Now < until, $"{uri}: {result}");
            await Task.Delay(250);
        }
    }
}
