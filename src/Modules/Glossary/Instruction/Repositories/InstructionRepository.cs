/*
 * Binds the instruction entity to the shared EF repository over the application context and adds
 * no queries of its own.
 */
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.Instruction.Interfaces;
using Sakura.Modules.Glossary.Instruction.Models;

namespace Sakura.Modules.Glossary.Instruction.Repositories;
public class InstructionRepository : EFAsyncRepository<InstructionModel, ApplicationContext>, IInstructionRepository
{
    public InstructionRepository(ApplicationContext context) : base(context)
    {
    }
}
