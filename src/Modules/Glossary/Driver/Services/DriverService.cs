/*
 * Runs the write side of the driver glossary: it validates input, persists through
 * IDriverRepository and records an event after each create, update or soft delete. ImportAsync and
 * SyncByIntegration reuse CreateAsync and UpdateAsync, so these paths share the same Name check
 * and event logging. Integration records are matched on ExternalId, and the Synchronized stamp
 * decides whether a record is new, unchanged or due for an update.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Modules.Event.Enums;
using Sakura.Core.Exceptions;
using DriverModel = Sakura.Modules.Glossary.Driver.Models.DriverModel;

namespace Sakura.Modules.Glossary.Driver.Services
{
    public class DriverService : Interfaces.IDriverService
    {
        private readonly Interfaces.IDriverRepository _driverRepository;
        private readonly Modules.Event.Interfaces.IEventService _eventService;

        public DriverService(Interfaces.IDriverRepository driverRepository, Modules.Event.Interfaces.IEventService eventService)
        {
            _driverRepository = driverRepository;
            _eventService = eventService;
        }

        /// <summary>
        /// Builds a fresh entity from the allowed fields only, so any Id, Updated or Deleted value
        /// sent by the caller is ignored. The event is added after the repository call, so it
        /// carries the stored item's Id.
        /// </summary>
        public async Task<DriverModel> CreateAsync(DriverModel data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (string.IsNullOrEmpty(data.Name))
            {
                throw new ArgumentException(nameof(data.Name));
            }

            // Synchronized is kept only for rows with an ExternalId; with ExternalId null the
            // stamp becomes null whatever the input says.
            var newItem = new DriverModel
            {
                ExternalId = data.ExternalId,
                IntegrationId = data.IntegrationId,
                Synchronized = data.ExternalId == null ? null : data.Synchronized,
                AccessCardId = data.AccessCardId,
                Name = data.Name,
                Position = data.Position,
                Certification = data.Certification,
                IsActual = data.IsActual,
                Created = DateTimeOffset.Now
            };
            var item = await _driverRepository.CreateAsync(newItem);
            await _eventService.AddAsync(EventAction.AddDriver, item.Id, item);
            return item;
        }

        /// <summary>
        /// Creates the items one at a time in list order. If one fails validation, the earlier ones
        /// stay saved and the exception stops the rest. An empty list returns an empty list.
        /// </summary>
        public async Task<List<DriverModel>> ImportAsync(List<DriverModel> items)
        {
            List<DriverModel> result = new();
            foreach(var item in items)
            {
                DriverModel createdItem = await CreateAsync(item);
                result.Add(createdItem);
            }
            return result;
        }

        /// <summary>
        /// Loads the stored row and copies only the editable fields onto it; ExternalId and
        /// IntegrationId stay as stored.
        /// </summary>
        public async Task<DriverModel> UpdateAsync(int id, DriverModel data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (string.IsNullOrEmpty(data.Name))
            {
                throw new ArgumentException(nameof(data.Name));
            }

            var item = await _driverRepository.GetAsync(id);

            if (item == null)
            {
                throw new ObjectNotFoundException();
            }

            item.Name = data.Name;
            item.Position = data.Position;
            item.Certification = data.Certification;
            item.IsActual = data.IsActual;
            item.AccessCardId = data.AccessCardId;
            item.Updated = DateTimeOffset.Now;
            // Decided by the stored ExternalId, not the incoming one, so a row created without an
            // ExternalId never gains a Synchronized stamp here.
            item.Synchronized = item.ExternalId == null ? null : data.Synchronized;

            item = await _driverRepository.UpdateAsync(item);
            await _eventService.AddAsync(EventAction.UpdateDriver, item.Id, item);
            return item;
        }

        /// <summary>
        /// Soft delete: the row stays and only Deleted is set. The query filter in DriverModule
        /// then hides the row from later LINQ queries over drivers.
        /// </summary>
        public async Task<DriverModel> DeleteAsync(int id, bool force)
        {
            var item = await _driverRepository.GetAsync(id);

            if (item == null)
            {
                throw new ObjectNotFoundException();
            }

            item.Deleted = DateTimeOffset.Now;

            item = await _driverRepository.UpdateAsync(item);
            await _eventService.AddAsync(EventAction.DeleteDriver, item.Id, item);
            return item;
        }

        /// <summary>
        /// Returns the created or updated driver, or null when the record was already applied.
        /// </summary>
        public async Task<GlossaryModel> SyncByIntegration(string externalId, DateTimeOffset updated, IDictionary<string, object> attributes )
        {
            var existItem = await _driverRepository
                .GetAsMinimalQueryable()
                .Where( u => u.ExternalId == externalId)
                .FirstOrDefaultAsync();
            
            if (existItem == null)
            {
                // Defaults for a driver first seen from the integration: it is marked actual and
                // stamped with updated, the value later compared to detect repeats.
                DriverModel defaultItem = new DriverModel 
                { 
                    ExternalId = externalId, 
                    Synchronized = updated,
                    IsActual = true 
                };
                DriverModel item = Utils.ObjectBuilder.CreateByDictionary(defaultItem, attributes);
                // Name has no default here, so it must come through the attributes, or CreateAsync
                // throws ArgumentException.
                return await CreateAsync(item);
            }

            // DateTimeOffset equality compares instants, so 10:00+03:00 matches a stored
            // 07:00+00:00. Any other value, older or newer, leads to an update.
            if (existItem.Synchronized == updated)
            {
                /// Integration old data
                return null;
            }

            /// need update
            existItem.Synchronized = updated;

            /// Create new item by exist and synchronizatin attributes
            DriverModel enrichItem = Utils.ObjectBuilder.CreateByDictionary(existItem, attributes);

            // UpdateAsync loads the row again by Id and takes Synchronized from enrichItem, which
            // is why the stamp was set on existItem before building it.
            return await UpdateAsync(existItem.Id, enrichItem);            
        }
    }
}
