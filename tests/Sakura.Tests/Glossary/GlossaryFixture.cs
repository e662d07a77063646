using Newtonsoft.Json.Linq;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.Glossary;

/// <summary>
/// The program on a database of its own whose filling settings name document type 1, with one
/// signed-in user per role the glossary endpoints ask for.
/// </summary>
public class GlossaryFixture : NormalModeFixture
{
    public HttpClient Operator { get; private set; }
    public HttpClient Administrator { get; private set; }
    public HttpClient Storekeeper { get; private set; }

    protected override void ChangeAppSettings(JObject appSettings)
    {
        appSettings["FillingSettings"]["DocumentTypeIds"] = new JArray(1);
    }

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        Operator = await Factory.CreateUserClientAsync("operator", "operator1", UserRole.Operator);
        Administrator = await Factory.CreateUserClientAsync("administrator", "administrator1", UserRole.Administrator);
        Storekeeper = await Factory.CreateUserClientAsync("storekeeper", "storekeeper1", UserRole.Storekeeper);
    }

    /// <summary>
    /// Sends a request with a JSON body (if any) and gives the status and the answer (parsed when
    /// it is JSON).
    /// </summary>
    public static async Task<(int Status, JToken Body)> SendAsync(HttpClient client, HttpMethod method, string url, object body = null)
    {
        using var request = new HttpRequestMessage(method, url) { Content = body == null ? null : SakuraFactory.Json(body) };
        using var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        try
        {
            return ((int)response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
        }
        catch (Newtonsoft.Json.JsonReaderException)
        {
            return ((int)response.StatusCode, text);
        }
    }

    /// <summary>
    /// The newest event of the log, as the user sees it, that matches; waiting up to the timeout
    /// for it (events written through EventManager are stored in batches every 10 s).
    /// </summary>
    public async Task<JToken> EventAsync(Func<JToken, bool> match, int timeoutSeconds = 0)
    {
        var until = DateTime.Now.AddSeconds(timeoutSeconds);
        while (true)
        {
            var (_, page) = await SendAsync(Operator, HttpMethod.Get, "/api/event?page=0&size=1000&orderBy=Id&direction=desc");
            var found = page["content"].FirstOrDefault(match);
            if (found != null || DateTime.Now > until)
            {
                return found;
            }
            await Task.Delay(500);
        }
    }
}
