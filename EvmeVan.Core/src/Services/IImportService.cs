/*
 * Contract for imports: single-file, multi and flat imports, and reading sheet names, headers and
 * preview rows. It also covers import history per event code and saved import templates that can
 * be listed, saved and deleted.
 */
using EvmeVan.Core.DTOs.Import;
using EvmeVan.Core.Models;

namespace EvmeVan.Core.Services;

public interface IImportService
{
    Task<ImportResultDto> ImportFileAsync(ImportRequestDto request, IProgress<string>? progress = null, CancellationToken ct = default);

    Task<MultiImportResultDto> ImportMultiAsync(MultiImportRequestDto request, CancellationToken ct = default);

    /// <summary>
    /// Takes file bytes or pasted text, both nullable, plus a format string.
    /// </summary>
    Task<IEnumerable<string>> ParseSheetNamesAsync(byte[]? fileContent, string? pasteText, string format);

    Task<FlatImportResultDto> ImportFlatAsync(FlatImportRequestDto request, IProgress<string>? progress = null, CancellationToken ct = default);

    Task<IEnumerable<string>> GetHeadersAsync(byte[] fileContent, string format);

    /// <summary>
    /// maxRows defaults to 10, and each row is a string-to-string dictionary.
    /// </summary>
    Task<IEnumerable<Dictionary<string, string>>> PreviewRowsAsync(byte[] fileContent, string format, int maxRows = 10);

    Task<IEnumerable<ImportRunDto>> GetImportHistoryAsync(string eventCode, CancellationToken ct = default);

    /// <summary>
    /// Templates are filtered by both a mode string and an entity type string.
    /// </summary>
    Task<IEnumerable<ImportTemplateDto>> GetTemplatesAsync(string mode, string entityType, CancellationToken ct = default);

    Task<ImportTemplateDto> SaveTemplateAsync(ImportTemplateDto dto, CancellationToken ct = default);

    Task<bool> DeleteTemplateAsync(string id, CancellationToken ct = default);
}
