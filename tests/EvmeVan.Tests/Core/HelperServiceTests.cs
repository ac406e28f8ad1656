/*
 * Tests three Core helpers built directly with no database: ConflictSeverityScorer banding,
 * KioskService toggling with its change event, and MappingEngine, both mapping a whole row with a
 * time zone and evaluating single transform expressions against a row.
 */
using EvmeVan.Core.DTOs.Import;
using EvmeVan.Core.Services;
using EvmeVan.Core.Services.Implementations;

namespace EvmeVan.Tests.Core;

public class HelperServiceTests
{
    /// <summary>
    /// With last sync at 0 the cases fix the bands: a deletion is Critical, 86401 seconds High,
    /// 86400 and 3601 Medium, 3600 Low, so each bound is exclusive; "status" scores High with no
    /// gap, and a last sync after the conflict time scores Low.
    /// </summary>
    [Theory]
    [InlineData("Title", 0, 100, true, ConflictSeverity.Critical)]
    [InlineData("Title", 0, 86401, false, ConflictSeverity.High)]
    [InlineData("status", 0, 0, false, ConflictSeverity.High)]
    [InlineData("Title", 0, 86400, false, ConflictSeverity.Medium)]
    [InlineData("Title", 0, 3601, false, ConflictSeverity.Medium)]
    [InlineData("Title", 0, 3600, false, ConflictSeverity.Low)]
    [InlineData("Title", 500, 0, false, ConflictSeverity.Low)]
    public void ConflictSeverityScorer_bands(string field, long lastSync, long conflict, bool deleted, ConflictSeverity expected)
    {
        Assert.Equal(expected, new ConflictSeverityScorer().Score(field, lastSync, conflict, deleted));
    }

    [Fact]
    public void KioskService_toggle_flips_state_and_notifies()
    {
        var kiosk = new KioskService();
        // Counts OnChanged calls, so two toggles must raise it exactly twice.
        var raised = 0;
        kiosk.OnChanged += () => raised++;

        kiosk.Toggle();
        Assert.True(kiosk.IsActive);
        kiosk.Toggle();
        Assert.False(kiosk.IsActive);
        Assert.Equal(2, raised);
    }

    [Fact]
    public async Task MappingEngine_maps_rules_and_carries_unmapped_columns()
    {
        // The rule says "Name" but the key is "name", so source lookup ignores case; the row's own
        // "Title" is overwritten, and "Room", with no rule, is carried through; the "Missing" rule
        // neither blanks Title nor warns.
        var row = new Dictionary<string, string?> { ["name"] = "Keynote", ["Title"] = "raw", ["Room"] = "A1", ["Start"] = "2024-03-10 10:00" };
        var rules = new List<FieldMappingRule>
        {
            new() { SourceField = "Name", TargetField = "Title" },
            new() { SourceField = "Missing", TargetField = "Title" },
            new() { SourceField = "Start", TargetField = "StartUtc", Transform = "parsedate(Start, yyyy-MM-dd HH:mm)" }
        };

        // Paris is UTC+1 on 10 March, so 10:00 local becomes 09:00Z.
        var mapped = await new MappingEngine().MapRowAsync(row, rules, "Europe/Paris");

        Assert.Equal("Keynote", mapped.Fields["Title"]);
        Assert.Equal("A1", mapped.Fields["Room"]);
        Assert.Equal("2024-03-10T09:00:00Z", mapped.Fields["StartUtc"]);
        Assert.Empty(mapped.Warnings);
    }

    /// <summary>
    /// Function names ignore case; lookup falls back to default, then to the raw value; split gives
    /// empty for a bad index; only trim strips spaces; a date not matching the format still parses
    /// if readable; a bare name reads that column.
    /// </summary>
    [Theory]
    [InlineData("lookup(Type, Oral=Talk, Poster=Board, default=Other)", "Talk")]
    [InlineData("LOOKUP(Type, Poster=Board, default=Other)", "Other")]
    [InlineData("lookup(Type, Poster=Board)", "Oral")]
    [InlineData("lookup(Type)", "")]
    [InlineData("split(Name,,,1)", "John")]
    [InlineData("split(Name,,,5)", "")]
    [InlineData("split(Name,,x)", "")]
    [InlineData("trim(Code)", "ab")]
    [InlineData("upper(Code)", " AB ")]
    [InlineData("lower(Type)", "oral")]
    [InlineData("parsedate(Date, dd.MM.yyyy)", "2024-03-10T00:00:00Z")]
    [InlineData("parsedate(Iso, yyyy)", "2024-03-10T08:30:00Z")]
    [InlineData("parsedate(Bad, yyyy)", "")]
    [InlineData("type", "Oral")]
    [InlineData("Missing", "")]
    public void MappingEngine_transform_language(string expression, string expected)
    {
        var row = new Dictionary<string, string?>
        {
            ["Type"] = "Oral", ["Name"] = "Smith, John", ["Code"] = " ab ", ["Date"] = "10.03.2024", ["Iso"] = "2024-03-10 08:30", ["Bad"] = "not a date"
        };

        Assert.Equal(expected, new MappingEngine().EvaluateTransform(expression, row));
    }
}
