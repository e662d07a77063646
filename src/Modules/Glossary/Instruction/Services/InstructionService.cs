/*
 * Creates, imports, updates and soft-deletes instruction glossary entries. Each write validates
 * its input and keeps Code unique, then persists through the repository. After that it records an
 * event carrying the saved entity, so the event sees the final Id and values.
 */
using Sakura.Core.Domain.Repositories;
using Sakura.Core.Exceptions;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Glossary.Instruction.Interfaces;
using Sakura.Modules.Glossary.Instruction.Models;

namespace Sakura.Modules.Glossary.Instruction.Services;
public class InstructionService : IInstructionService, IGlossaryService<InstructionModel>
{
  private readonly IInstructionRepository _instructionRepository;
  private readonly IEventService _eventService;

  public InstructionService(IInstructionRepository instructionRepository, IEventService eventService)
  {
    _instructionRepository = instructionRepository;
    _eventService = eventService;
  }

  public async Task<InstructionModel> CreateAsync(InstructionModel data)
  {
    if (data == null)
    {
      throw new ArgumentNullException(nameof(data));
    }

    // Code and Name are required on both create and update, and an empty string is rejected the
    // same way as null.
    if (string.IsNullOrEmpty(data.Code)) throw new ArgumentException(nameof(data.Code));
    if (string.IsNullOrEmpty(data.Name)) throw new ArgumentException(nameof(data.Name));


    // Any existing instruction with the same Code makes the request fail with
    // ObjectNotUniqueException.
    var existCode = await _instructionRepository.GetAsync(u => u.Code == data.Code);
    if (existCode.Any())
    {
      throw new ObjectNotUniqueException();
    }


    // Only the listed fields are copied, so any Id, Updated or Deleted value sent by the client is
    // ignored.
    var item = new InstructionModel()
    {
      ExternalId = data.ExternalId,
      IntegrationId = data.IntegrationId,
      Code = data.Code,
      Name = data.Name,
      Reasons = data.Reasons,
      Effects = data.Effects,
      OperatorActions = data.OperatorActions,
      Description = data.Description
    };

    item.Config = data.Config ?? "{}";
    item.IsActual = data.IsActual;
    item.Created = DateTimeOffset.Now;
    // Synchronized is kept only for items tied to an external source. When ExternalId is null, it
    // is dropped even if the request supplies it.
    item.Synchronized = data.ExternalId == null ? null : data.Synchronized;

    item = await _instructionRepository.CreateAsync(item);

    await _eventService.AddAsync(EventAction.AddInstruction, item.Id, item);

    return item;
  }

  public async Task<List<InstructionModel>> ImportAsync(List<InstructionModel> data)
  {
    var result = new List<InstructionModel>();
    // Items are created one by one in list order. The first invalid or duplicate item throws and
    // ends the import without returning a list.
    foreach (var item in data)
    {
      var createdItem = await CreateAsync(item);
      result.Add(createdItem);
    }

    return result;
  }

  public async Task<InstructionModel> UpdateAsync(int id, InstructionModel data)
  {
    if (data == null)
    {
      throw new ArgumentNullException(nameof(data));
    }

    if (string.IsNullOrEmpty(data.Code)) throw new ArgumentException(nameof(data.Code));
    if (string.IsNullOrEmpty(data.Name)) throw new ArgumentException(nameof(data.Name));

    var item = await _instructionRepository.GetAsync(id);
    if (item == null)
    {
      throw new ObjectNotFoundException();
    }


    // The item being updated is excluded, so keeping its own Code is not a conflict.
    var existCode = await _instructionRepository.GetAsync(u => u.Code == data.Code && u.Id != id);
    if (existCode.Any())
    {
      throw new ObjectNotUniqueException();
    }

    // Config, ExternalId and IntegrationId keep their stored values.
    item.Code = data.Code;
    item.Name = data.Name;
    item.Reasons = data.Reasons;
    item.Effects = data.Effects;
    item.OperatorActions = data.OperatorActions;
    item.Description = data.Description;
    item.IsActual = data.IsActual;
    item.Updated = DateTimeOffset.Now;
    // This checks the stored ExternalId, not the incoming one. For example, a stored null clears
    // Synchronized whatever the request sends.
    item.Synchronized = item.ExternalId == null ? null : data.Synchronized;

    item = await _instructionRepository.UpdateAsync(item);
    
    await _eventService.AddAsync(EventAction.UpdateInstruction, item.Id, item);

    return item;
  }

  public async Task<InstructionModel> DeleteAsync(int id, bool force = false)
  {
    var item = await _instructionRepository.GetAsync(id);
    if (item == null)
    {
      throw new ObjectNotFoundException();
    }

    // The row stays in the table, but the module's query filter hides it from later queries.
    item.Deleted = DateTimeOffset.Now;

    item = await _instructionRepository.UpdateAsync(item);

    await _eventService.AddAsync(EventAction.DeleteInstruction, item.Id, item);

    return item;
  }
}
