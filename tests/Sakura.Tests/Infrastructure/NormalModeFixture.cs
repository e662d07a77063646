using Newtonsoft.Json.Linq;

namespace Sakura.Tests.Infrastructure;

/// <summary>
/// A test class's own database and content root, and the program running on them in normal mode.
/// </summary>
public class NormalModeFixture : IAsyncLifetime
{
    public TestDatabase Database { get; private set; }
    public TestContentRoot ContentRoot { get; private set; }
    public SakuraFactory Factory { get; private set; }

    public virtual async Task InitializeAsync()
    {
        Database = await TestDatabase.CreateAsync();
        ContentRoot = new TestContentRoot(u =>
        {
            u["Connection"] = Database.ConnectionString;
            ChangeAppSettings(u);
        });
        Factory = new SakuraFactory(ContentRoot.Path);
        Factory.CreateClient().Dispose();
    }

    /// <summary>
    /// The settings a test class needs beside the connection.
    /// </summary>
    protected virtual void ChangeAppSettings(JObject appSettings)
    {
    }

    public async Task DisposeAsync()
    {
        await Factory.DisposeAsync();
        ContentRoot.Dispose();
        await Database.DisposeAsync();
    }
}
