/*
 * Describes a glossary symbol: key, name, description, script and attributes, where each attribute
 * has a type, unit, default value and required flag, and may carry a list of key/label data items.
 */
namespace Sakura.Modules.Glossary.Symbol.Models;

public class SymbolModel : GlossaryModel
{
    public string Key { get; set; }
    
    public string Name { get; set; }
    public string Description { get; set; }
    
    public List<SymbolAttribute> Attributes { get; set; }

    public string Script { get; set; }
}

public class SymbolAttribute
{
    public string Key { get; set; }
    public string Label { get; set; }
    public string Type { get; set; }
    public string Unit { get; set; }
    public string Default { get; set; }
    public string Description { get; set; }
    public bool Required { get; set; }

    public SymbolAttributeDataItem[] Data { get; set; }
}

public class SymbolAttributeDataItem
{
    public string Key { get; set; }
    public string Label { get; set; }
}
