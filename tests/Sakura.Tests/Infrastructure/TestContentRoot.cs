using Newtonsoft.Json.Linq;

namespace Sakura.Tests.Infrastructure;

/// <summary>
/// A content root of its own for one program under test: a copy of the shipped appsettings.json,
/// with the AppSettings changes a test needs. The program writes its settings back here.
/// </summary>
public sealed class TestContentRoot : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("sakura-test-").FullName;

    public TestContentRoot(Action<JObject> changeAppSettings = null)
    {
        var settings = JObject.Parse(File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
        changeAppSettings?.Invoke((JObject)settings["AppSettings"]);
        File.WriteAllText(SettingsFile, settings.ToString());
    }

    public string SettingsFile => System.IO.Path.Combine(Path, "appsettings.json");

    public JObject AppSettings => (JObject)JObject.Parse(File.ReadAllText(SettingsFile))["AppSettings"];

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
