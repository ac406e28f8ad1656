/*
 * Grades a sync conflict on one field. A deletion on one side is Critical. An operational field,
 * or a gap over 24 hours since the last sync, is High. A gap over one hour is Medium, and anything
 * else is Low.
 */
namespace EvmeVan.Core.Services.Implementations;

public class ConflictSeverityScorer : IConflictSeverityScorer
{
    private const long OneHourSeconds = 3600;
    private const long TwentyFourHoursSeconds = 86400;

    private static readonly HashSet<string> OperationalFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "RoomCode", "Status", "IsDeleted", "IsActive", "Cancelled",
        "StartDateTimeUnixUTC", "EndDateTimeUnixUTC", "RoomId", "SessionId"
    };

    public ConflictSeverity Score(string fieldName, long lastSyncTimestamp, long conflictTimestamp,
        bool entityDeletedOnOneSide = false)
    {
        if (entityDeletedOnOneSide)
            return ConflictSeverity.Critical;

        // Both timestamps are Unix seconds. For example, 7200 elapsed gives Medium, exactly 3600
        // gives Low, exactly 86400 gives Medium, and a negative gap falls to Low unless the field
        // is operational.
        var elapsed = conflictTimestamp - lastSyncTimestamp;
        var isOperationalField = OperationalFields.Contains(fieldName);

        if (elapsed > TwentyFourHoursSeconds || isOperationalField)
            return ConflictSeverity.High;

        if (elapsed > OneHourSeconds)
            return ConflictSeverity.Medium;

        return ConflictSeverity.Low;
    }
}
