/*
 * Holds an optional API key and base URL, both null by default.
 */
namespace EvmeVan.Core.Configuration;

public class LegacyConnectorSettings
{
    public string? ApiKey { get; set; }
    public string? BaseUrl { get; set; }
}
