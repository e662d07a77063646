/*
 * Exposes authenticated HTTP endpoints for instruction glossary entries. Listing and single reads
 * come from the repository, while create, import, update and delete go through the service, which
 * validates input and records events.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Sakura.Modules.Glossary.Instruction.Interfaces;
using Sakura.Modules.Glossary.Instruction.Models;

namespace Sakura.Modules.Glossary.Instruction.Controllers;
[Route("api/[controller]")]
[ApiController]
public class InstructionController : ControllerBase
{
  private readonly IInstructionService _instructionService;
  private readonly IInstructionRepository _instructionRepository;

  public InstructionController(IInstructionService instructionService,
    IInstructionRepository instructionRepository)
  {
    _instructionService = instructionService;
    _instructionRepository = instructionRepository;
  }

  [HttpGet]
  [Authorize]
  public async Task<IEnumerable<InstructionModel>> Get()
  {
    // Actual instructions are listed first, each group sorted by Code. EF Core's query filter for
    // this entity leaves out rows whose Deleted is set.
    var filter = _instructionRepository.GetAsQueryable().OrderByDescending(u => u.IsActual).ThenBy(u => u.Code);
    return await filter.ToListAsync();
  }

  [HttpGet("{id}")]
  [Authorize]
  public async Task<InstructionModel> Get(int id)
  {
    return await _instructionRepository.GetAsync(id);
  }

  [HttpPost]
  [Authorize]
  public async Task<InstructionModel> Post([FromBody] InstructionModel instruction)
  {
    return await _instructionService.CreateAsync(instruction);
  }

  [HttpPost("import")]
  [Authorize]
  public async Task<List<InstructionModel>> Import([FromBody] List<InstructionModel> items)
  {
    // The whole list goes to the service in one call, and the service creates the items one at a
    // time.
    return await _instructionService.ImportAsync(items);
  }

  [HttpPut("{id}")]
  [Authorize]
  public async Task<InstructionModel> Put(int id, [FromBody] InstructionModel instruction)
  {
    return await _instructionService.UpdateAsync(id, instruction);
  }

  [HttpDelete("{id}")]
  [Authorize]
  public async Task<InstructionModel> Delete(int id)
  {
    // The service performs a soft delete and returns the row with its Deleted stamp.
    return await _instructionService.DeleteAsync(id);
  }

}
