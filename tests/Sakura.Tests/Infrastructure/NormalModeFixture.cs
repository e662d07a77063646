namespace Sakura.Tests.Infrastructure;

/// <summary>
/// A test class's own database and content root, and the program running on them in normal mode.
/// </summary>
public class NormalModeFixture : IAsyncLifetime
{
    public TestDatabase Database { get; private set; }
    public TestContentRoot ContentRoot { get; private set; }
    public SakuraFactory Factory { get; private set; }

    public async Task InitializeAsync()
    {
        Database = await TestDatabase.CreateAsync();
        ContentRoot = new TestContentRoot(u => u["Connection"] = Database.ConnectionString);
        Factory = new SakuraFactory(ContentRoot.Path);
        Factory.CreateClient().Dispose();
    }

    public async Task DisposeAsync()
    {
        await Factory.DisposeAsync();
        ContentRoot.Dispose();
        await Database.DisposeAsync();
    }
}
