/*
 * Join row linking one driver to one car, keyed by the DriverId and CarId pair set up in
 * DriverModule.
 */
using Newtonsoft.Json;
using Sakura.Modules.Glossary.Car.Models;

namespace Sakura.Modules.Glossary.Driver.Models
{
    public class DriverCarsModel
    {
        public int DriverId
        {
            get;
            set;
        }

        /// <summary>
        /// Left out of JSON so that a driver serialized with its Cars does not recurse back into
        /// itself.
        /// </summary>
        [JsonIgnore]
        public DriverModel? Driver
        {
            get;
            set;
        }

        public int CarId
        {
            get;
            set;
        }

        public CarModel? Car
        {
            get;
            set;
        }

        public bool IsAutoCreate
        {
            get;
            set;
        }
    }
}
