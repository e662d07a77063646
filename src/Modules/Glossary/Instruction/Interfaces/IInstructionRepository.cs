/*
 * Repository contract for InstructionModel, adding no members to IAsyncRepository.
 */
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.Instruction.Models;

namespace Sakura.Modules.Glossary.Instruction.Interfaces
{
    public interface IInstructionRepository : IAsyncRepository<InstructionModel>
    {
    }
}
