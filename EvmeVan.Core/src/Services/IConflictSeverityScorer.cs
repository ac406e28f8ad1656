/*
 * Grades a field conflict from Low to Critical using two timestamps and a one-sided deletion flag.
 */
namespace EvmeVan.Core.Services;

public enum ConflictSeverity { Low, Medium, High, Critical }

public interface IConflictSeverityScorer
{
    ConflictSeverity Score(string fieldName, long lastSyncTimestamp, long conflictTimestamp, bool entityDeletedOnOneSide = false);
}
