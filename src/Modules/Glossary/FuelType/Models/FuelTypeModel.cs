/*
 * Fuel type entity with the shared glossary fields inherited from GlossaryModel. Config holds JSON
 * text that FuelTypeModelView parses and writes.
 */
namespace Sakura.Modules.Glossary.FuelType.Models
{
    public class FuelTypeModel
        :GlossaryModel
    {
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

        /// <summary>
        /// Stored as raw JSON text; the service copies it without parsing.
        /// </summary>
        public string? Config
        {
            get;
            set;
        }
    }
}
