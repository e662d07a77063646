/*
 * An instruction glossary entry with a code, a name, explanatory texts and a JSON configuration
 * string, on top of the inherited glossary fields.
 */
namespace Sakura.Modules.Glossary.Instruction.Models;

public class InstructionModel : GlossaryModel
{
  public string Code { get; set; }

  public string Name { get; set; }

  public string Reasons { get; set; }

  public string Effects { get; set; }

  public string OperatorActions { get; set; }

  public string Description { get; set; }

  public string Config { get; set; }
}
