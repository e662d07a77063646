using Microsoft.EntityFrameworkCore;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Shift.Interfaces;
using Sakura.Modules.Shift.Models;
using Sakura.Modules.Trend.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sakura.Modules.Shift.Managers;
/// <summary>
/// Keeps the open shifts in memory and writes openings and closings through the repository.
/// </summary>
public class ShiftManager
{
    /// <summary>
    /// Static, so shared by every scoped instance. It holds open shifts between SyncAsync calls.
    /// </summary>
    static ConcurrentBag<ShiftModel> cache = new();

    IShiftRepository shiftRepository;

    /// <summary>
    /// все открытые смены
    /// </summary>
    public List<ShiftModel> OpenShifts => cache.ToList();
    /// <summary>
    /// Смена оператора
    /// </summary>
    public ShiftModel OperatorShift => cache.FirstOrDefault(u => u.Type == UserRole.Operator);
    /// <summary>
    /// Смена свидетеля
    /// </summary>
    public ShiftModel WitnessShift => cache.FirstOrDefault(u => u.Type == UserRole.Witness);
    /// <summary>
    /// Открыта ли смена оператора
    /// </summary>
    public bool IsOperatorShiftOpen => OperatorShift != null;
    /// <summary>
    /// Открыта ли смена свидетеля
    /// </summary>
    public bool IsWitnessShiftOpen => WitnessShift != null;

    public ShiftManager(
        IShiftRepository shiftRepository
        )
    {
        this.shiftRepository = shiftRepository;
    }
    /// <summary>
    /// синхронизация
    /// </summary>
    /// <returns></returns>
    public async Task SyncAsync()
    {
        // Rebuilds the cache from the repository, dropping whatever was cached before.
        cache.Clear();
        var openShifts =await shiftRepository.GetOpenShift();
        foreach (var shift in openShifts)
        {
            cache.Add(shift);
        }
    }
    /// <summary>
    /// открытие смены
    /// </summary>
    /// <param name="shift"></param>
    /// <returns></returns>
    public async Task<ShiftModel> OpenShift(ShiftModel shift)
    {
        await shiftRepository.OpenAsync(shift);
        // Reloads the saved row by the Id the repository assigned. The cached object is this
        // reloaded one, not the caller's.
        shift = await shiftRepository.GetAsQueryable().FirstOrDefaultAsync(u => u.Id == shift.Id);
        lock (cache) cache.Add(shift);
        return shift;
    }
    /// <summary>
    /// Закрытие смены
    /// </summary>
    /// <param name="shift"></param>
    /// <returns></returns>
    public async Task<ShiftModel> CloseShift(ShiftModel shift)
    {
        // EndTime is set on the passed object itself. When it came from OperatorShift or
        // WitnessShift, that is the cached instance.
        shift.EndTime = DateTimeOffset.Now;
        await shiftRepository.CloseAsync(shift);
        // ConcurrentBag cannot remove one item, so the bag is refilled with every shift except
        // this Id, under the lock an opening adds under, so no shift opened meanwhile is lost.
        lock (cache)
        {
            var remaining = cache.Where(u => u.Id != shift.Id).ToList();
            cache.Clear();
            foreach (var item in remaining)
            {
                cache.Add(item);
            }
        }
        return shift;
    }
}
