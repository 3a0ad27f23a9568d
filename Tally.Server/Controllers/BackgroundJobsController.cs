/*
 * Gives administrators a JSON view of Hangfire's job storage: counters, servers, recurring jobs
 * and the first page of running, scheduled and failed jobs, plus actions to trigger a recurring
 * job and to requeue or delete a failed job. Every endpoint reads through the injected JobStorage
 * and opens a short-lived connection for each lookup. Requeue and delete both go through
 * RequireState, which answers 404 for a missing job and 409 for a job in another state before any
 * state change is sent. Every timestamp passes through Utc, and every job is shown through
 * Describe.
 */
using Cloud.Dralenex.Shared.Web.Exceptions;
using Hangfire;
using Hangfire.Storage;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Tally.Server.Jobs;
using Tally.Server.Users;

namespace Tally.Server.Controllers;

/// <summary>
/// What the Hangfire dashboard has — in the app's own design language and behind the same
/// authentication. The dashboard stays for the details it has and this doesn't.
/// </summary>
[ApiController]
[Authorize(Policy = Policies.Administrator)]
[Route("api/background-jobs")]
public class BackgroundJobsController(JobStorage _storage, IRecurringJobManager _recurringJobs, IBackgroundJobClient _jobs) : ControllerBase
{
    /// <summary>
    /// Caps each of the running, scheduled and failed lists at the first 20 entries, starting at
    /// index 0. The counters above them stay totals, so Failed can read 57 while FailedJobs holds
    /// only 20 rows.
    /// </summary>
    private const int ListSize = 20;

    [HttpGet]
    public ActionResult<BackgroundJobsOverviewDto> Overview()
    {
        var monitoring = _storage.GetMonitoringApi();
        var statistics = monitoring.GetStatistics();

        // The connection is disposed when the method returns. The recurring list is read through
        // it inside the initializer and materialized with ToList first, so the connection is still
        // open while it is used.
        using var connection = _storage.GetConnection();

        return new BackgroundJobsOverviewDto
        {
            Enqueued = statistics.Enqueued,
            Processing = statistics.Processing,
            Scheduled = statistics.Scheduled,
            Failed = statistics.Failed,
            Succeeded = statistics.Succeeded,
            Servers = monitoring.Servers().Select(server => new BackgroundJobServerDto
            {
                Name = server.Name,
                Workers = server.WorkersCount,
                StartedAt = Utc(server.StartedAt),
                Heartbeat = Utc(server.Heartbeat)
            }).ToList(),
            Recurring = connection.GetRecurringJobs().OrderBy(job => job.Id).Select(job => new RecurringJobInfoDto
            {
                Id = job.Id,
                Cron = job.Cron,
                Job = Describe(job.Job),
                NextExecution = Utc(job.NextExecution),
                LastExecution = Utc(job.LastExecution),
                LastJobId = job.LastJobId,
                LastState = job.LastJobState,
                Error = job.Error
            }).ToList(),
            Running = monitoring.ProcessingJobs(0, ListSize).Select(pair => new BackgroundJobInfoDto
            {
                Id = pair.Key,
                Job = Describe(pair.Value.Job),
                At = Utc(pair.Value.StartedAt)
            }).ToList(),
            ScheduledJobs = monitoring.ScheduledJobs(0, ListSize).Select(pair => new BackgroundJobInfoDto
            {
                Id = pair.Key,
                Job = Describe(pair.Value.Job),
                At = Utc(pair.Value.EnqueueAt)
            }).ToList(),
            FailedJobs = monitoring.FailedJobs(0, ListSize).Select(pair => new FailedBackgroundJobDto
            {
                Id = pair.Key,
                Job = Describe(pair.Value.Job),
                At = Utc(pair.Value.FailedAt),
                ExceptionType = pair.Value.ExceptionType,
                Message = pair.Value.ExceptionMessage
            }).ToList()
        };
    }

    [HttpPost("recurring/{id}/trigger")]
    [ProducesResponseType<JobStartedDto>(202)]
    [ProducesResponseType(404)]
    public ActionResult<JobStartedDto> Trigger(string id)
    {
        // This connection covers only the existence check. It is closed before the trigger runs.
        using (var connection = _storage.GetConnection())
        {
            // Recurring ids are matched exactly and case-sensitively. An unknown id gives a 404
            // and nothing is enqueued.
            if (!connection.GetRecurringJobs().Any(job => job.Id == id))
            {
                throw new HttpException(StatusCodes.Status404NotFound, $"Recurring job '{id}' not found.");
            }
        }

        // TriggerJob (V2, Hangfire 1.8) enqueues with the recurring job's own input and reports
        // the new job's id. The fallback never runs in practice — the extension is always there,
        // the cast exists to stay honest about the probe instead of crashing on a missed cast.
        if (_recurringJobs is IRecurringJobManagerV2 managerV2)
        {
            return Accepted(new JobStartedDto { JobId = managerV2.TriggerJob(id) });
        }

        // This path has no job id to report, so the 202 body carries a null JobId.
        _recurringJobs.Trigger(id);

        return Accepted(new JobStartedDto());
    }

    [HttpPost("{id}/requeue")]
    [ProducesResponseType(202)]
    [ProducesResponseType(404)]
    [ProducesResponseType(409)]
    public ActionResult Requeue(string id)
    {
        // Validation runs first, so a missing or non-failed job never reaches ChangeState.
        RequireState(id, Hangfire.States.FailedState.StateName);

        // The expected-state argument applies the transition only if the job is still Failed at
        // that moment. A job that left Failed between the check and this call is left as it is,
        // and the endpoint still answers 202.
        _jobs.ChangeState(id, new Hangfire.States.EnqueuedState(), Hangfire.States.FailedState.StateName);

        return Accepted();
    }

    [HttpDelete("{id}")]
    [ProducesResponseType(204)]
    [ProducesResponseType(404)]
    [ProducesResponseType(409)]
    public ActionResult Delete(string id)
    {
        // Deletion is limited to failed jobs by the same check. A succeeded or running job gives a
        // 409.
        RequireState(id, Hangfire.States.FailedState.StateName);

        _jobs.ChangeState(id, new Hangfire.States.DeletedState(), Hangfire.States.FailedState.StateName);

        return NoContent();
    }

    /// <summary>The same conditions Hangfire's own action pages check: the job must exist and be in the expected state.</summary>
    private void RequireState(string id, string state)
    {
        using var connection = _storage.GetConnection();

        // An id that doesn't parse as a long never reaches storage. It ends up in the same 404 as
        // an id whose state data comes back null.
        if ((long.TryParse(id, out _) ? connection.GetStateData(id) : null) is not { } data)
        {
            throw new HttpException(StatusCodes.Status404NotFound, $"Job '{id}' not found.");
        }

        // The state name is compared exactly. A job that is Enqueued while FailedState is expected
        // gives "is Enqueued, not Failed".
        if (data.Name != state)
        {
            throw new HttpException(StatusCodes.Status409Conflict, $"Job '{id}' is {data.Name}, not {state}.");
        }
    }

    /// <summary>
    /// A job that can't be described gives a fixed placeholder instead of an exception. Otherwise
    /// the result is type and method name only, such as "BackfillPricesJob.ExecuteAsync", without
    /// arguments.
    /// </summary>
    private static string Describe(Hangfire.Common.Job? job)
        => job == null ? "(job non caricabile)" : $"{job.Type.Name}.{job.Method.Name}";

    /// <summary>
    /// SpecifyKind relabels the value without shifting it, so 03:30 with Unspecified kind becomes
    /// 03:30 UTC and serializes with a UTC marker. A null value passes through as null.
    /// </summary>
    private static DateTime? Utc(DateTime? value)
        => value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc) : null;
}

/// <summary>
/// The five counts are storage-wide totals. The lists hold at most ListSize entries each, except
/// Servers and Recurring, which are complete.
/// </summary>
public class BackgroundJobsOverviewDto
{
    public long Enqueued { get; set; }
    public long Processing { get; set; }
    public long Scheduled { get; set; }
    public long Failed { get; set; }
    public long Succeeded { get; set; }

    public List<BackgroundJobServerDto> Servers { get; set; } = [];
    public List<RecurringJobInfoDto> Recurring { get; set; } = [];
    public List<BackgroundJobInfoDto> Running { get; set; } = [];
    public List<BackgroundJobInfoDto> ScheduledJobs { get; set; } = [];
    public List<FailedBackgroundJobDto> FailedJobs { get; set; } = [];
}

public class BackgroundJobServerDto
{
    public string Name { get; set; } = default!;
    public int Workers { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? Heartbeat { get; set; }
}

public class RecurringJobInfoDto
{
    public string Id { get; set; } = default!;
    public string? Cron { get; set; }
    public string Job { get; set; } = default!;
    public DateTime? NextExecution { get; set; }
    public DateTime? LastExecution { get; set; }
    public string? LastJobId { get; set; }
    public string? LastState { get; set; }
    public string? Error { get; set; }
}

public class BackgroundJobInfoDto
{
    public string Id { get; set; } = default!;
    public string Job { get; set; } = default!;
    public DateTime? At { get; set; }
}

public class FailedBackgroundJobDto
{
    public string Id { get; set; } = default!;
    public string Job { get; set; } = default!;
    public DateTime? At { get; set; }
    public string? ExceptionType { get; set; }
    public string? Message { get; set; }
}

public class JobStartedDto
{
    /// <summary>
    /// Stays null when the trigger went through the fallback path.
    /// </summary>
    public string? JobId { get; set; }
}
