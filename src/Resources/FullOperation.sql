-- The flat read shape of an operation (FullOperationModel), part of the default database dump.
CREATE VIEW operation."FullOperation" AS
SELECT o."Id",
       o."AsnId",
       e."Name" AS "AsnName",
       t."Id" AS "TaskOutId",
       s."Id" AS "OperatorShiftId",
       s."StartTime" AS "OperatorShiftStartTime",
       s."EndTime" AS "OperatorShiftEndTime",
       u."Name" AS "OperatorShiftName",
       c."Id"::bigint AS "CarId",
       c."Number" AS "CarNumber",
       c."TrailerNumber" AS "CarTrailerNumber",
       c."Brand" AS "CarBrand",
       d."Id"::bigint AS "DriverId",
       d."Name" AS "DriverName",
       f."Id" AS "FuelTypeId",
       f."Name" AS "FuelTypeName",
       doc."Id" AS "DocumentId",
       doc."Number" AS "DocumentNumber",
       doc."ShiftId" AS "DocumentShiftId",
       o."Type",
       o."Algorithm",
       o."SourceControl",
       o."StartTime",
       o."EndTime",
       o."Dose",
       o."Volume",
       o."Mass",
       o."Density",
       o."Temperature",
       o."StartVolumeCounter",
       o."EndVolumeCounter",
       o."StartMassCounter",
       o."EndMassCounter",
       o."ExternalNumberOfTzk",
       o."ExternalNumber",
       o."ExternalAdditiveNumber",
       o."Checksum",
       o."AdditiveOperationId",
       ao."AdditiveAsnId",
       ae."Name" AS "AdditiveAsnName",
       ao."Dose" AS "AdditiveDose",
       ao."Volume" AS "AdditiveVolume",
       ao."Mass" AS "AdditiveMass",
       ao."MeanDensity" AS "AdditiveMeanDensity",
       ao."MeanTemperature" AS "AdditiveMeanTemperature"
FROM operation."Operation" o
JOIN system."Asn" a ON a."Id" = o."AsnId"
JOIN system."Entity" e ON e."Id" = o."AsnId"
LEFT JOIN operation."TaskOut" t ON t."OperationId" = o."Id"
LEFT JOIN system."Shift" s ON s."Id" = t."SessionId"
LEFT JOIN system."User" u ON u."Id" = s."UserId"
LEFT JOIN glossary."Car" c ON c."Id" = t."CarId"
LEFT JOIN glossary."Driver" d ON d."Id" = t."DriverId"
LEFT JOIN glossary."FuelType" f ON f."Id" = COALESCE(t."FuelTypeId", a."FuelTypeId")
LEFT JOIN operation."DocumentOperation" dop ON dop."OperationId" = o."Id"
LEFT JOIN operation."Document" doc ON doc."Id" = dop."DocumentId"
LEFT JOIN operation."AdditiveOperation" ao ON ao."Id" = o."AdditiveOperationId"
LEFT JOIN system."Entity" ae ON ae."Id" = ao."AdditiveAsnId";
