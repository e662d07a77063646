namespace Sakura.Tests.Field;

/// <summary>
/// The configuration of one controller (unit) on the device stand-in, with its loading arm (Tzk),
/// additive dispenser, safety interlock (PAZ) and switch, in the form of init.json. The register
/// map is the stand-in's (stubs/ModbusDevice/Program.cs).
/// </summary>
public static class FieldConfig
{
    /// <summary>
    /// Tests use these names as keys to look up entity ids, and the same names are written into
    /// init.json.
    /// </summary>
    public const string AsnName = "ASN 1", AdditiveName = "Additive 1", PazName = "PAZ 1", SwitchName = "Switch 1";

    /// <summary>
    /// A settings template with three register placeholders. The hash and trigger blocks are one
    /// register each, and params takes two registers holding k as a Float4 with a default of 1.5.
    /// </summary>
    private const string Settings = """
        {"data": {"params": {"k": 1.5}}, "meta": [
          {"name": "hash", "usedFor": 0, "offsetBlocks": [{0}], "sizeBlock": 1},
          {"name": "trigger", "usedFor": 0, "offsetBlocks": [{1}], "sizeBlock": 1},
          {"name": "params", "offsetBlocks": [{2}], "sizeBlock": 2, "attributes": [{"name": "k", "type": "Float4", "offset": 0}]}]}
        """;

    /// <summary>
    /// {0} becomes the hash register, {1} the next one, and {2} the params block, two past the hash
    /// except at 400 where it is ten past. For example, 710 gives 710, 711, 712, while 400 gives
    /// 400, 401, 410. Replace is used instead of string.Format because the template's other braces
    /// are JSON.
    /// </summary>
    public static string SettingsAt(int hash) => Settings.Replace("{0}", $"{hash}").Replace("{1}", $"{hash + 1}").Replace("{2}", $"{hash + (hash == 400 ? 10 : 2)}");

    /// <summary>
    /// The controller's connection settings, plus its info group at register 500 with
    /// currentTimestamp at 503, and the clock sync block at 506. The port is the only interpolated
    /// value.
    /// </summary>
    public static string Unit(int port) => $$$"""
        {"setting": {"data": {"common": {"connectionType": 0, "modbusId": 1, "readTimeout": 1000, "writeTimeout": 1000, "readFunction": 0,
            "maxPacketReadSize": 100, "ipAddress": "127.0.0.1", "port": {{{port}}} } } },
         "meta": {"mappingTable": {"info": {"offset": 500, "size": 5, "cycleCount": 0, "communicationStatus": 1, "equipmentStatus": 2, "currentTimestamp": 3},
            "syncDateByTimestamp": {"offset": 506, "size": 2} } } }
        """;

    /// <summary>
    /// Five entities. Id 1 is the controller: its setting and meta are cut from Unit(port), and it
    /// lists 2 to 5 as children. ASN 2 names the additive 3 as its additive child, and the additive
    /// names ASN 2 back through asnId. The ASN, additive and PAZ keep their settings at hash
    /// registers 400, 710 and 850. The switch has no settings, maps info to 900 and 901 and control
    /// to 910, and its io bit 0 carries the Warning description that the journal shows as its
    /// message.
    /// </summary>
    public static string InitJson(int port) => $$$"""
        {"entities": [
          {"id": 1, "type": "Controller", "attributes": {"name": "Unit 1"},
           "setting": {{{Part(Unit(port), "setting")}}}, "meta": {{{Part(Unit(port), "meta")}}},
           "children": [{"id": 2}, {"id": 3}, {"id": 4}, {"id": 5}]},
          {"id": 2, "type": "Tzk", "attributes": {"name": "{{{AsnName}}}", "serialNumber": "SN-1"}, "children": [{"id": 3, "as": "additive"}],
           "setting": {{{SettingsAt(400)}}},
           "meta": {"attributes": {"info": [{"name": "currentState", "type": "BitField", "storageType": "UInt2",
                "data": [{"key": 6, "label": "Filling", "historyMode": {"category": "Info", "description": "Filling"}}]}]},
             "algorithms": [{"label": "ByVolumeDose"}, {"label": "ByMassDose"}], "errorCodes": {},
             "mappingTable": {
               "control": {"offset": 0, "size": 10, "cycleCount": 0, "sourceCommand": 1, "command": 2, "algorithm": 3, "dose": 4, "additiveDose": 6, "manualControl": 8, "additionalCommand": 9},
               "archiveControl": {"offset": 20, "size": 4, "requestOperation": 0, "requestError": 2},
               "info": {"offset": 100, "size": 43, "sumVolume": 0, "sumMass": 4, "calibrationFactor": 8, "volumeFlow": 12, "massFlow": 14, "density": 16,
                 "temperature": 18, "pressure": 20, "currVolume": 22, "currMass": 24, "currDose": 26, "lastOperationNumber": 28, "state": 30, "currentState": 31,
                 "source": 32, "algorithm": 33, "operationType": 34, "numberOfLastEvent": 35, "errorCode": 37, "errorHistory1": 38, "errorHistory2": 39,
                 "errorHistory3": 40, "errorHistory4": 41, "errorHistory5": 42},
               "additionalInfo": {"offset": 150, "size": 36, "signals": 0, "signalsState": 2, "signalsDisable": 4, "signalMaskPermissions": 6, "signalMaskProhibitions": 8,
                 "signalMaskInterrupts": 10, "signalErrors": 12, "signalWarnings": 14, "signalQuality": 16, "signalQualityError": 18, "measQuality": 20,
                 "measQualityError": 21, "externalErrors": 22, "externalWarnings": 26, "blocks": 30, "blocksWarnings": 31, "interrupts": 32,
                 "interruptsWarnings": 33, "outputs": 34, "internalProhibitions": 35},
               "operationInfo": {{{Operation(200)}}},
               "archiveOperationInfo": {{{Operation(300)}}},
               "sourceControlInfo": {"offset": 250, "size": 4, "available": 0, "state": 1, "request": 2, "source": 3} } } },
          {"id": 3, "type": "Additive", "attributes": {"name": "{{{AdditiveName}}}", "asnId": "2"},
           "setting": {{{SettingsAt(710)}}},
           "meta": {"attributes": {}, "mappingTable": {
               "control": {"offset": 600, "size": 10, "cycleCount": 0, "sourceCommand": 1, "mode": 2, "command": 3, "dose": 4, "speed": 6, "concentration": 8},
               "info": {"offset": 610, "size": 40, "state": 0, "currentState": 1, "mode": 2, "source": 3, "currentErrorCode": 4, "lastErrorCode": 5,
                 "lastOperationNumber": 6, "lastEventNumber": 8, "currDose": 10, "currSetSpeed": 12, "currConcentration": 14, "virtualVolume": 16,
                 "currVolume": 18, "currMass": 20, "sumVolume": 22, "sumMass": 26, "volumeFlow": 30, "massFlow": 32, "density": 34, "temperature": 36, "calibrationFactor": 38},
               "additionalInfo": {"offset": 650, "size": 10, "externalErrors": 0, "externalWarnings": 2, "measQuality": 4, "measQualityError": 5, "inputState": 6,
                 "inputQuality": 7, "inputQualityError": 8, "interrupts": 9, "interruptsWarnings": 9, "blocks": 9, "blocksWarning": 9, "outputs": 9},
               "operationInfo": {"offset": 660, "size": 40, "numberOfOperation": 0, "numberOfDispenser": 2, "timeStart": 3, "timeFinish": 5, "startSumVolume": 7,
                 "startSumMass": 11, "dose": 15, "volume": 17, "mass": 19, "meanTemperature": 21, "lastTemperature": 23, "meanDensity": 25, "lastDensity": 27,
                 "unitNumber": 29, "mode": 30, "source": 31, "checkSum": 32},
               "sourceControlInfo": {"offset": 700, "size": 4, "available": 0, "state": 1, "request": 2, "source": 3} } } },
          {"id": 4, "type": "Paz", "attributes": {"name": "{{{PazName}}}"},
           "setting": {{{SettingsAt(850)}}},
           "meta": {"attributes": {}, "mappingTable": {
               "control": {"offset": 800, "size": 3, "cycleCount": 0, "sourceCommand": 1, "command": 2},
               "info": {"offset": 810, "size": 3, "state": 0, "blocks": 1, "errorCode": 2},
               "valveInfo": {"offset": 813, "size": 8, "mode": 0, "status": 1, "error": 2, "state": 3, "position": 4, "positionSp": 6},
               "blockInfo": {"offset": 821, "size": 16, "state1": 0, "state2": 1, "state3": 2, "state4": 3, "state5": 4, "state6": 5, "state7": 6, "state8": 7,
                 "state9": 8, "state10": 9, "state11": 10, "state12": 11, "state13": 12, "state14": 13, "state15": 14, "state16": 15},
               "sourceControlInfo": {"offset": 837, "size": 4, "available": 0, "state": 1, "request": 2, "source": 3} } } },
          {"id": 5, "type": "Switch", "attributes": {"name": "{{{SwitchName}}}"},
           "meta": {"attributes": {"info": [
                 {"name": "io", "type": "BitField", "storageType": "UInt2",
                  "data": [{"key": 0, "label": "Closed", "historyMode": {"category": "Warning", "description": "Switch closed"}}]},
                 {"name": "sp", "type": "UInt2", "storageType": "UInt2"}]},
             "mappingTable": {"info": {"offset": 900, "size": 2, "io": 0, "sp": 1}, "control": {"offset": 910, "size": 2, "command": 0, "select": 1} } } }
        ]}
        """;

    /// <summary>
    /// One operation record layout of 40 registers. The ASN uses it twice: at 200 for operationInfo
    /// and at 300 for archiveOperationInfo.
    /// </summary>
    private static string Operation(int offset) => $$$"""
        {"offset": {{{offset}}}, "size": 40, "numberOfOperation": 0, "additiveOperation": 2, "timeStart": 4, "timeFinish": 6, "startSumVolume": 8, "startSumMass": 12,
         "dose": 16, "volume": 18, "mass": 20, "meanTemperature": 22, "lastTemperature": 24, "meanDensity": 26, "lastDensity": 28, "unitNumber": 30,
         "typeOfOperation": 31, "optionalAttributes": 32, "source": 33, "algorithm": 34, "checkSum": 35}
        """;

    /// <summary>
    /// Parses the document and returns the named top-level property as JSON text, ready to splice
    /// into a larger string; the property must exist.
    /// </summary>
    private static string Part(string json, string name) => Newtonsoft.Json.Linq.JObject.Parse(json)[name]!.ToString();
}
