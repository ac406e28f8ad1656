/*
 * Holds what one client station last reported about itself, with first and last seen times as Unix
 * UTC seconds-style numbers.
 */
namespace EvmeVan.Data.Entities;


public class ClientStation
{
    public string Id { get; set; } = null!;
    public string? EventCode { get; set; }
    public string StationName { get; set; } = null!;
    public string Mode { get; set; } = null!;
    public string? RoomCode { get; set; }
    public string? MachineName { get; set; }
    public string? LanIp { get; set; }
    public string? ClientVersion { get; set; }
    public string? HubUrl { get; set; }
    public long FirstSeenUnixUTC { get; set; }
    public long LastSeenUnixUTC { get; set; }

    // Latest file-state snapshot reported by the client.
    public string? FileStateJson { get; set; }
    /// <summary>
    /// Time of the FileStateJson snapshot; null by default, like the snapshot itself.
    /// </summary>
    public long? FileStateAtUnixUTC { get; set; }
}
