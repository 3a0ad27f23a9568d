using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Tally.Data;
using Tally.Domain.Operations;
using Tally.Domain.Wallets;
using Tally.Server.Settings;

namespace Tally.Server.Controllers;

/// <summary>
/// Anonymous probe for Docker, uptime checkers and the tray client. The body drives the tray icon:
/// "error" is a failed probe (HTTP 503, state shown as error), "degraded" means the server is up but an
/// operator still has work to do (HTTP 200, state shown as warning).
/// </summary>
[ApiController]
[AllowAnonymous]
[Route("api/health")]
public class HealthController : ControllerBase
{
	public const string StatusOk = "ok";
	public const string StatusError = "error";
	public const string StatusDegraded = "degraded";

	private static readonly TimeSpan _heartbeatTolerance = TimeSpan.FromMinutes(2);

	private readonly TallyDbContext _db;
	private readonly JobStorage _jobStorage;
	private readonly ISettings _settings;
	private readonly IConfiguration _configuration;
	private readonly ILogger<HealthController> _logger;

	public HealthController(TallyDbContext db, JobStorage jobStorage, ISettings settings, IConfiguration configuration, ILogger<HealthController> logger)
	{
		_db = db;
		_jobStorage = jobStorage;
		_settings = settings;
		_configuration = configuration;
		_logger = logger;
	}

	[HttpGet]
	[ProducesResponseType<HealthStatus>(200)]
	[ProducesResponseType<HealthStatus>(503)]
	public async Task<ActionResult<HealthStatus>> Get(CancellationToken cancellationToken)
	{
		var health = new HealthStatus { Version = _configuration["Version"], Database = await CheckDatabaseAsync(cancellationToken), Jobs = CheckJobs() };

		// Settings are only checked when the database is reachable; otherwise the list is empty so
		// a down database reports error, not a spurious list of missing settings.
		health.MissingSettings = health.Database == StatusOk ? FindMissingSettings() : [];
		health.DatabaseBytes = DatabaseSize();

		// Counters stay at zero and LastSyncedAt null when the database is down; a client cannot
		// tell a zero count from an unread one.
		if (health.Database == StatusOk)
			await AddLedgerCountersAsync(health, cancellationToken);

		// Database or jobs failing is an error (503); missing settings alone only degrade (200).
		// With both ok and none missing the status is "ok".
		health.Status = health.Database != StatusOk || health.Jobs != StatusOk
			? StatusError
			: health.MissingSettings.Length == 0 ? StatusOk : StatusDegraded;

		return health.Status == StatusError
			? StatusCode(StatusCodes.Status503ServiceUnavailable, health)
			: Ok(health);
	}

	/// <summary>The database, its write-ahead log and its shared-memory file — what backups and cleanup sizing need.</summary>
	private long? DatabaseSize()
	{
		try
		{
			// A failing connection string or data source surfaces as ArgumentException and is
			// caught below, leaving the size null rather than failing the probe.
			var path = new SqliteConnectionStringBuilder(_db.Database.GetConnectionString()).DataSource;

			// In WAL mode recent writes sit in the -wal file, so the main file alone understates
			// the size; absent side files are skipped, not counted as errors.
			return new[] { path, path + "-wal", path + "-shm" }
				.Select(file => new FileInfo(file))
				.Where(file => file.Exists)
				.Sum(file => file.Length);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
		{
			_logger.LogWarning(ex, "Health: database size not readable.");
			return null;
		}
	}

	/// <summary>What the operator is working with — never fatal, a count that cannot be read is simply left out.</summary>
	private async Task AddLedgerCountersAsync(HealthStatus health, CancellationToken cancellationToken)
	{
		try
		{
			// A failure part-way leaves the earlier counters set and the later ones at their
			// defaults; the whole block is logged once.
			health.Wallets = await _db.Wallets.CountAsync(cancellationToken);
			health.SyncErrors = await _db.WalletChains.CountAsync(chain => chain.Enabled && chain.LastSyncError != null, cancellationToken);
			// MaxAsync over a nullable column yields null when no chain has synced, or when there
			// are no wallet chains at all.
			health.LastSyncedAt = await _db.WalletChains.MaxAsync(chain => chain.LastSyncedAt, cancellationToken);
			health.Operations = await _db.Operations.CountAsync(cancellationToken);
			health.UnknownOperations = await _db.Operations.CountAsync(operation => operation.Type == OperationType.Unknown, cancellationToken);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Health check: ledger counters unavailable.");
		}
	}

	/// <summary>
	/// The required settings that no layer supplies — evaluated per request so the account screen's
	/// status reflects a save immediately. A settings read that fails is logged and treated as "not yet".
	/// </summary>
	private string[] FindMissingSettings()
	{
		try
		{
			// An empty array also results when reading settings fails, so "nothing missing" can
			// mean "unknown"; the failure is only in the log.
			return SettingKeys.All.Where(definition => definition.IsRequired && !_settings.IsSet(definition.Key)).Select(definition => definition.Key).ToArray();
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Health check: settings unreadable.");
			return [];
		}
	}

	private async Task<string> CheckDatabaseAsync(CancellationToken cancellationToken)
	{
		try
		{
			// CanConnectAsync returning false and throwing are both reported as error; only the
			// exception is logged.
			return await _db.Database.CanConnectAsync(cancellationToken) ? StatusOk : StatusError;
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Health check: database unreachable.");
			return StatusError;
		}
	}

	private string CheckJobs()
	{
		try
		{
			// A Hangfire server counts as alive if it sent a heartbeat within two minutes; with no
			// servers registered at all the result is error.
			var threshold = DateTime.UtcNow - _heartbeatTolerance;

			return _jobStorage.GetMonitoringApi().Servers().Any(server => server.Heartbeat >= threshold)
				? StatusOk
				: StatusError;
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Health check: job storage unreachable.");
			return StatusError;
		}
	}
}

public class HealthStatus
{
	public string? Status { get; set; }

	public string? Version { get; set; }

	public string? Database { get; set; }

	public string? Jobs { get; set; }

	public string[]? MissingSettings { get; set; }

	public long? DatabaseBytes { get; set; }

	public int Wallets { get; set; }

	/// <summary>Enabled chains on which coverage has stopped.</summary>
	public int SyncErrors { get; set; }

	public DateTime? LastSyncedAt { get; set; }

	public int Operations { get; set; }

	/// <inheritdoc cref="OperationType.Unknown" />
	public int UnknownOperations { get; set; }
}
