/*
 * Handles writes for fuel types in the same pattern as the driver service. It checks Name,
 * persists through IFuelTypeRepository and logs an event per create, update and soft delete, with
 * ImportAsync and SyncByIntegration routed through CreateAsync and UpdateAsync. Config passes
 * through as stored JSON text and is never parsed here. Integration records are matched on
 * ExternalId and compared by their Synchronized stamp.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Modules.Event.Enums;
using Sakura.Core.Exceptions;
using Sakura.Modules.Glossary.FuelType.Models;

namespace Sakura.Modules.Glossary.FuelType.Services
{
    public class FuelTypeService : Interfaces.IFuelTypeService
    {
        private readonly Interfaces.IFuelTypeRepository _fuelTypeRepository;
        private readonly Modules.Event.Interfaces.IEventService _eventService;

        public FuelTypeService(Interfaces.IFuelTypeRepository fuelTypeRepository, Modules.Event.Interfaces.IEventService eventService)
        {
            _fuelTypeRepository = fuelTypeRepository;
            _eventService = eventService;
        }

        /// <summary>
        /// Copies only the allowed fields into a new entity, so a caller-supplied Id, Updated or
        /// Deleted is ignored. The event is written after saving so that it carries the new Id.
        /// </summary>
        public async Task<FuelTypeModel> CreateAsync(FuelTypeModel data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (string.IsNullOrEmpty(data.Name))
            {
                throw new ArgumentException(nameof(data.Name));
            }

            // Synchronized survives only when ExternalId is set; records coming from the API views
            // have no ExternalId, so their stamp is null.
            var newItem = new FuelTypeModel
            {
                ExternalId = data.ExternalId,
                IntegrationId = data.IntegrationId,
                Synchronized = data.ExternalId == null ? null : data.Synchronized,
                ParentId = data.ParentId,
                Name = data.Name,
                Description = data.Description,
                Color = data.Color,
                IsActual = data.IsActual,
                Config = data.Config,
                Created = DateTimeOffset.Now
            };
            var item = await _fuelTypeRepository.CreateAsync(newItem);
            await _eventService.AddAsync(EventAction.AddFuelType, item.Id, item);
            return item;
        }

        /// <summary>
        /// Sequential, with no rollback: if the third of five items has no Name, the first two
        /// remain saved and logged, and the last two are never attempted.
        /// </summary>
        public async Task<List<FuelTypeModel>> ImportAsync(List<FuelTypeModel> items)
        {
            List<FuelTypeModel> result = new();
            foreach(var item in items)
            {
                FuelTypeModel createdItem = await CreateAsync(item);
                result.Add(createdItem);
            }
            return result;
        }

        /// <summary>
        /// Overwrites the editable fields of the stored row; ExternalId and IntegrationId are never
        /// changed by an update.
        /// </summary>
        public async Task<FuelTypeModel> UpdateAsync(int id, FuelTypeModel data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (string.IsNullOrEmpty(data.Name))
            {
                throw new ArgumentException(nameof(data.Name));
            }

            var item = await _fuelTypeRepository.GetAsync(id);

            if (item == null)
            {
                throw new ObjectNotFoundException();
            }

            item.Name = data.Name;
            item.Description = data.Description;
            item.Color = data.Color;
            item.ParentId = data.ParentId;
            item.IsActual = data.IsActual;
            // Replaced whole, so a null Config from the caller clears the stored text.
            item.Config = data.Config;
            item.Updated = DateTimeOffset.Now;
            // Uses the stored ExternalId, so only rows that came from an integration keep a
            // Synchronized value.
            item.Synchronized = item.ExternalId == null ? null : data.Synchronized;

            item = await _fuelTypeRepository.UpdateAsync(item);
            await _eventService.AddAsync(EventAction.UpdateFuelType, item.Id, item);
            return item;
        }

        /// <summary>
        /// Soft delete: the row is kept with a Deleted time and saved through UpdateAsync of the
        /// repository, followed by a delete event.
        /// </summary>
        public async Task<FuelTypeModel> DeleteAsync(int id, bool force)
        {
            var item = await _fuelTypeRepository.GetAsync(id);

            if (item == null)
            {
                throw new ObjectNotFoundException();
            }

            item.Deleted = DateTimeOffset.Now;

            item = await _fuelTypeRepository.UpdateAsync(item);
            await _eventService.AddAsync(EventAction.DeleteFuelType, item.Id, item);
            return item;
        }

        /// <summary>
        /// Returns the created or updated fuel type, or null when the record was already applied.
        /// </summary>
        public async Task<GlossaryModel> SyncByIntegration(string externalId, DateTimeOffset updated, IDictionary<string, object> attributes )
        {
            var existItem = await _fuelTypeRepository
                .GetAsMinimalQueryable()
                .Where( u => u.ExternalId == externalId)
                .FirstOrDefaultAsync();
            
            if (existItem == null)
            {
                FuelTypeModel defaultItem = new FuelTypeModel 
                { 
                    ExternalId = externalId, 
                    Synchronized = updated,
                    IsActual = true,
                    // As the API stores a missing Config: the views parse it as JSON.
                    Config = "null"
                };
                // Name has no default, so unless the attributes supply one, CreateAsync throws
                // ArgumentException.
                FuelTypeModel item = Utils.ObjectBuilder.CreateByDictionary(defaultItem, attributes);
                return await CreateAsync(item);
            }

            // Equality of DateTimeOffset compares instants, so the same moment in another offset
            // still counts as already applied; any other value triggers an update.
            if (existItem.Synchronized == updated)
            {
                /// Integration old data
                return null;
            }

            /// need update
            existItem.Synchronized = updated;

            /// Create new item by exist and synchronizatin attributes
            FuelTypeModel enrichItem = Utils.ObjectBuilder.CreateByDictionary(existItem, attributes);

            // UpdateAsync rereads the row by Id and takes Synchronized and Config from enrichItem,
            // so the stamp had to be set before enrichItem was built.
            return await UpdateAsync(existItem.Id, enrichItem);            
        }
    }
}
