using Microsoft.Extensions.Logging;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeVan.Core.Services;

/// <summary>
/// Service for cleaning up old client version files from blob storage.
/// Implements the retention policy: keeps all active versions and most recent non-active versions,
/// deleting old inactive versions that exceed retention days.
/// </summary>
public class BlobCleanupService : IBlobCleanupService
{
	private readonly IBlobStorageService _blobStorageService;
	private readonly IClientVersionRepository _clientVersionRepository;
	private readonly IBlobCleanupLogRepository _cleanupLogRepository;
	private readonly ILogger<BlobCleanupService> _logger;

	public BlobCleanupService(
		IBlobStorageService blobStorageService,
		IClientVersionRepository clientVersionRepository,
		IBlobCleanupLogRepository cleanupLogRepository,
		ILogger<BlobCleanupService> logger)
	{
		_blobStorageService = blobStorageService;
		_clientVersionRepository = clientVersionRepository;
		_cleanupLogRepository = cleanupLogRepository;
		_logger = logger;
	}

	/// <summary>
	/// Executes the cleanup of old blob versions according to the retention policy.
	/// </summary>
	/// <param name="retentionDays">Number of days to retain old versions</param>
	/// <param name="minVersionsKept">Number of most recent non-active versions to keep per platform/channel</param>
	/// <param name="dryRun">If true, simulates cleanup without actually deleting blobs</param>
	/// <param name="cancellationToken">Cancellation token for async operations</param>
	/// <returns>Result of the cleanup operation</returns>
	public async Task<BlobCleanupResult> CleanupOldVersionsAsync(
		int retentionDays = 30,
		int minVersionsKept = 3,
		bool dryRun = false,
		CancellationToken cancellationToken = default)
	{
		var result = new BlobCleanupResult
		{
			RetentionDays = retentionDays,
			MinVersionsKept = minVersionsKept,
			RunAtUtc = DateTime.UtcNow
		};

		try
		{
			_logger.LogInformation(
				"Starting blob cleanup: RetentionDays={RetentionDays}, MinVersionsKept={MinVersionsKept}, DryRun={DryRun}",
				retentionDays, minVersionsKept, dryRun);

			// Get all versions grouped by platform and channel
			var allVersions = await _clientVersionRepository.GetAllAsync(cancellationToken: cancellationToken);
			// Grouping on the anonymous key means each distinct Platform/Channel pair, including
			// null values, gets its own keep-count of minVersionsKept.
			var versionGroups = allVersions.GroupBy(v => new { v.Platform, v.Channel }).ToList();

			var failedDeletions = new List<string>();

			foreach (var group in versionGroups)
			{
				_logger.LogDebug(
					"Processing cleanup for Platform={Platform}, Channel={Channel}, Count={Count}",
					group.Key.Platform, group.Key.Channel, group.Count());

				// Active versions are always kept; the most recent N non-active versions are kept too,
				// the remaining non-active versions are deletion candidates
				var versionsToDelete = group.Where(v => !v.IsActive)
					.OrderByDescending(v => v.UploadedAtUtc)
					.ToList()
					.Skip(minVersionsKept)
					.ToList();

				// Calculate cutoff date for retention
				var retentionCutoff = DateTime.UtcNow.AddDays(-retentionDays);

				// Delete blobs for old versions (versions without an upload date count as old)
				foreach (var version in versionsToDelete)
				{
					// Retention only narrows the Skip result: a version past the keep-count but
					// uploaded within retentionDays survives. A null UploadedAtUtc compares false
					// here, so such a version is treated as old. Example: retentionDays 30 run on
					// day 100 gives a cutoff of day 70, so an upload on day 75 is kept.
					if (version.UploadedAtUtc >= retentionCutoff)
					{
						continue;
					}

					if (string.IsNullOrWhiteSpace(version.BlobUrl))
					{
						_logger.LogDebug(
							"Skipping version {Version} (Platform={Platform}, Channel={Channel}) - no BlobUrl",
							version.Version, version.Platform, version.Channel);
						continue;
					}

					_logger.LogInformation(
						"{Mode} deletion of blob: Version={Version}, Platform={Platform}, Channel={Channel}, BlobUrl={BlobUrl}, Age={Age} days",
						dryRun ? "Simulating" : "Executing",
						version.Version,
						version.Platform,
						version.Channel,
						version.BlobUrl,
						(DateTime.UtcNow - (version.UploadedAtUtc ?? version.CreatedAtUtc)).TotalDays);

					// Counters are raised before the delete so dry runs report what would be
					// freed; a failed real delete takes them back below.
					result.BlobsDeleted++;
					result.BytesFreed += version.FileSizeBytes;

					if (!dryRun)
					{
						// Actually delete the blob
						var deleted = await _blobStorageService.DeleteBlobAsync(version.BlobUrl, cancellationToken);

						if (!deleted)
						{
							_logger.LogWarning(
								"Failed to delete blob: Version={Version}, BlobUrl={BlobUrl}",
								version.Version, version.BlobUrl);
							// A false return also covers a blob that was already gone, so such
							// versions count as failures and make the run PartialSuccess.
							failedDeletions.Add($"{version.Version} ({version.BlobUrl})");

							// Decrement counters since deletion failed
							result.BlobsDeleted--;
							result.BytesFreed -= version.FileSizeBytes;
						}
						else
						{
							_logger.LogInformation(
								"Successfully deleted blob: Version={Version}, BlobUrl={BlobUrl}",
								version.Version, version.BlobUrl);
						}
					}
				}
			}

			// Determine final status based on results
			if (dryRun)
			{
				// DryRun takes precedence because no deletions were attempted, so failedDeletions
				// is always empty in that mode.
				result.Status = "DryRun";
			}
			else if (failedDeletions.Any())
			{
				result.Status = "PartialSuccess";
				result.ErrorMessage = $"Failed to delete {failedDeletions.Count} blob(s): {string.Join(", ", failedDeletions)}";
			}
			else
			{
				result.Status = "Success";
			}

			_logger.LogInformation(
				"Blob cleanup completed: Status={Status}, BlobsDeleted={BlobsDeleted}, BytesFreed={BytesFreed}",
				result.Status, result.BlobsDeleted, result.BytesFreed);

			// Log the cleanup result to database
			await LogCleanupResultAsync(result, cancellationToken);

			return result;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Blob cleanup failed with exception");

			// Counters are zeroed on an exception even if some blobs were already deleted, so the
			// logged totals can under-report a partially completed run.
			result.Status = "Error";
			result.ErrorMessage = ex.Message;
			result.BlobsDeleted = 0;
			result.BytesFreed = 0;

			// Try to log the error to database
			try
			{
				// The database log is attempted again, and a second failure is only logged so the
				// caller still gets the Error result instead of an exception.
				await LogCleanupResultAsync(result, cancellationToken);
			}
			catch (Exception logEx)
			{
				_logger.LogError(logEx, "Failed to log cleanup error to database");
			}

			return result;
		}
	}

	/// <summary>
	/// Logs the cleanup result to the database for audit purposes.
	/// </summary>
	private async Task LogCleanupResultAsync(BlobCleanupResult result, CancellationToken cancellationToken)
	{
		var logEntry = new BlobCleanupLog
		{
			RunAtUtc = result.RunAtUtc,
			BlobsDeleted = result.BlobsDeleted,
			BytesFreed = result.BytesFreed,
			RetentionDays = result.RetentionDays,
			MinVersionsKept = result.MinVersionsKept,
			Status = result.Status,
			ErrorMessage = result.ErrorMessage
		};

		// A failure here in the success path goes to the outer catch, so a run whose deletions all
		// succeeded is still returned as Error.
		await _cleanupLogRepository.CreateAsync(logEntry, cancellationToken);
	}
}
