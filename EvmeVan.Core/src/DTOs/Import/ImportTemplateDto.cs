using EvmeVan.Data.Entities;

namespace EvmeVan.Core.DTOs.Import;

/// <summary>
/// A saved import mapping template; it carries exactly the fields of the ImportTemplate row.
/// </summary>
public class ImportTemplateDto : ImportTemplate
{
}
