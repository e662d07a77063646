/*
 * EF Core repository for verification rows. Every read goes through GetAsQueryable, which
 * eager-loads the operation with its Asn and both shifts with their users.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Domain.Models;

namespace Sakura.Core.Domain.Repositories;

public class OperationVerificationRepository : EFAsyncRepository<OperationVerificationModel, ApplicationContext>, IOperationVerificationRepository
{
    public OperationVerificationRepository(ApplicationContext context) : base(context)
    {
    }

    public IQueryable<OperationVerificationModel> GetAsQueryable()
    {
        return context.OperationVerification.Include(u => u.Operation).ThenInclude(u => u.Asn)
            .Include(u => u.OperatorShift).ThenInclude(u => u.User)
            .Include(u => u.WitnessShift).ThenInclude(u => u.User);
    }

    public async Task<OperationVerificationModel> CreateAsync(OperationVerificationModel operation)
    {
        context.OperationVerification.Add(operation);

        // Marking the referenced operation Unchanged makes SaveChanges insert only the
        // verification row, not a second copy of the attached operation.
        context.Entry(operation.Operation).State = EntityState.Unchanged;

        await context.SaveChangesAsync();

        return operation;
    }

    public async Task<OperationVerificationModel> GetAsync(long id)
    {
        // Returns null when no row has this id.
        return await GetAsQueryable().FirstOrDefaultAsync(u => u.Id == id);
    }

    public async Task<List<OperationVerificationModel>> GetForShift(int shiftId)
    {
        // Matches on the witness shift only; rows where the shift is only the operator's are not
        // returned.
        return await GetAsQueryable().Where(u => u.WitnessShiftId == shiftId).ToListAsync();
    }
}
