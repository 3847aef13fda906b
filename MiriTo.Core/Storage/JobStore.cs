/*
 * Stores backup jobs in a SQLite jobs table. Each job's configuration is kept as a JSON payload
 * beside separate run-state columns, and every secret goes through SecretStore. Reads go through
 * Materialise, which rebuilds the object from JSON, overwrites its run-state from the columns and
 * swaps secrets for has-stored flags. SaveAsync writes secrets first, then serialises a stripped
 * deep copy and upserts the row. UpdateRunStateAsync changes only the run-state columns, and
 * DeleteAsync removes the row before purging the job's and its destinations' secrets.
 */
using MiriTo.Contracts;
using Microsoft.Data.Sqlite;

namespace MiriTo.Core.Storage;

/// <summary>
/// Persistence for jobs. A job's full shape lives in its JSON payload; the columns
/// alongside it are the live run-state the UI shows without deserialising the lot.
/// Secrets never travel in the payload — they're fanned out into <see cref="SecretStore"/>.
/// </summary>
public sealed class JobStore
{
    /// <summary>
    /// Writes go through db.WriteAsync with a callback, while reads open their own connection with
    /// db.Open.
    /// </summary>
    private readonly BrarevelDatabase db;
    private readonly SecretStore secrets;

    public JobStore(BrarevelDatabase db, SecretStore secrets)
    {
        this.db = db;
        this.secrets = secrets;
    }

    // ---------- Reads ----------

    public List<JobDto> GetAll()
    {
        var jobs = new List<JobDto>();
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        // Rows are ordered by sort_order, with creation time as the tie-break. The column order
        // must match the indexes Materialise reads.
        cmd.CommandText = """
            SELECT id, payload, last_run_utc, last_status, next_run_utc, next_kind, enabled
            FROM jobs ORDER BY sort_order, created_utc
            """;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var job = Materialise(r);
            // A row whose payload deserialises to null is skipped instead of failing the whole
            // list.
            if (job is not null) jobs.Add(job);
        }
        return jobs;
    }

    public JobDto? Get(string id)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            SELECT id, payload, last_run_utc, last_status, next_run_utc, next_kind, enabled
            FROM jobs WHERE id = $id
            """;
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        // Only the first row is read; id is the upsert's conflict target, so it is unique and at
        // most one row matches.
        return r.Read() ? Materialise(r) : null;
    }

    private JobDto? Materialise(SqliteDataReader r)
    {
        // Column 1 is the payload. The run-state assignments below override whatever the payload
        // held for those members, so the columns win.
        var job = IpcJson.Deserialize<JobDto>(r.GetString(1));
        if (job is null) return null;
        job.Id = r.GetString(0);
        job.LastRunUtc = BrarevelDatabase.ParseUtc(r.IsDBNull(2) ? null : r.GetString(2));
        // Status and kind are stored as integers by SaveAsync and UpdateRunStateAsync and cast
        // back to their enums here.
        job.LastStatus = (RunStatus)r.GetInt32(3);
        job.NextRunUtc = BrarevelDatabase.ParseUtc(r.IsDBNull(4) ? null : r.GetString(4));
        job.NextRunKind = (BackupKind)r.GetInt32(5);
        job.Enabled = r.GetInt32(6) != 0;

        // Overlay secrets from the vault; report only whether they're stored.
        job.Connection.Password = null;
        job.Connection.SshPassword = null;
        job.Connection.HasStoredPassword = secrets.Has("job", job.Id, "password");
        job.Files.SharePassword = null;
        job.Files.HasStoredSharePassword = secrets.Has("job", job.Id, "share-password");

        // The webhook URL is fetched in full rather than probed, because the hint needs its host
        // and last four characters. An empty stored value counts as not stored.
        var webhookUrl = secrets.Get("job", job.Id, "webhook-url");
        job.Webhook.Url = null;
        job.Webhook.HasStoredUrl = webhookUrl is not null && webhookUrl.Length > 0;
        job.Webhook.UrlHint = WebhookHint(webhookUrl);

        foreach (var dest in job.Destinations)
        {
            dest.Secret = null;
            // Destination secrets are keyed by destination id under the dest scope, not under the
            // job.
            dest.HasStoredSecret = secrets.Has("dest", dest.Id, "secret");
        }
        return job;
    }

    // ---------- Writes ----------

    /// <summary>Creates a job (assigning ids) or replaces an existing one.</summary>
    public async Task SaveAsync(JobDto job, CancellationToken ct = default)
    {
        // A new id is "j" plus the first 12 hex digits of a GUID, 13 characters in all. It is
        // written onto the caller's object, so the caller sees the id after saving.
        if (string.IsNullOrEmpty(job.Id)) job.Id = "j" + Guid.NewGuid().ToString("N")[..12];

        // Secrets are handled as three-state fields: null leaves the stored value alone,
        // a string replaces it, empty removes it. Capture them before stripping.
        if (job.Connection.Password is not null)
            await secrets.SetAsync("job", job.Id, "password", job.Connection.Password, ct).ConfigureAwait(false);
        if (job.Connection.SshPassword is not null)
            await secrets.SetAsync("job", job.Id, "ssh-password", job.Connection.SshPassword, ct).ConfigureAwait(false);
        if (job.Webhook.Url is not null)
            await secrets.SetAsync("job", job.Id, "webhook-url", job.Webhook.Url, ct).ConfigureAwait(false);
        if (job.Files.SharePassword is not null)
            await secrets.SetAsync("job", job.Id, "share-password", job.Files.SharePassword, ct).ConfigureAwait(false);

        foreach (var dest in job.Destinations)
        {
            // Destination ids are assigned before cloning, so the stored payload and the secret
            // keys share the same id.
            if (string.IsNullOrEmpty(dest.Id)) dest.Id = "d" + Guid.NewGuid().ToString("N")[..12];
            if (dest.Secret is not null)
                await secrets.SetAsync("dest", dest.Id, "secret", dest.Secret, ct).ConfigureAwait(false);
        }

        // Stripping happens on a copy, so the caller's job keeps its secret fields.
        var clone = CloneWithoutSecrets(job);
        var payload = IpcJson.Serialize(clone);
        // One round-trip timestamp serves both created_utc and updated_utc, so a new row starts
        // with the two equal.
        var now = DateTime.UtcNow.ToString("O");

        await db.WriteAsync(async connection =>
        {
            // Insert, or on id conflict update — sort_order is preserved on update.
            await using var cmd = connection.CreateCommand();
            // For a new id, sort_order is one past the current maximum, so the first job in an
            // empty table gets 1. For an existing id, the subqueries return its stored sort_order
            // and created_utc, and the update clause leaves both columns out.
            cmd.CommandText = """
                INSERT INTO jobs (id, name, enabled, payload, last_run_utc, last_status, next_run_utc, next_kind, sort_order, created_utc, updated_utc)
                VALUES ($id, $name, $enabled, $payload, $last, $status, $next, $kind,
                        COALESCE((SELECT sort_order FROM jobs WHERE id = $id), (SELECT COALESCE(MAX(sort_order), 0) + 1 FROM jobs)),
                        COALESCE((SELECT created_utc FROM jobs WHERE id = $id), $now), $now)
                ON CONFLICT(id) DO UPDATE SET
                    name = excluded.name, enabled = excluded.enabled, payload = excluded.payload,
                    last_run_utc = excluded.last_run_utc, last_status = excluded.last_status,
                    next_run_utc = excluded.next_run_utc, next_kind = excluded.next_kind,
                    updated_utc = excluded.updated_utc
                """;
            cmd.Parameters.AddWithValue("$id", job.Id);
            cmd.Parameters.AddWithValue("$name", job.Name);
            // Any value other than an explicit false is stored as 1.
            cmd.Parameters.AddWithValue("$enabled", job.Enabled != false ? 1 : 0);
            cmd.Parameters.AddWithValue("$payload", payload);
            cmd.Parameters.AddWithValue("$last", (object?)BrarevelDatabase.Utc(job.LastRunUtc) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$status", (int)job.LastStatus);
            cmd.Parameters.AddWithValue("$next", (object?)BrarevelDatabase.Utc(job.NextRunUtc) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$kind", (int)job.NextRunKind);
            cmd.Parameters.AddWithValue("$now", now);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Run engine updates next/last run and status as part of scheduling.</summary>
    public async Task UpdateRunStateAsync(string jobId, DateTime? lastRunUtc, RunStatus status,
        DateTime? nextRunUtc, BackupKind nextKind, CancellationToken ct = default)
    {
        await db.WriteAsync(async connection =>
        {
            await using var cmd = connection.CreateCommand();
            // Only the run-state columns and updated_utc change; the payload is untouched, and an
            // unknown id matches no row.
            cmd.CommandText = """
                UPDATE jobs SET last_run_utc = $last, last_status = $status,
                                next_run_utc = $next, next_kind = $kind, updated_utc = $now
                WHERE id = $id
                """;
            cmd.Parameters.AddWithValue("$id", jobId);
            cmd.Parameters.AddWithValue("$last", (object?)BrarevelDatabase.Utc(lastRunUtc) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$status", (int)status);
            cmd.Parameters.AddWithValue("$next", (object?)BrarevelDatabase.Utc(nextRunUtc) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$kind", (int)nextKind);
            cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    public async Task DeleteAsync(string id, CancellationToken ct = default)
    {
        // The job is read before deleting so its destination ids are still available for purging.
        // If it is missing, only the job-scope purge runs.
        var job = Get(id);
        await db.WriteAsync(async connection =>
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = "DELETE FROM jobs WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", id);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);

        // Secrets are purged only after the row is gone.
        await secrets.PurgeAsync("job", id, ct).ConfigureAwait(false);
        if (job is not null)
            foreach (var d in job.Destinations) await secrets.PurgeAsync("dest", d.Id, ct).ConfigureAwait(false);
    }

    private static JobDto CloneWithoutSecrets(JobDto job)
    {
        // Round-trip through JSON for a deep copy, then strip the secret-bearing members.
        var clone = IpcJson.Deserialize<JobDto>(IpcJson.Serialize(job))!;
        clone.Connection.Password = null;
        clone.Connection.SshPassword = null;
        clone.Files.SharePassword = null;
        clone.Webhook.Url = null;
        // Host identities are opted-in per request at run time and never persisted as
        // confirmations — a host has to prove itself again on every run, until trusted.
        clone.Connection.TrustNewIdentity = false;
        foreach (var dest in clone.Destinations)
        {
            dest.Secret = null;
            dest.TrustNewIdentity = false;
        }
        return clone;
    }

    /// <summary>"chat.example.dev/…91ac" for the form; never the full URL.</summary>
    internal static string WebhookHint(string? url)
    {
        // Null, empty or whitespace input yields an empty hint.
        if (string.IsNullOrWhiteSpace(url)) return "";
        // A value of four characters or fewer shows only bullets, one per character, so none of
        // its characters appear.
        var tail = url.Length > 4 ? url[^4..] : new string('•', url.Length);
        // An absolute URL on host chat.example.dev ending in 91ac gives "chat.example.dev/…91ac",
        // while a string that is not an absolute URI gives just "…" and the tail.
        return System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri)
            ? $"{uri.Host}/…{tail}"
            : $"…{tail}";
    }
}
