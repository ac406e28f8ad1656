/*
 * Builds internal codes of the form prefix-server-sequence, taking the next number from the
 * metadata repository and a short server code derived from configuration.
 */
using Microsoft.Extensions.Options;
using EvmeVan.Core.Configuration;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Core.Services.Implementations;

/// <inheritdoc cref="EvmeVan.Core.Services.IInternalCodeService" />
public class InternalCodeService : EvmeVan.Core.Services.IInternalCodeService
{
    private readonly IEntityMetadataRepository _metadataRepository;
    private readonly AppSettings _appSettings;

    /// <summary>
    /// Initializes a new instance of the <see cref="InternalCodeService"/> class.
    /// </summary>
    public InternalCodeService(IEntityMetadataRepository metadataRepository, IOptions<AppSettings> appSettings)
    {
        // Both dependencies are required; a null repository or a null options wrapper throws at
        // construction.
        _metadataRepository = metadataRepository ?? throw new ArgumentNullException(nameof(metadataRepository));
        _appSettings = appSettings?.Value ?? throw new ArgumentNullException(nameof(appSettings));
    }

    /// <inheritdoc />
    public async Task<string> NextAsync(
        string eventId,
        string eventCode,
        string entityPrefix,
        CancellationToken cancellationToken = default)
    {
        // A missing configured server code defaults to A01 before mapping. For example, prefix S,
        // server Local6 and sequence 42 give S-L06-0042.
        var serverCode = MapServerCode(_appSettings.ServerCode ?? "A01");
        var seq = await _metadataRepository.NextInternalCodeStrAsync(eventId, eventCode, serverCode, entityPrefix, cancellationToken);

        // Padding sets only a minimum width: sequence 12345 under the three-digit room format
        // stays 12345. Unknown prefixes get five digits.
        var paddedSeq = entityPrefix switch
        {
            "R"  => seq.ToString("D3"),   // Room — 3 digits
            "S"  => seq.ToString("D4"),   // Session — 4 digits
            "PR" => seq.ToString("D5"),   // Program — 5 digits
            "PO" => seq.ToString("D5"),   // PresentationObject — 5 digits
            "PE" => seq.ToString("D10"),  // Presentation — 10 digits
            _    => seq.ToString("D5")
        };

        return $"{entityPrefix}-{serverCode}-{paddedSeq}";
    }

    /// <inheritdoc />
    public string MapServerCode(string rawServerCode)
    {
        if (string.IsNullOrWhiteSpace(rawServerCode))
            return "A01";

        // Matching ignores case and surrounding spaces. In the generic fallback, dev01 gives DEV
        // and eu gives EU0.
        var normalized = rawServerCode.Trim().ToUpperInvariant();

        // AzureEastUS / AzureWestEU etc. → "A01".
        if (normalized.StartsWith("AZURE"))
            return "A01";

        // Local06 → L06, Local6 → L06 (2-digit zero-pad).
        if (normalized.StartsWith("LOCAL"))
        {
            // Everything from the first digit onward is kept, so Local6X yields 6X, which fails to
            // parse and falls to the generic rule as LOC. Local123 gives L123.
            var digits = new string(normalized.SkipWhile(c => !char.IsDigit(c)).ToArray());
            if (int.TryParse(digits, out var num))
                return $"L{num:D2}";
        }

        // Generic fallback: truncate or right-pad to 3 chars.
        return normalized.Length >= 3 ? normalized[..3] : normalized.PadRight(3, '0');
    }
}
