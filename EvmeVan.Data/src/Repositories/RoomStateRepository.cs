/*
 * Keeps one RoomState row per RoomCode holding the room's current presentation, speaker, session
 * start and timer, plus the server code and time of the last change. UpsertAsync inserts or
 * overwrites the whole row. The other writers are UPDATE statements that change only some columns
 * and affect nothing when no row exists for the room. UpdateCurrentPresentationAsync is the one
 * writer that creates the row if it is missing, by calling UpsertAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvmeVan.Data.Entities;
using Dapper;

namespace EvmeVan.Data.Repositories
{
    public class RoomStateRepository : IRoomStateRepository
    {
        private readonly DatabaseFactory _dbFactory;

        public RoomStateRepository(DatabaseFactory dbFactory)
        {
            _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
        }

        public async Task<RoomState?> GetByRoomCodeAsync(string roomCode, CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            var sql = @"
            SELECT * FROM RoomState
            WHERE RoomCode = @RoomCode";

            return await connection.QueryFirstOrDefaultAsync<RoomState>(sql, new { RoomCode = roomCode });
        }

        public async Task UpsertAsync(RoomState roomState, CancellationToken cancellationToken = default)
        {
            if (roomState == null)
                throw new ArgumentNullException(nameof(roomState));

            // Whitespace-only room codes are rejected along with null and empty ones, because
            // RoomCode is the key that ON CONFLICT matches on.
            if (string.IsNullOrWhiteSpace(roomState.RoomCode))
                throw new ArgumentException("RoomCode cannot be null or empty", nameof(roomState));

            using var connection = _dbFactory.CreateConnection();

            // This stamps the caller's own object, so after the call it holds the time that was
            // written.
            roomState.LastUpdatedUtc = DateTime.UtcNow;

            // If a row with this RoomCode already exists, ON CONFLICT turns the insert into an
            // update of every other column. An upsert with null timer values therefore clears a
            // running timer.
            var sql = @"
            INSERT INTO RoomState (
                RoomCode,
                EventCode,
                CurrentPresentationId,
                CurrentSpeakerId,
                SessionStartedUtc,
                TimerStartUtc,
                TimerDurationSeconds,
                LastUpdatedUtc,
                UpdatedByServerCode
            ) VALUES (
                @RoomCode,
                @EventCode,
                @CurrentPresentationId,
                @CurrentSpeakerId,
                @SessionStartedUtc,
                @TimerStartUtc,
                @TimerDurationSeconds,
                @LastUpdatedUtc,
                @UpdatedByServerCode
            )
            ON CONFLICT(RoomCode) DO UPDATE SET
                EventCode = @EventCode,
                CurrentPresentationId = @CurrentPresentationId,
                CurrentSpeakerId = @CurrentSpeakerId,
                SessionStartedUtc = @SessionStartedUtc,
                TimerStartUtc = @TimerStartUtc,
                TimerDurationSeconds = @TimerDurationSeconds,
                LastUpdatedUtc = @LastUpdatedUtc,
                UpdatedByServerCode = @UpdatedByServerCode";

            await connection.ExecuteAsync(sql, roomState);
        }

        public async Task UpdateCurrentPresentationAsync(string roomCode, string presentationId, string speakerId, string serverCode, CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // GetByRoomCodeAsync opens its own connection. The one made above is used only by the
            // UPDATE branch.
            var existing = await GetByRoomCodeAsync(roomCode, cancellationToken);

            if (existing == null)
            {
                // This first-time row starts with an empty EventCode and no timer. UpsertAsync
                // stamps LastUpdatedUtc again, and its ON CONFLICT clause handles a row inserted
                // since the read.
                var newState = new RoomState
                {
                    RoomCode = roomCode,
                    EventCode = "",
                    CurrentPresentationId = presentationId,
                    CurrentSpeakerId = speakerId,
                    SessionStartedUtc = DateTime.UtcNow,
                    UpdatedByServerCode = serverCode,
                    LastUpdatedUtc = DateTime.UtcNow
                };
                await UpsertAsync(newState, cancellationToken);
            }
            else
            {
                // SessionStartedUtc resets to now on every call, even when the presentation has
                // not changed. EventCode and the timer columns keep their stored values.
                var sql = @"
                UPDATE RoomState
                SET CurrentPresentationId = @PresentationId,
                    CurrentSpeakerId = @SpeakerId,
                    SessionStartedUtc = @SessionStartedUtc,
                    UpdatedByServerCode = @ServerCode,
                    LastUpdatedUtc = @LastUpdatedUtc
                WHERE RoomCode = @RoomCode";

                await connection.ExecuteAsync(sql, new
                {
                    RoomCode = roomCode,
                    PresentationId = presentationId,
                    SpeakerId = speakerId,
                    SessionStartedUtc = DateTime.UtcNow,
                    ServerCode = serverCode,
                    LastUpdatedUtc = DateTime.UtcNow
                });
            }
        }

        public async Task StartTimerAsync(string roomCode, int durationSeconds, string serverCode, CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // There is no insert path here, so with no row for the room the update affects nothing
            // and raises no error.
            var sql = @"
            UPDATE RoomState
            SET TimerStartUtc = @TimerStartUtc,
                TimerDurationSeconds = @DurationSeconds,
                UpdatedByServerCode = @ServerCode,
                LastUpdatedUtc = @LastUpdatedUtc
            WHERE RoomCode = @RoomCode";

            await connection.ExecuteAsync(sql, new
            {
                RoomCode = roomCode,
                TimerStartUtc = DateTime.UtcNow,
                DurationSeconds = durationSeconds,
                ServerCode = serverCode,
                LastUpdatedUtc = DateTime.UtcNow
            });
        }

        public async Task StopTimerAsync(string roomCode, string serverCode, CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // Only the timer columns are cleared. The current presentation, speaker and session
            // start stay as they are.
            var sql = @"
            UPDATE RoomState
            SET TimerStartUtc = NULL,
                TimerDurationSeconds = NULL,
                UpdatedByServerCode = @ServerCode,
                LastUpdatedUtc = @LastUpdatedUtc
            WHERE RoomCode = @RoomCode";

            await connection.ExecuteAsync(sql, new
            {
                RoomCode = roomCode,
                ServerCode = serverCode,
                LastUpdatedUtc = DateTime.UtcNow
            });
        }

        public async Task ClearCurrentAsync(string roomCode, string serverCode, CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // Every live-session column is cleared, but the row, its RoomCode and its EventCode
            // stay, so the room is still listed by GetByEventCodeAsync.
            var sql = @"
            UPDATE RoomState
            SET CurrentPresentationId = NULL,
                CurrentSpeakerId = NULL,
                SessionStartedUtc = NULL,
                TimerStartUtc = NULL,
                TimerDurationSeconds = NULL,
                UpdatedByServerCode = @ServerCode,
                LastUpdatedUtc = @LastUpdatedUtc
            WHERE RoomCode = @RoomCode";

            await connection.ExecuteAsync(sql, new
            {
                RoomCode = roomCode,
                ServerCode = serverCode,
                LastUpdatedUtc = DateTime.UtcNow
            });
        }

        public async Task<IEnumerable<RoomState>> GetByEventCodeAsync(string eventCode, CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // Rows come back in RoomCode order. A row created by UpdateCurrentPresentationAsync
            // keeps its empty EventCode until an UpsertAsync sets one.
            var sql = @"
            SELECT * FROM RoomState
            WHERE EventCode = @EventCode
            ORDER BY RoomCode";

            return await connection.QueryAsync<RoomState>(sql, new { EventCode = eventCode });
        }
    }
}
