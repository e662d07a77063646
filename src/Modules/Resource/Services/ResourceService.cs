/*
 * Builds, once per service instance, a list that describes each resource kind by the names and
 * type names of its model's scalar properties, found by reflection. GetMeta walks every
 * ResourceType value and maps it to a model type through GetModelForResource. It skips values that
 * have no mapping and drops properties typed as classes outside the System namespace. The finished
 * list is stored in a field and returned on every later call. Because ResourceModule registers the
 * service as a singleton, that one list is shared by all callers.
 */
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Glossary.Car.Models;
using Sakura.Modules.Glossary.DocumentType.Models;
using Sakura.Modules.Glossary.Driver.Models;
using Sakura.Modules.Glossary.FuelType.Models;
using Sakura.Modules.Glossary.Partner.Models;
using Sakura.Modules.Glossary.TemplateReport.Models;
using Sakura.Modules.Glossary.Unit.Models;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Resource.Enums;
using Sakura.Modules.Resource.Interfaces;
using Sakura.Modules.Resource.Models;
using SqlKata;
using System.Reflection;

namespace Sakura.Modules.Resource.Services
{
    public class ResourceService : IResourceService
    {
        /// <summary>
        /// Stays null until the first GetMeta call completes; after that the same list object is
        /// handed to every caller, so a change made by one caller is visible to all.
        /// </summary>
        private List<ResourceMetaModel> _cache;

        public List<ResourceMetaModel> GetMeta()
        {
            if (_cache is not null)
                return _cache;

            var cache = new List<ResourceMetaModel>();

            var resourceTypes = Enum.GetValues(typeof(ResourceType));
            foreach (var resource in resourceTypes)
            {
                var model = GetModelForResource((ResourceType)resource);
                // ResourceType values with no model mapping produce no entry, so the result can
                // hold fewer entries than the enum has values.
                if (model == null)
                    continue;

                var meta = new ResourceMetaModel()
                {
                    Resource = (ResourceType)resource,
                    Attributes = new List<ResourceMetaAttributeModel>()
                };
                // Type.GetProperties without flags returns public properties only.
                var properties = model.GetProperties();

                // Only the property type is tested. A string is a class in the System namespace
                // and is kept. Value types such as int or DateTime are not classes and pass. A
                // List<T> lives in System.Collections.Generic, and a model class lives in a
                // project namespace, so both are skipped.
                foreach (var property in properties)
                {
                    // Исключение для любых классов на подобии ассоциативных сущностей,
                    // не относящихся к .NET (например CollectionUnitStaffModel в UnitModel)
                    if (property.PropertyType.IsClass && property.PropertyType.Namespace != "System")
                        continue;

                    if (property.PropertyType.IsEnum)
                    {
                        Console.WriteLine();
                    }

                    // Enum properties are always reported as UInt16, whatever their underlying
                    // type. Other kept properties report the bare CLR type name, for example Int32
                    // or String, and an int? reports Nullable`1.
                    var metaAttribute = new ResourceMetaAttributeModel()
                    {
                        Name = property.Name,
                        Type = property.PropertyType.IsEnum ? "UInt16" : property.PropertyType.Name
                    };

                    meta.Attributes.Add(metaAttribute);
                }

                cache.Add(meta);
            }

            // Published only when complete, so a concurrent first call never sees a partial list.
            _cache = cache;
            return _cache;
        }

        /// <summary>
        /// Maps each resource kind to the model class whose properties describe it; any value not
        /// listed here yields null, and GetMeta then leaves it out of the result.
        /// </summary>
        private static Type? GetModelForResource(ResourceType resourceType) =>
            resourceType switch
            {
                ResourceType.GlossaryUser => typeof(UserModel),
                ResourceType.GlossaryUnit => typeof(UnitModel),
                ResourceType.GlossaryEntity => typeof(EntityModel),
                ResourceType.GlossaryReportTemplate => typeof(TemplateReportModel),
                ResourceType.GlossaryDocumentType => typeof(DocumentTypeModel),
                ResourceType.GlossaryPartner => typeof(PartnerModel),
                ResourceType.GlossaryFuelType => typeof(FuelTypeModel),
                ResourceType.GlossaryDriver => typeof(DriverModel),
                ResourceType.GlossaryCar => typeof(CarModel),
                _ => null
            };
    }
}
