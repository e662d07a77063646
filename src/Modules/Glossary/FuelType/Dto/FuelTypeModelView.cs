/*
 * API shape of a fuel type. Config travels as arbitrary JSON here but is kept as a JSON string on
 * FuelTypeModel, and the constructor and ToModel convert between the two.
 */
using Sakura.Modules.Glossary.FuelType.Models;

using Newtonsoft.Json;

namespace Sakura.Modules.Glossary.FuelType.Dto
{
    public class FuelTypeModelView
    {
        public int Id 
        {
            get; 
            set; 
        }

        public int? ParentId
        {
            get;
            set;
        }

        public string? Name
        {
            get; 
            set;
        }

        public string? Description
        {
            get;
            set;
        }

        public string? Color
        {
            get;
            set;
        }

        public bool IsActual
        {
            get;
            set;
        }

        /// <summary>
        /// Holds whatever Newtonsoft.Json produces for the stored text, for example a JObject for
        /// "{\"a\":1}" or null for "null".
        /// </summary>
        public object? Config
        {
            get;
            set;
        }


        /// views

        public FuelTypeModelView()
        {
            
        }
        
        /// <summary>
        /// Needs a non-null Config string on the entity, because JsonConvert.DeserializeObject
        /// rejects null input with ArgumentNullException.
        /// </summary>
        public FuelTypeModelView(FuelTypeModel data)
        {
            Id = data.Id;
            ParentId = data.ParentId;
            Name = data.Name;
            Description = data.Description;
            Color = data.Color;
            IsActual = data.IsActual;
            Config = JsonConvert.DeserializeObject(data.Config);
        }

        /// <summary>
        /// A null Config serializes to the four-character text "null", not to a null value, so
        /// views always hand the model a string. ExternalId and the other glossary fields are left
        /// unset.
        /// </summary>
        public FuelTypeModel ToModel()
        {
            return new FuelTypeModel
            {
                Id = Id,
                ParentId = ParentId,
                Name = Name,
                Description = Description,
                Color = Color,
                IsActual = IsActual,
                Config = JsonConvert.SerializeObject(Config)
            };
        }

    }
}
