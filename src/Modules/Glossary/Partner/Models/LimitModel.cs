/*
 * Holds one volume limit of a contract for a single fuel type. The remaining allowance is
 * TotalVolume minus CurrentVolume, and Active decides whether reservations are allowed.
 */
using Sakura.Modules.Glossary.FuelType.Models;

namespace Sakura.Modules.Glossary.Partner.Models
{
    public class LimitModel
    {
        public int Id { get; set; }

        public int FuelTypeId { get; set; }
        public FuelTypeModel FuelType { get; set; }

        public int ContractId { get; set; }
        public ContractModel Contract { get; set; }

        public double TotalVolume { get; set; }
        /// <summary>
        /// Volume already reserved or dispensed; reservations raise it and settlement corrects it
        /// by the measured difference.
        /// </summary>
        public double CurrentVolume { get; set; }
        public bool Active { get; set; }
        public bool MarkDeleted { get; set; }

    }
}
