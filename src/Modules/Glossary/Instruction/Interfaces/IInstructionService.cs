/*
 * Service contract for InstructionModel, with all members from IGlossaryService.
 */
using Sakura.Modules.Glossary.Instruction.Models;

namespace Sakura.Modules.Glossary.Instruction.Interfaces
{
    public interface IInstructionService : IGlossaryService<InstructionModel>
    {
    }
}
