/*
 * Converts between the stored integration record, whose Config is a JSON string, and a view whose
 * Config is a parsed JSON object. The constructor parses the string and ToModel serializes it
 * back. Updated, Synchronized and Deleted are not carried over, so ToModel leaves them null.
 */
using System;
using Newtonsoft.Json;
using Sakura.Modules.Integration.Enums;
using Sakura.Modules.Integration.Models;

namespace Sakura.Modules.Integration.Dto
{
    public class IntegrationModelView
    {
        public int Id { get; set; }
        public IntegrationType Type { get; set; }
        public string Description { get; set; }
        public bool IsActual { get; set; }
        public object Config { get; set; }
        public DateTimeOffset Created { get; set; }

        public IntegrationModelView()
        {

        }

        public IntegrationModelView(IntegrationModel data)
        {
            Id = data.Id;
            Type = data.Type;
            Description = data.Description;
            IsActual = data.IsActual;
            // Without a target type, Json.NET returns a JToken tree, such as a JObject for a JSON
            // object, so the view keeps the config's own shape.
            Config = JsonConvert.DeserializeObject(data.Config);
            Created = data.Created;
        }

        public IntegrationModel ToModel()
        {
            return new IntegrationModel
            {
                Id = Id,
                Type = Type,
                Description = Description,
                IsActual = IsActual,
                Config = JsonConvert.SerializeObject(Config),
                Created = Created
            };
        }
    }
}
