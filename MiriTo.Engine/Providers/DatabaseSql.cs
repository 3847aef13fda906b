/*
 * Runs SQL against the named database on SQL Server, Azure SQL, MySQL, Firebird or, for any other
 * engine value, PostgreSQL. One path asks whether a query returns at least one row. The other
 * splits a script into batches with SplitBatches and runs them in order on one open connection,
 * returning how many batches ran. Every engine except SQL Server and Azure SQL goes through an
 * SshTunnel that is opened before the connection and disposed after it. Firebird scripts are split
 * at line-ending semicolons, and PsqlBlockOpen keeps procedure, trigger, function and EXECUTE
 * BLOCK bodies together.
 */
using MySqlConnector;
using Npgsql;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.SqlClient;
using MiriTo.Contracts;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace MiriTo.Engine.Providers;

// ════════════════════════════════════════════════════════════════════════════
// DatabaseSql.cs
//
// Niedrigrangige Datenbank-Funktionen: ExecuteScript, HasRows.
// ════════════════════════════════════════════════════════════════════════════

/// <summary>Niedrigrangige Datenbank-Operationen pro Engine.</summary>
public static partial class DatabaseSql
{
    /// <summary>
    /// Command timeout in seconds, set on every command, so each batch of a script gets its own 300
    /// seconds rather than the script as a whole.
    /// </summary>
    private const int TimeoutSeconds = 300;

    /// <summary>Führt eine Abfrage aus und liefert true, wenn sie >= 1 Zeile liefert.</summary>
    public static async Task<bool> HasRowsAsync(ConnectionDto connection, string? password, string database, string query, Action<LogLevel, string> log, CancellationToken ct)
    {
        switch (connection.Engine)
        {
            case DbEngine.SqlServer:
            case DbEngine.AzureSql:
                // SQL Server and Azure SQL take no tunnel: the connection string is built from the
                // connection, password and database alone.
                await using (SqlConnection sql = new(SqlServerProvider.BuildConnectionString(connection, password, database)))
                {
                    await sql.OpenAsync(ct).ConfigureAwait(false);
                    await using SqlCommand cmd = new(query, sql) { CommandTimeout = TimeoutSeconds };
                    await using SqlDataReader reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                    // ReadAsync is true as soon as a first row arrives, so the result is true for
                    // one row or more and false for an empty result; no further rows are read.
                    return await reader.ReadAsync(ct).ConfigureAwait(false);
                }
            case DbEngine.MySql:
            {
                // The connection string takes host and port from the tunnel object, not from the
                // connection directly.
                SshTunnel tunnel = SshTunnel.OpenIfConfigured(connection, connection.SshPassword, log);
                try
                {
                    await using MySqlConnection mysql = new(MySqlProvider.BuildConnectionString(connection, password, tunnel.Host, tunnel.Port, database));
                    await mysql.OpenAsync(ct).ConfigureAwait(false);
                    await using MySqlCommand cmd = new(query, mysql) { CommandTimeout = TimeoutSeconds };
                    await using MySqlDataReader reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                    return await reader.ReadAsync(ct).ConfigureAwait(false);
                }
                finally
                {
                    // Connection, command and reader are declared with await using inside the try,
                    // so they are disposed before the tunnel, and the tunnel is disposed even when
                    // opening or reading throws.
                    tunnel.Dispose();
                }
            }
            case DbEngine.Firebird:
            {
                SshTunnel tunnel = SshTunnel.OpenIfConfigured(connection, connection.SshPassword, log);
                try
                {
                    await using FbConnection fb = new(FirebirdProvider.BuildConnectionString(connection, password, tunnel.Host, tunnel.Port, database));
                    await fb.OpenAsync(ct).ConfigureAwait(false);
                    await using FbCommand cmd = new(query, fb) { CommandTimeout = TimeoutSeconds };
                    await using FbDataReader reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                    return await reader.ReadAsync(ct).ConfigureAwait(false);
                }
                finally
                {
                    tunnel.Dispose();
                }
            }
            // Every engine value not listed above, PostgreSQL included, uses Npgsql.
            default:
            {
                SshTunnel tunnel = SshTunnel.OpenIfConfigured(connection, connection.SshPassword, log);
                try
                {
                    await using NpgsqlConnection pg = new(PostgreSqlProvider.BuildConnectionString(connection, password, tunnel.Host, tunnel.Port, database));
                    await pg.OpenAsync(ct).ConfigureAwait(false);
                    await using NpgsqlCommand cmd = new(query, pg) { CommandTimeout = TimeoutSeconds };
                    await using NpgsqlDataReader reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                    return await reader.ReadAsync(ct).ConfigureAwait(false);
                }
                finally
                {
                    tunnel.Dispose();
                }
            }
        }
    }

    /// <summary>Fuehrt alle Batches eines Scripts nacheinander aus.</summary>
    
    public static async Task<int> ExecuteScriptAsync(ConnectionDto connection, string? password, string database, string script, Action<LogLevel, string> log, CancellationToken ct)
    {
        // Splitting happens before any connection is made, so an empty or whitespace-only script
        // opens neither connection nor tunnel and returns 0.
        List<string> batches = SplitBatches(connection.Engine, script);
        if (batches.Count == 0)
            return 0;
        switch (connection.Engine)
        {
        case DbEngine.SqlServer:
            case DbEngine.AzureSql:
            await using (SqlConnection sql = new(SqlServerProvider.BuildConnectionString(connection, password, database)))
                {
                    // Server info messages are written to the log at Success level with a
                    // two-space indent; the handler is attached before the connection opens.
                    sql.InfoMessage += (_, e) => log(LogLevel.Success, "  " + e.Message);
                    await sql.OpenAsync(ct).ConfigureAwait(false);
                    // Batches run one after another on the same connection with no transaction; if
                    // one throws, the exception leaves the method and the earlier batches stay
                    // executed.
                    foreach (string batch in batches)
                    {
                        await using SqlCommand cmd = new(batch, sql) { CommandTimeout = TimeoutSeconds };
                        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                    }
                }

                break;
            case DbEngine.MySql:
                {
                    SshTunnel tunnel = SshTunnel.OpenIfConfigured(connection, connection.SshPassword, log);
                    try
                    {
                        await using MySqlConnection mysql = new(MySqlProvider.BuildConnectionString(connection, password, tunnel.Host, tunnel.Port, database));
                        await mysql.OpenAsync(ct).ConfigureAwait(false);
                        foreach (string batch in batches)
                        {
                            await using MySqlCommand cmd = new(batch, mysql) { CommandTimeout = TimeoutSeconds };
                            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        tunnel.Dispose();
                    }
                }

                break;
            case DbEngine.Firebird:
                {
                    SshTunnel tunnel = SshTunnel.OpenIfConfigured(connection, connection.SshPassword, log);
                    try
                    {
                        await using FbConnection fb = new(FirebirdProvider.BuildConnectionString(connection, password, tunnel.Host, tunnel.Port, database));
                        await fb.OpenAsync(ct).ConfigureAwait(false);
                        foreach (string batch in batches)
                        {
                            await using FbCommand cmd = new(batch, fb) { CommandTimeout = TimeoutSeconds };
                            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        tunnel.Dispose();
                    }
                }

                break;
            default:
                {
                    SshTunnel tunnel = SshTunnel.OpenIfConfigured(connection, connection.SshPassword, log);
                    try
                    {
                        await using NpgsqlConnection pg = new(PostgreSqlProvider.BuildConnectionString(connection, password, tunnel.Host, tunnel.Port, database));
                        // PostgreSQL notices go to the log the same way as SQL Server info
                        // messages; the MySQL and Firebird paths forward none.
                        pg.Notice += (_, e) => log(LogLevel.Success, "  " + e.Notice.MessageText);
                        await pg.OpenAsync(ct).ConfigureAwait(false);
                        foreach (string batch in batches)
                        {
                            await using NpgsqlCommand cmd = new(batch, pg) { CommandTimeout = TimeoutSeconds };
                            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        tunnel.Dispose();
                    }
                }

                break;
        }
        // The result counts batches run, not rows affected; the ExecuteNonQueryAsync results are
        // discarded.
        return batches.Count;
    }
    
    /// <summary>
    /// Splittet ein Script an GO-Zeilen (SQL Server) bzw. Statementgrenzen (Firebird).
    /// MySQL, PostgreSQL und SQLite kennen GO nicht; die Script-Datei ist bereits ein
    /// Batch.
    /// </summary>
    public static List<string> SplitBatches(DbEngine engine, string script)
    {
        if (string.IsNullOrWhiteSpace(script))
            return new();
        // Turning CRLF into LF lets the Multiline $ anchors match at line ends: without it, a \r
        // after a semicolon would keep FirebirdStatementEnd from matching.
        string text = script.Replace("\r\n", "\n");
        IEnumerable<string> parts;
        switch (engine)
        {
            case DbEngine.SqlServer:
            case DbEngine.AzureSql:
                // Split drops each GO line, so "A\nGO\nB" gives "A\n" and "\nB", later trimmed to
                // A and B; a count such as GO 3 is removed with the line, so that batch runs once.
                parts = GoLine().Split(text);
                break;
            case DbEngine.Firebird:
                // The body of a procedure, trigger, function or EXECUTE BLOCK keeps its own
                // line-ending semicolons: a fragment joins the one before while that block is open.
                List<string> statements = new();
                // Splitting removes each line-ending semicolon, and joined fragments get theirs
                // back. Example: "CREATE PROCEDURE P AS\nBEGIN\n x = 1;\nEND;\nSELECT 1;" gives
                // "...x = 1", "\nEND", "\nSELECT 1" and "". The first is open, with a BEGIN and no
                // END, so ";\nEND" is appended to it. That statement is now closed, so SELECT 1
                // starts a new one.
                foreach (string fragment in FirebirdStatementEnd().Split(text))
                {
                    if (statements.Count > 0 && PsqlBlockOpen(statements[^1]))
                        statements[^1] += ";" + fragment;
                    else
                        statements.Add(fragment);
                }
                parts = statements;
                break;
            default:
                // Other engines get the whole script as one batch, unchanged apart from line
                // endings and outer whitespace.
                parts = [text];
                break;
            }
            // Trimming and dropping empty parts removes the empty piece after a final semicolon or
            // GO, and any blank batch between two GO lines.
            return new List<string>(parts.Select(p => p.Trim()).Where(p => p.Length > 0));
        }

    /// <summary>
    /// Matches a line holding only GO in any case, optionally followed by a number and a --
    /// comment; GO inside other text, or GOTO, does not match.
    /// </summary>
    [GeneratedRegex(@"^\s*GO(?:\s+\d+)?\s*(?:--[^\n]*)?$", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex GoLine();

    /// <summary>
    /// A semicolon followed only by spaces or tabs up to the line end; a semicolon in the middle of
    /// a line does not split.
    /// </summary>
    [GeneratedRegex(@";[ \t]*$", RegexOptions.Multiline)]
    private static partial Regex FirebirdStatementEnd();

    /// <summary>
    /// True while a statement that gives a procedure, trigger or function a body, or an EXECUTE
    /// BLOCK, has not closed that body: before its first BEGIN, or while BEGIN and CASE outnumber
    /// END. Words in quotes and comments are not counted.
    /// </summary>
    private static bool PsqlBlockOpen(string statement)
    {
        // A statement that does not start a PSQL body is never held open, so ordinary statements
        // always end at their line-ending semicolon.
        if (!PsqlBlockStart().IsMatch(statement))
            return false;
        int depth = 0;
        bool begun = false;
        foreach (Match word in BlockWord().Matches(statement))
        {
            // Quoted texts and comments match with an empty group 1 and are skipped, so 'END' or
            // -- END changes nothing; upper-casing lets begin and End count.
            string keyword = word.Groups[1].Value.ToUpperInvariant();
            if (keyword.Length == 0)
                continue;
            // Only BEGIN marks the body as begun; CASE raises depth like BEGIN because a CASE also
            // closes with END.
            begun |= keyword == "BEGIN";
            depth += keyword == "END" ? -1 : 1;
        }
        // Before the first BEGIN the block stays open, which keeps semicolon-ended DECLARE lines
        // with their procedure. Example: BEGIN, CASE, END leaves depth 1 and stays open; another
        // END brings depth to 0 and closes it.
        return !begun || depth > 0;
    }

    /// <summary>CREATE, ALTER or RECREATE of a procedure, trigger or function up to its AS, or EXECUTE BLOCK, after any -- comment lines.</summary>
    [GeneratedRegex(@"^(?:\s*--[^\n]*)*\s*(?:(?:CREATE(?:\s+OR\s+ALTER)?|ALTER|RECREATE)\s+(?:PROCEDURE|TRIGGER|FUNCTION)|EXECUTE\s+BLOCK)\b[^;]*?\bAS\b", RegexOptions.IgnoreCase)]
    private static partial Regex PsqlBlockStart();

    /// <summary>A quoted text or a comment, which is skipped, or BEGIN, CASE or END as a word.</summary>
    [GeneratedRegex(@"'[^']*'|""[^""]*""|--[^\n]*|/\*[\s\S]*?\*/|\b(BEGIN|CASE|END)\b", RegexOptions.IgnoreCase)]
    private static partial Regex BlockWord();
}
