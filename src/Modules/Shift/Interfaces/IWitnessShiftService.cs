/*
 * Extends shift opening and closing with a witness payload DTO and the verification models of
 * written-off operations.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Core.Domain.Models;
using Sakura.Core.Dto;

namespace Sakura.Modules.Shift.Interfaces;

public interface IWitnessShiftService : IShiftService
{
    Task<WitnessShiftDto> GetPayload();
    Task<IEnumerable<OperationVerificationModel>> OperationWrittenOff();
}
