/*
 * Contract for reading audit log entries a page at a time, and for exporting entries chosen by the
 * same filter as CSV bytes.
 */
using EvmeVan.Core.Enums;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Core.Services;

public interface IAuditLogService
{
    Task<AuditLogPagedResult> GetPagedAsync(AuditLogFilterDto filter, CancellationToken ct = default);
    Task<byte[]> ExportCsvAsync(AuditLogFilterDto filter, CancellationToken ct = default);
}
