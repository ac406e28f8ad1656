/*
 * Configures one external connector for an event: its base URL, authentication settings, poll
 * schedule, entity mappings and last poll result.
 */
namespace EvmeVan.Data.Entities;


public class ExternalConnector
{
    public string Id { get; set; } = null!;
    public string Name { get; set; } = null!;
    public int ConnectorType { get; set; }
    public string EventCode { get; set; } = null!;
    public string BaseUrl { get; set; } = null!;
    public int? AuthType { get; set; }
    public string AuthConfig { get; set; } = null!;
    public string? PollSchedule { get; set; }
    public string? EntityMappings { get; set; }
    public string Timezone { get; set; } = "UTC";
    /// <summary>
    /// IsActive is an int defaulting to 1 rather than a bool; Timezone defaults to "UTC".
    /// </summary>
    public int IsActive { get; set; } = 1;
    public long? LastPollAt { get; set; }
    public string? LastPollStatus { get; set; }
    public long CreatedAt { get; set; }
    public long ModifiedAt { get; set; }
}
