using EvmeVan.Data.Entities;

namespace EvmeVan.Core.DTOs;

/// <summary>
/// One audit entry of the change feed; it carries exactly the fields of the EntityChange row.
/// </summary>
public class EntityAuditDto : EntityChange
{
}
