/*
 * Checks InternalCodeService on a test database: NextAsync builds codes from a prefix, the mapped
 * server code and a zero-padded counter kept per event, prefix and server, and MapServerCode turns
 * a raw server name into a three-character code.
 */
using EvmeVan.Core.Configuration;
using EvmeVan.Core.Services.Implementations;
using EvmeVan.Data.Repositories;
using Microsoft.Extensions.Options;

namespace EvmeVan.Tests.Core;

public class InternalCodeServiceTests : IDisposable
{
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    private InternalCodeService Service(string? serverCode)
        => new(new EntityMetadataRepository(_db.Factory), Options.Create(new AppSettings { ServerCode = serverCode }));

    [Fact]
    public async Task NextAsync_counts_per_event_prefix_and_server()
    {
        var local = Service("Local6");
        var cloud = Service(null);

        // Widths differ by prefix (S four digits, R three, PE ten, X five); the null server maps
        // to A01 with its own count, and a second event restarts at one.
        Assert.Equal("S-L06-0001", await local.NextAsync("ev1", "CONF", "S"));
        Assert.Equal("S-L06-0002", await local.NextAsync("ev1", "CONF", "S"));
        Assert.Equal("R-L06-001", await local.NextAsync("ev1", "CONF", "R"));
        Assert.Equal("PE-L06-0000000001", await local.NextAsync("ev1", "CONF", "PE"));
        Assert.Equal("S-A01-0001", await cloud.NextAsync("ev1", "CONF", "S"));
        Assert.Equal("S-L06-0001", await local.NextAsync("ev2", "CONF2", "S"));
        Assert.Equal("X-L06-00001", await local.NextAsync("ev1", "CONF", "X"));
    }

    /// <summary>
    /// Examples: blank gives A01, Local6 gives L06, local12 is trimmed and read in any case,
    /// LOCAL6X takes its first three letters, b2 is padded to B20.
    /// </summary>
    [Theory]
    [InlineData(" ", "A01")]
    [InlineData("AzureWestEU", "A01")]
    [InlineData("Local6", "L06")]
    [InlineData(" local12 ", "L12")]
    [InlineData("LOCAL6X", "LOC")]
    [InlineData("b2", "B20")]
    [InlineData("Server7", "SER")]
    public void MapServerCode_rules(string raw, string expected)
    {
        Assert.Equal(expected, Service("A01").MapServerCode(raw));
    }
}
