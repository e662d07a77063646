/*
 * Tests the first start in normal mode against a database made from the default dump. On that
 * start the host seeds fixed rows and imports init.json from the content root, deleting the file
 * afterwards. A second start on the same database and content root must neither seed nor import
 * again, and it leaves a freshly written init.json in place. Both starts are checked with the same
 * exact row counts, so any duplicate row makes the test fail. InitJson holds one controller with
 * one child loading arm, linked through Children by Id.
 */
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.App;

/// <summary>
/// The start in normal mode: seeding and the one-time init.json import.
/// </summary>
public class NormalStartTests
{
    // A controller and its loading arm, pointed at a device stand-in's address (none needs to run).
    private const string InitJson = """
        {"Entities":[
          {"Id":1,"Type":"Controller","Attributes":{"name":"Loading unit 1"},
           "Setting":{"Data":{"common":{"connectionType":0,"modbusId":1,"readTimeout":1000,"writeTimeout":1000,"readFunction":0,"maxPacketReadSize":100,"ipAddress":"127.0.0.1","port":5020}}},
           "Meta":{"MappingTable":{"Info":{"Offset":500,"Size":5,"CycleCount":0,"CommunicationStatus":1,"EquipmentStatus":2,"CurrentTimestamp":3}}},
           "Children":[{"Id":2}]},
          {"Id":2,"Type":"Tzk","Attributes":{"name":"ASN 1"},
           "Setting":{"Data":{"params":{"k":1.0}},"Meta":[{"name":"hash","usedFor":0,"offsetBlocks":[400],"sizeBlock":1},{"name":"trigger","usedFor":0,"offsetBlocks":[401],"sizeBlock":1},
             {"name":"params","offsetBlocks":[410],"sizeBlock":2,"attributes":[{"name":"k","type":"Float4","offset":0}]}]},
           "Meta":{"Attributes":{},"Algorithms":[{"Label":"ByVolumeDose"}],"ErrorCodes":{},"MappingTable":{
             "Control":{"Offset":0,"Size":10,"CycleCount":0,"SourceCommand":1,"Command":2,"Algorithm":3,"Dose":4,"AdditiveDose":6,"ManualControl":8,"AdditionalCommand":9},
             "ArchiveControl":{"Offset":20,"Size":4,"RequestOperation":0,"RequestError":2},
             "Info":{"Offset":100,"Size":43,"SumVolume":0,"SumMass":4,"CalibrationFactor":8,"VolumeFlow":12,"MassFlow":14,"Density":16,"Temperature":18,"Pressure":20,"CurrVolume":22,"CurrMass":24,"CurrDose":26,
               "LastOperationNumber":28,"State":30,"CurrentState":31,"Source":32,"Algorithm":33,"OperationType":34,"NumberOfLastEvent":35,"ErrorCode":37,"ErrorHistory1":38,"ErrorHistory2":39,"ErrorHistory3":40,"ErrorHistory4":41,"ErrorHistory5":42},
             "AdditionalInfo":{"Offset":150,"Size":36},"OperationInfo":{"Offset":200,"Size":40},"ArchiveOperationInfo":{"Offset":300,"Size":40},
             "SourceControlInfo":{"Offset":250,"Size":4,"Available":0,"State":1,"Request":2,"Source":3}}}}]}
        """;

    [Fact]
    public async Task TheFirstStartSeedsAndImportsInitJsonOnce()
    {
        await using var database = await TestDatabase.CreateAsync();
        using var contentRoot = new TestContentRoot(u => u["Connection"] = database.ConnectionString);
        // init.json is read from the content root when the host starts.
        var initJson = Path.Combine(contentRoot.Path, "init.json");
        await File.WriteAllTextAsync(initJson, InitJson);

        // Disposing the factory at the end of the block stops the host before the assertions and
        // before the second start.
        await using (var factory = new SakuraFactory(contentRoot.Path))
        {
            // Creating a client starts the host; the client is not used.
            factory.CreateClient().Dispose();
        }

        // Exact counts: 12 report templates and 6 alarm priorities come from seeding, one unit and
        // one ASN from the import. Any second seeding or import would raise them.
        async Task AssertSeededOnce()
        {
            Assert.Equal(1, await Sql.CountAsync(database.ConnectionString, "system.\"User\" WHERE \"Name\" = 'admin'"));
            Assert.Equal(12, await Sql.CountAsync(database.ConnectionString, "glossary.\"TemplateReport\""));
            Assert.Equal(6, await Sql.CountAsync(database.ConnectionString, "glossary.\"AlarmPriority\""));
            Assert.Equal(1, await Sql.CountAsync(database.ConnectionString, "system.\"Unit\" WHERE \"Name\" = 'Loading unit 1'"));
            // The join on Id checks that the imported ASN entity has its row in system."Asn" under
            // the same key.
            Assert.Equal(1, await Sql.CountAsync(database.ConnectionString, "system.\"Entity\" e JOIN system.\"Asn\" a ON a.\"Id\" = e.\"Id\" WHERE e.\"Name\" = 'ASN 1'"));
        }
        await AssertSeededOnce();
        // A successful import removes the file.
        Assert.False(File.Exists(initJson));
        // The imported unit is not started: it stays DEACTIVE until a user starts it.
        Assert.Equal(1, await Sql.CountAsync(database.ConnectionString, "system.\"Unit\" WHERE \"State\" = 'DEACTIVE'"));

        // A second start seeds and imports nothing again, and the file stays.
        await File.WriteAllTextAsync(initJson, InitJson);
        // The second start uses the same content root and therefore the same database.
        await using (var factory = new SakuraFactory(contentRoot.Path))
        {
            factory.CreateClient().Dispose();
        }
        await AssertSeededOnce();
        // The file still being there shows that this start did not import it.
        Assert.True(File.Exists(initJson));
    }
}
