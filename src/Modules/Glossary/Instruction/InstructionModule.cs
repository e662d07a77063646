/*
 * Registers the instruction service and repository per scope and maps the entity to the
 * Instruction table in the glossary schema.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Modules.Glossary.Instruction.Interfaces;
using Sakura.Modules.Glossary.Instruction.Models;
using Sakura.Modules.Glossary.Instruction.Repositories;
using Sakura.Modules.Glossary.Instruction.Services;

namespace Sakura.Modules.Glossary.Instruction;

public class InstructionModule : IModule
{
  public void RegisterModule(IServiceCollection builder)
  {
    builder.AddScoped<IInstructionService, InstructionService>();
    builder.AddScoped<IInstructionRepository, InstructionRepository>();
  }

  public void SetupContext(ModelBuilder builder)
  {
    builder.Entity<InstructionModel>().ToTable("Instruction", "glossary");
    builder.Entity<InstructionModel>()
      .HasQueryFilter(u => u.Deleted == null);
    // Config is stored in a json column, and the service fills a missing value with an empty JSON
    // object.
    builder.Entity<InstructionModel>().Property(u => u.Config).HasColumnType("json");
  }

}
