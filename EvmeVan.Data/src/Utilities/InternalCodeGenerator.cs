/*
 * Computes per-event sequential internal codes for Items and Participants and checks whether a
 * given code is taken. All calls use one connection supplied by the caller, who keeps ownership of
 * it. Each next-code query reads the current maximum and adds one without reserving the result.
 */
using System.Data;
using Dapper;

namespace EvmeVan.Data.Utilities;

public class InternalCodeGenerator
{
    private readonly IDbConnection _connection;

    public InternalCodeGenerator(IDbConnection connection)
    {
        _connection = connection;
    }

    public async Task<int> GetNextItemInternalCodeAsync(string eventCode)
    {
        // COALESCE makes the first code 1 for an event with no items; with codes 1, 2 and 5
        // present the next is 6, and gaps are not reused.
        const string sql = @"
            SELECT COALESCE(MAX(InternalCode), 0) + 1
            FROM Items
            WHERE EventCode = @EventCode";

        return await _connection.QuerySingleAsync<int>(sql, new { EventCode = eventCode });
    }

    public async Task<int> GetNextParticipantInternalCodeAsync(string eventCode)
    {
        const string sql = @"
            SELECT COALESCE(MAX(InternalCode), 0) + 1
            FROM Participants
            WHERE EventCode = @EventCode";

        return await _connection.QuerySingleAsync<int>(sql, new { EventCode = eventCode });
    }

    /// <summary>
    /// Blocking counterpart of the async method, running the same SQL.
    /// </summary>
    public int GetNextItemInternalCode(string eventCode)
    {
        const string sql = @"
            SELECT COALESCE(MAX(InternalCode), 0) + 1
            FROM Items
            WHERE EventCode = @EventCode";

        return _connection.QuerySingle<int>(sql, new { EventCode = eventCode });
    }

    public int GetNextParticipantInternalCode(string eventCode)
    {
        const string sql = @"
            SELECT COALESCE(MAX(InternalCode), 0) + 1
            FROM Participants
            WHERE EventCode = @EventCode";

        return _connection.QuerySingle<int>(sql, new { EventCode = eventCode });
    }

    /// <summary>
    /// True when any item in this event already has the code; the same code in another event does
    /// not count.
    /// </summary>
    public async Task<bool> ItemInternalCodeExistsAsync(string eventCode, int internalCode)
    {
        const string sql = @"
            SELECT COUNT(1)
            FROM Items
            WHERE EventCode = @EventCode AND InternalCode = @InternalCode";

        var count = await _connection.QuerySingleAsync<int>(sql, new { EventCode = eventCode, InternalCode = internalCode });
        return count > 0;
    }

    public async Task<bool> ParticipantInternalCodeExistsAsync(string eventCode, int internalCode)
    {
        const string sql = @"
            SELECT COUNT(1)
            FROM Participants
            WHERE EventCode = @EventCode AND InternalCode = @InternalCode";

        var count = await _connection.QuerySingleAsync<int>(sql, new { EventCode = eventCode, InternalCode = internalCode });
        return count > 0;
    }
}
