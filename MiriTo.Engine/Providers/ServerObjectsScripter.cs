/*
 * Builds a re-runnable T-SQL script of a SQL Server's server-level objects from one open
 * connection. CaptureAsync writes a header, then runs four writers in a fixed order: logins,
 * server roles, linked servers and Agent jobs. Each writer fills its own buffer and returns how
 * many items it wrote. A part is appended to the shared script only when it finishes without a
 * SqlException and wrote at least one item. The captured and skipped lists are shared across all
 * parts, and LinkedServersAsync also adds its own notes to the skipped list.
 */
using System.Text;
using Microsoft.Data.SqlClient;

namespace MiriTo.Engine.Providers;

/// <summary>
/// Scripts what a SQL Server keeps outside its databases and a database restore does not bring
/// back: logins (SQL logins with their password hashes and SIDs, so restored users still map),
/// user-defined server roles and their members, linked servers and SQL Server Agent jobs. Each
/// part that the account cannot read is skipped and named, and the rest is still captured.
/// </summary>
public static class ServerObjectsScripter
{
    /// <summary>What was captured, what was skipped and why, and the script itself.</summary>
    public sealed record Capture(IReadOnlyList<string> Captured, IReadOnlyList<string> Skipped, string Script)
    {
        /// <summary>
        /// True when no part contributed anything to the script, even if Skipped has entries.
        /// </summary>
        public bool Empty => Captured.Count == 0;
    }

    /// <summary>
    /// Returns the whole script with Captured and Skipped lists for reporting. The header switches
    /// to master, where the CREATE LOGIN and server role statements are meant to run.
    /// </summary>
    public static async Task<Capture> CaptureAsync(SqlConnection connection, CancellationToken ct)
    {
        var script = new StringBuilder();
        script.AppendLine("-- Server-level objects captured by MiriTo Backup on " + DateTime.UtcNow.ToString("u"));
        script.AppendLine("-- Run on the server being rebuilt, after the databases are restored.");
        script.AppendLine("USE [master];");
        script.AppendLine("GO");
        var captured = new List<string>();
        var skipped = new List<string>();

        // Runs one writer against a fresh buffer, so a part that fails partway adds none of its
        // statements to the script; the failure is recorded as the label plus the server's message
        // instead.
        async Task Part(string label, Func<StringBuilder, Task<int>> write)
        {
            var part = new StringBuilder();
            try
            {
                var count = await write(part).ConfigureAwait(false);
                // A part with nothing in it adds no heading and no entry to Captured.
                if (count == 0) return;
                captured.Add($"{count} {label}");
                script.AppendLine().AppendLine("-- " + label).Append(part);
            }
            catch (SqlException ex)
            {
                skipped.Add($"{label} ({ex.Message})");
            }
        }

        // Logins come first so that the ALTER SERVER ROLE ... ADD MEMBER statements written later
        // can refer to logins the script has already recreated.
        await Part("login(s)", sb => LoginsAsync(connection, sb, ct)).ConfigureAwait(false);
        await Part("server role(s)", sb => RolesAsync(connection, sb, ct)).ConfigureAwait(false);
        await Part("linked server(s)", sb => LinkedServersAsync(connection, sb, skipped, ct)).ConfigureAwait(false);
        await Part("Agent job(s)", sb => AgentJobsAsync(connection, sb, ct)).ConfigureAwait(false);
        return new Capture(captured, skipped, script.ToString());
    }

    /// <summary>
    /// Writes one guarded CREATE LOGIN per row and returns the number written; a SQL login with no
    /// stored hash is neither written nor counted. The filter keeps SQL logins ('S'), Windows
    /// logins ('U') and Windows groups ('G'), and leaves out sa, the '##' internal logins and the
    /// NT SERVICE and NT AUTHORITY accounts.
    /// </summary>
    private static async Task<int> LoginsAsync(SqlConnection connection, StringBuilder sb, CancellationToken ct)
    {
        const string sql =
            """
            SELECT p.name, p.type, p.is_disabled, p.default_database_name, p.sid,
                   l.password_hash, l.is_policy_checked, l.is_expiration_checked
            FROM sys.server_principals p
            LEFT JOIN sys.sql_logins l ON l.principal_id = p.principal_id
            WHERE p.type IN ('S', 'U', 'G') AND p.name <> 'sa' AND p.name NOT LIKE '##%'
              AND p.name NOT LIKE 'NT SERVICE\%' AND p.name NOT LIKE 'NT AUTHORITY\%'
            ORDER BY p.name
            """;
        var count = 0;
        await using var cmd = new SqlCommand(sql, connection) { CommandTimeout = 60 };
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var name = reader.GetString(0);
            var type = reader.GetString(1);
            // A login without a default database gets master.
            var database = reader.IsDBNull(3) ? "master" : reader.GetString(3);
            string create;
            if (type == "S")
            {
                // A login without a stored hash cannot be recreated as it was; it is left out.
                if (reader.IsDBNull(5)) continue;
                // WITH PASSWORD = 0x... HASHED reuses the existing hash, so the password never
                // appears in clear text. Keeping the SID means database users restored from a
                // backup still match the login.
                create = $"CREATE LOGIN {SqlServerProvider.Quote(name)} WITH PASSWORD = {Hex((byte[])reader[5])} HASHED, " +
                         $"SID = {Hex((byte[])reader[4])}, DEFAULT_DATABASE = {SqlServerProvider.Quote(database)}, " +
                         $"CHECK_POLICY = {(reader.GetBoolean(6) ? "ON" : "OFF")}, CHECK_EXPIRATION = {(reader.GetBoolean(7) ? "ON" : "OFF")};";
            }
            else
            {
                create = $"CREATE LOGIN {SqlServerProvider.Quote(name)} FROM WINDOWS WITH DEFAULT_DATABASE = {SqlServerProvider.Quote(database)};";
            }
            // The SUSER_ID guard skips any login that already exists, so the script can be run
            // more than once on the same server.
            sb.AppendLine($"IF SUSER_ID({SqlServerProvider.Literal(name)}) IS NULL");
            sb.AppendLine("    " + create);
            // A disabled login is created first and then disabled, because the ALTER only applies
            // to the login that now exists.
            if (reader.GetBoolean(2))
                sb.AppendLine($"ALTER LOGIN {SqlServerProvider.Quote(name)} DISABLE;");
            sb.AppendLine("GO");
            count++;
        }
        return count;
    }

    /// <summary>
    /// Writes user-defined roles, then memberships of all roles. The returned count adds both
    /// together: for example, two roles and three memberships are reported as "5 server role(s)".
    /// </summary>
    private static async Task<int> RolesAsync(SqlConnection connection, StringBuilder sb, CancellationToken ct)
    {
        var count = 0;
        await using (var cmd = new SqlCommand(
            "SELECT name FROM sys.server_principals WHERE type = 'R' AND is_fixed_role = 0 AND name <> 'public' ORDER BY name",
            connection) { CommandTimeout = 60 })
        await using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                var name = reader.GetString(0);
                // Fixed roles and public are excluded by the query, so only roles that a restore
                // would not bring back are created here.
                sb.AppendLine($"IF SUSER_ID({SqlServerProvider.Literal(name)}) IS NULL CREATE SERVER ROLE {SqlServerProvider.Quote(name)};");
                count++;
            }
        }

        // Memberships of every role, fixed ones included (sysadmin members matter most).
        await using (var cmd = new SqlCommand(
            """
            SELECT r.name, m.name
            FROM sys.server_role_members rm
            JOIN sys.server_principals r ON r.principal_id = rm.role_principal_id
            JOIN sys.server_principals m ON m.principal_id = rm.member_principal_id
            WHERE m.name <> 'sa' AND m.name NOT LIKE '##%' AND m.name NOT LIKE 'NT SERVICE\%' AND m.name NOT LIKE 'NT AUTHORITY\%'
            ORDER BY r.name, m.name
            """, connection) { CommandTimeout = 60 })
        await using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                sb.AppendLine($"ALTER SERVER ROLE {SqlServerProvider.Quote(reader.GetString(0))} ADD MEMBER {SqlServerProvider.Quote(reader.GetString(1))};");
                count++;
            }
        }
        // One GO closes the whole batch of role statements, and it is written only if at least one
        // statement came before it.
        if (count > 0) sb.AppendLine("GO");
        return count;
    }

    /// <summary>
    /// Recreates each linked server through sp_addlinkedserver behind an existence guard. For every
    /// server it writes, it also adds a note to the shared skipped list.
    /// </summary>
    private static async Task<int> LinkedServersAsync(SqlConnection connection, StringBuilder sb, List<string> skipped, CancellationToken ct)
    {
        var count = 0;
        await using var cmd = new SqlCommand(
            "SELECT name, product, provider, data_source, provider_string, catalog FROM sys.servers WHERE is_linked = 1 ORDER BY name",
            connection) { CommandTimeout = 60 };
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // A NULL column becomes the bare keyword NULL, so the procedure receives a real NULL
            // rather than an empty string.
            string Text(int i) => reader.IsDBNull(i) ? "NULL" : SqlServerProvider.Literal(reader.GetString(i));
            var name = reader.GetString(0);
            sb.AppendLine($"IF NOT EXISTS (SELECT 1 FROM sys.servers WHERE name = {SqlServerProvider.Literal(name)})");
            sb.AppendLine($"    EXEC master.dbo.sp_addlinkedserver @server = {SqlServerProvider.Literal(name)}, @srvproduct = {Text(1)}, " +
                          $"@provider = {Text(2)}, @datasrc = {Text(3)}, @provstr = {Text(4)}, @catalog = {Text(5)};");
            sb.AppendLine("GO");
            // The remote passwords its logins map to are not readable, so they are not in the script.
            skipped.Add($"the remote login passwords of linked server {name} (set them again with sp_addlinkedsrvlogin)");
            count++;
        }
        return count;
    }

    private static async Task<int> AgentJobsAsync(SqlConnection connection, StringBuilder sb, CancellationToken ct)
    {
        // The job list is read to the end, which closes its reader before the step and schedule
        // queries open new readers on the same connection.
        var jobs = new List<(Guid Id, string Name, bool Enabled, string? Description)>();
        await using (var cmd = new SqlCommand(
            "SELECT job_id, name, enabled, description FROM msdb.dbo.sysjobs ORDER BY name", connection) { CommandTimeout = 60 })
        await using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            // sysjobs.enabled is a tinyint, so it is read as a byte and compared with 1.
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
                jobs.Add((reader.GetGuid(0), reader.GetString(1), reader.GetByte(2) == 1, reader.IsDBNull(3) ? null : reader.GetString(3)));
        }

        // Each job's procedure calls sit in one BEGIN ... END behind the name check, so an
        // existing job keeps its steps and schedules and none are added twice.
        foreach (var job in jobs)
        {
            var jobName = SqlServerProvider.Literal(job.Name);
            sb.AppendLine($"IF NOT EXISTS (SELECT 1 FROM msdb.dbo.sysjobs WHERE name = {jobName})");
            sb.AppendLine("BEGIN");
            sb.AppendLine($"    EXEC msdb.dbo.sp_add_job @job_name = {jobName}, @enabled = {(job.Enabled ? 1 : 0)}, " +
                          $"@description = {SqlServerProvider.Literal(job.Description ?? "")};");

            // Steps are written in step_id order, so on_success_action and on_fail_action values
            // that lead to other steps refer to steps the same script adds. A NULL command becomes
            // an empty string, and a NULL database becomes master.
            await using (var cmd = new SqlCommand(
                "SELECT step_id, step_name, subsystem, command, database_name, on_success_action, on_fail_action " +
                "FROM msdb.dbo.sysjobsteps WHERE job_id = @id ORDER BY step_id", connection) { CommandTimeout = 60 })
            {
                cmd.Parameters.AddWithValue("@id", job.Id);
                await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    sb.AppendLine($"    EXEC msdb.dbo.sp_add_jobstep @job_name = {jobName}, @step_id = {reader.GetInt32(0)}, " +
                                  $"@step_name = {SqlServerProvider.Literal(reader.GetString(1))}, @subsystem = {SqlServerProvider.Literal(reader.GetString(2))}, " +
                                  $"@command = {SqlServerProvider.Literal(reader.IsDBNull(3) ? "" : reader.GetString(3))}, " +
                                  $"@database_name = {SqlServerProvider.Literal(reader.IsDBNull(4) ? "master" : reader.GetString(4))}, " +
                                  $"@on_success_action = {reader.GetByte(5)}, @on_fail_action = {reader.GetByte(6)};");
                }
            }

            // The schedule's frequency and active-window columns are copied as the integers msdb
            // stores, so the rebuilt schedule fires as the original one did.
            await using (var cmd = new SqlCommand(
                "SELECT s.name, s.enabled, s.freq_type, s.freq_interval, s.freq_subday_type, s.freq_subday_interval, " +
                "s.freq_relative_interval, s.freq_recurrence_factor, s.active_start_date, s.active_end_date, " +
                "s.active_start_time, s.active_end_time " +
                "FROM msdb.dbo.sysjobschedules js JOIN msdb.dbo.sysschedules s ON s.schedule_id = js.schedule_id " +
                "WHERE js.job_id = @id ORDER BY s.name", connection) { CommandTimeout = 60 })
            {
                cmd.Parameters.AddWithValue("@id", job.Id);
                await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    sb.AppendLine($"    EXEC msdb.dbo.sp_add_jobschedule @job_name = {jobName}, @name = {SqlServerProvider.Literal(reader.GetString(0))}, " +
                                  $"@enabled = {reader.GetInt32(1)}, @freq_type = {reader.GetInt32(2)}, @freq_interval = {reader.GetInt32(3)}, " +
                                  $"@freq_subday_type = {reader.GetInt32(4)}, @freq_subday_interval = {reader.GetInt32(5)}, " +
                                  $"@freq_relative_interval = {reader.GetInt32(6)}, @freq_recurrence_factor = {reader.GetInt32(7)}, " +
                                  $"@active_start_date = {reader.GetInt32(8)}, @active_end_date = {reader.GetInt32(9)}, " +
                                  $"@active_start_time = {reader.GetInt32(10)}, @active_end_time = {reader.GetInt32(11)};");
                }
            }

            // sp_add_jobserver assigns the job to a server; Agent does not run a job that has no
            // target server.
            sb.AppendLine($"    EXEC msdb.dbo.sp_add_jobserver @job_name = {jobName};");
            sb.AppendLine("END");
            sb.AppendLine("GO");
        }
        // The count is the number of jobs, whatever steps or schedules each one has.
        return jobs.Count;
    }

    /// <summary>
    /// Renders bytes as a T-SQL binary literal in uppercase hex: for example, the bytes 0x01 and
    /// 0xAB become 0x01AB.
    /// </summary>
    private static string Hex(byte[] value) => "0x" + Convert.ToHexString(value);
}
