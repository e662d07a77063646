/*
 * Manages fuel volume limits: raising totals, toggling and soft-deleting them for the API, and
 * reserving and settling volume for dispensing tasks. Reservation adds the requested volume to
 * CurrentVolume only if the limit is active and has enough room left. Settlement then corrects
 * CurrentVolume by the difference between the reserved dose and the volume actually dispensed.
 * Only the API-facing methods record events; reservation and settlement only log.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Sakura.Core.Exceptions;
using Sakura.Modules.Glossary.Partner.Interfaces;
using Sakura.Modules.Glossary.Partner.Models;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Operation.Models;

namespace Sakura.Modules.Glossary.Partner.Services
{
    public class LimitService : ILimitService
    {
        private ILimitRepository limitRepository;
        private IEventService eventService;
        private ILogger<LimitService> logger;

        public LimitService(
        ILimitRepository limitRepository,
        IEventService eventService,
        ILogger<LimitService> logger)
        {
            this.limitRepository = limitRepository;
            this.eventService = eventService;
            this.logger = logger;
        }

        public async Task<LimitModel> IncreaseVolumeAsync(int id, float volume)
        {
            // Zero or negative amounts are rejected, so this method can only raise the total.
            if (volume <= 0) throw new ArgumentException(nameof(volume));

            var limit = await limitRepository.GetAsync(id);
            if (limit == null) throw new ObjectNotFoundException();

            // The float amount is widened to the double total; for example, 100 plus 25.5 gives
            // 125.5.
            limit.TotalVolume += volume;

            limit = await limitRepository.UpdateAsync(limit);
            eventService.Add(EventAction.IncreaseLimitVolume, limit);
            return limit;
        }

        public async Task<LimitModel> UpdateStateAsync(int id, bool state)
        {
            var limit = await limitRepository.GetAsync(id);
            if (limit == null) throw new ObjectNotFoundException();

            // No event or check depends on the previous state, so setting the same value again
            // still saves and records an event.
            limit.Active = state;

            limit = await limitRepository.UpdateAsync(limit);
            eventService.Add(EventAction.UpdateLimitState, limit);
            return limit;
        }

        public async Task<LimitModel> DeleteAsync(int id)
        {
            var limit = await limitRepository.GetAsync(id);
            if (limit == null) throw new ObjectNotFoundException();

            limit.MarkDeleted = true;

            limit = await limitRepository.UpdateAsync(limit);
            eventService.Add(EventAction.DeleteLimit, limit);
            return limit;
        }

        /// <summary>
        /// Volume is reserved before dispensing; the caller must later call FixedVolume with the
        /// task so the reservation matches the volume actually poured.
        /// </summary>
        public async Task<LimitModel> ReserveVolume(int id, float volume)
        {
            logger.LogTrace("Резервирование обьема [{0}]  c лимита [{1}]", volume, id);

            var limit = await limitRepository.GetAsync(id);

            if (limit == null)
            {
                logger.LogError("Лимит [{0}] не найден", id);
                throw new ObjectNotFoundException();
            }

            if (!limit.Active)
            {
                logger.LogError("Лимит [{0}] отключен", id);
                throw new LimitNotActiveException();
            }

            // The room left is TotalVolume minus CurrentVolume. With total 100 and current 70, a
            // request of 30 leaves exactly 0 and passes, while 40 gives -10 and throws
            // OverflowException.
            if (limit.TotalVolume - limit.CurrentVolume - volume < 0)
            {
                logger.LogError("Нельзя выдавать больше [{0}] чем разрешено [{1}] по лимиту[{2}]", volume, limit.TotalVolume - limit.CurrentVolume, id);
                throw new OverflowException();

            }

            // The reservation is saved without recording an event.
            limit.CurrentVolume += volume;
            return await limitRepository.UpdateAsync(limit);
        }


        /// <summary>
        /// Active is not checked here, so a limit switched off after its volume was reserved can
        /// still be settled.
        /// </summary>
        public async Task<LimitModel> FixedVolume(TaskOutModel task)
        {
            logger.LogTrace("Фиксация налитого обьема [{0}] с АСН [{1}]", task?.Operation.Volume, task?.Operation.AsnId);

            if (task == null || task.LimitId == null)
            {
                logger.LogError("Неккоретная операция [{0}] по лимиту [{1}]", task?.Id, task?.LimitId);
                throw new ArgumentException();
            }

            var limit = await limitRepository.GetAsync(task.LimitId.Value); 
            if (limit == null)
            {
                logger.LogError("Лимит [{0}] был удален", task.LimitId); 
                throw new ObjectNotFoundException();
            }

            // Differences under one unit are ignored; a dose of 50 with 49.4 poured leaves the
            // limit unsaved.
            if (Math.Abs(task.Operation.Dose - (float)task.Operation.Volume) < 1)
                return limit;

            // CurrentVolume moves by poured minus dose; a dose of 50 with 48.5 poured lowers it by
            // 1.5, returning the unused part of the reservation.
            limit.CurrentVolume += (float)task.Operation.Volume - task.Operation.Dose;
            return await limitRepository.UpdateAsync(limit);
        }
    }
}
