/*
 * Holds a data connector's settings and its last poll outcome, and separately the result of a
 * connection test with its duration and fetched row count; both are plain property bags.
 */
namespace EvmeVan.Core.DTOs.Import;

public class ConnectorDto
{
    public string Id { get; set; } = string.Empty;
    public string? EventCode { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>0=None 1=Csv 2=GoogleSheets 3=OnlineExcel 4=Rest</summary>
    public int ConnectorType { get; set; } = 1;
    public string? BaseUrl { get; set; }
    public int? AuthType { get; set; }
    public string? AuthConfig { get; set; }
    public string? PollSchedule { get; set; }
    public string Timezone { get; set; } = "UTC";
    public bool IsActive { get; set; } = true;
    public string? EntityMappings { get; set; }
    /// <summary>
    /// LastPollAt and LastPollStatus are nullable, so a connector that has never polled carries
    /// neither; CreatedAt and ModifiedAt default to 0.
    /// </summary>
    public long? LastPollAt { get; set; }
    public string? LastPollStatus { get; set; }
    public long CreatedAt { get; set; }
    public long ModifiedAt { get; set; }
}

public class ConnectionTestResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int? RowsFetched { get; set; }
    public long DurationMs { get; set; }
}
