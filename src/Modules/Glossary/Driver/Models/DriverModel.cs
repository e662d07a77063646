/*
 * Driver entity stored in glossary.Driver. The shared glossary fields the service uses, such as
 * ExternalId, Synchronized, IsActual and Deleted, are inherited from GlossaryModel.
 */
namespace Sakura.Modules.Glossary.Driver.Models
{
    public class DriverModel
        :GlossaryModel
    {
        public string? AccessCardId
        {
            get;
            set;
        }

        public string? Name
        {
            get;
            set;
        }

        public string? Position
        {
            get;
            set;
        }

        public string? Certification
        {
            get;
            set;
        }

        /// <summary>
        /// Link rows to cars, one per driver–car pair.
        /// </summary>
        public List<DriverCarsModel>? Cars
        {
            get;
            set;
        }
    }
}
