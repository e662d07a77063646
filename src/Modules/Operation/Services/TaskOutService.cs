/*
 * Manages the tasks issued to an ASN during an operator shift. CreateTask closes every task still
 * open for the ASN and opens a new one tied to the current shift. CloseTask later finds the newest
 * open task of that shift that matches a saved operation, attaches the operation and applies the
 * task's limit. Both depend on ShiftManager reporting an open shift, but CreateTask throws when
 * the shift is closed, while CloseTask just returns null.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Common.Models;
using Sakura.Core.Exceptions;
using Sakura.Core.Unit;
using Sakura.Core.Unit.Common.Models;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Glossary.Partner.Interfaces;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Modules.Operation.Models;
using Sakura.Modules.Shift.Managers;

namespace Sakura.Modules.Operation.Services;

public class TaskOutService : ITaskOutService
{
    private readonly ShiftManager _shiftManager;
    private readonly ILimitService limitService;
    private readonly ITaskOutRepository _taskOutRepository;

    public TaskOutService(ShiftManager shiftManager,
        ILimitService limitService, ITaskOutRepository taskOutRepository)
    {
        _shiftManager = shiftManager;
        this.limitService = limitService;
        _taskOutRepository = taskOutRepository;
    }

    public async Task<TaskOutModel> CreateTask(AsnModel asn, AsnFillingTask asnFillingTask)
    {
        if (!_shiftManager.IsOperatorShiftOpen)
        {
            throw new OperatorShiftNotOpenException();
        }

        // Open tasks are those with no ClosedAt. They are closed one by one, whichever shift
        // opened them, so older tasks do not stay open beside the new one.
        var openTasks = await _taskOutRepository.GetAsync(u => u.ClosedAt == null && u.AsnId == asn.Id);
        if (openTasks.Any())
        {
            foreach (var openTask in openTasks)
            {
                openTask.ClosedAt = DateTime.Now;

                await _taskOutRepository.UpdateAsync(openTask);
            }
        }

        // A missing dose is stored as 0. The task is read back by id, so the caller gets it as the
        // repository loads it rather than the instance just inserted.
        var task = await _taskOutRepository.CreateAsync(new TaskOutModel
        {
            AsnId = asn.Id,
            Dose = asnFillingTask.Dose.GetValueOrDefault(),
            Type = asnFillingTask.TypeOfOperation,
            Algorithm = asnFillingTask.Algorithm,
            CreatedAt = DateTime.Now,
            SessionId = _shiftManager.OperatorShift.Id,
            FuelTypeId = asn.FuelTypeId,
            LimitId = asnFillingTask.LimitId,
            CarId = asnFillingTask.CarId,
            DriverId = asnFillingTask.DriverId,
        });

        return await _taskOutRepository.GetAsync(task.Id);
    }

    public async Task<TaskOutModel> CloseTask(OperationModel operation)
    {
        if (!_shiftManager.IsOperatorShiftOpen || operation.SourceControl != ControlSource.SAKURA)
        {
            return null;
        }

        // Ordering by Id and taking the last match picks the newest task. The dose must be exactly
        // equal: a task for 50 matches an operation of 50 but not one of 49.99.
        var openTaskOut = await _taskOutRepository.GetAsQueryable().OrderBy(u => u.Id)
            .LastOrDefaultAsync(u => u.ClosedAt == null
                                     && u.SessionId == _shiftManager.OperatorShift.Id
                                     && u.AsnId == operation.AsnId
                                     && u.Type == operation.Type
                                     && u.Algorithm == operation.Algorithm
                                     && u.Dose.Equals(operation.Dose));

        if (openTaskOut == null)
        {
            return null;
        }

        openTaskOut.OperationId = operation.Id;
        openTaskOut.Operation = operation;
        openTaskOut.ClosedAt = DateTime.Now;

        // The limit is applied after the operation and ClosedAt are set, and before the task is
        // saved.
        if (openTaskOut.LimitId.HasValue)
        {
            await limitService.FixedVolume(openTaskOut);
        }

        return await _taskOutRepository.UpdateAsync(openTaskOut);
    }
}
