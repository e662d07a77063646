/*
 * Flattens an AsnModel into a DTO for report templates, keeping its names, serial and tech
 * numbers, last verification date and fuel type; the empty constructor leaves everything unset.
 */
using Sakura.Modules.Entity.Models;

namespace Sakura.Core.Common.TemplateEngine.DTO;

public class AsnDto
{
    public string Name { get; set; }
    public string InstallationName { get; set; }
    public string SerialNumber { get; set; }
    public string TechNumber { get; set; }
    public DateTimeOffset? DateOfLastVerification { get; set; }
    public FuelTypeDto FuelType { get; set; }

    public AsnDto() { }
    public AsnDto(AsnModel asn)
    {
        Name = asn.Name;
        InstallationName = asn.InstallationName;
        SerialNumber = asn.SerialNumber;
        TechNumber = asn.TechNumber;
        DateOfLastVerification = asn.DateOfLastVerification;
        // With no fuel type on the model, FuelType stays null rather than becoming an empty DTO.
        if (asn.FuelType != null)
        {
            FuelType = new FuelTypeDto(asn.FuelType);
        }
    }
}
