/*
 * Enumerates resource kinds: documents and shifts, archive views of operations, additive
 * operations, shifts, events, entity signals, documents, alarms and trends, and glossary lists
 * such as users, units, entities, partners, fuel types, drivers and cars.
 */
namespace Sakura.Modules.Resource.Enums;

public enum ResourceType
{
    Document,
    Shift,
    ArchiveOperation,
    ArchiveAdditiveOperation,
    ArchiveShift,
    ArchiveEvent,
    ArchiveEntitySignal,
    ArchiveDocument,
    ArchiveAlarm,
    ArchiveTrend,
    GlossaryUser,
    GlossaryUnit,
    GlossaryEntity,
    GlossaryReportTemplate,
    GlossaryDocumentType,
    GlossaryPartner,
    GlossaryFuelType,
    GlossaryDriver,
    GlossaryCar,
}
