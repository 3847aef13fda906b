using System.Data;
using Microsoft.Data.SqlClient;
using MiriTo.Contracts;

namespace MiriTo.Engine.Providers;

/// <summary>
/// Copies tables from a restored scratch copy of a SQL Server database back into the live database
/// on the same server: beside the originals under a suffixed name, or over the live table's rows.
/// One table failing does not stop the others; each result says what happened to it.
/// </summary>
public sealed class SqlServerTableRecovery(
    ConnectionDto connection, string password, string scratchDb, string targetDb, Action<LogLevel, string> log)
{
    /// <summary>"Invoices" → "dbo.Invoices", "[sales].[Orders]" → "sales.Orders"; blank stays "dbo.".</summary>
    public static string Normalise(string name)
    {
        var (schema, table) = Split(name);
        return schema + "." + table;
    }

    private static (string Schema, string Table) Split(string name)
    {
        var text = (name ?? "").Trim();
        // "].[" is looked for first, so a dot inside a bracketed name does not split it.
        // "[a.b].[c]" gives schema a.b and table c. Otherwise the first dot splits: "sales.Orders"
        // gives sales and Orders.
        var dot = text.IndexOf("].[", StringComparison.Ordinal) is var b and >= 0 ? b + 1 : text.IndexOf('.');
        var schema = dot > 0 ? Unbracket(text[..dot]) : "";
        var table = Unbracket(dot > 0 ? text[(dot + 1)..] : text);
        return (schema.Length == 0 ? "dbo" : schema, table);
    }

    private static string Unbracket(string part)
    {
        part = part.Trim();
        // Doubled closing brackets are unescaped: "[a]]b]" becomes a]b.
        return part.Length >= 2 && part[0] == '[' && part[^1] == ']' ? part[1..^1].Replace("]]", "]") : part;
    }

    public async Task<List<TableRestoreResultDto>> RunAsync(
        List<string> tables, TableRestoreMode mode, string suffix, CancellationToken ct)
    {
        var results = new List<TableRestoreResultDto>();
        // The scratch copy is reached by three-part names over this same connection, so it must be
        // on the target's server.
        await using var sql = new SqlConnection(SqlServerProvider.BuildConnectionString(connection, password, targetDb));
        await sql.OpenAsync(ct).ConfigureAwait(false);

        foreach (var wanted in tables)
        {
            ct.ThrowIfCancellationRequested();
            var (schema, table) = Split(wanted);
            // The result is added before any work, so every requested table is reported, including
            // skipped and failed ones.
            var result = new TableRestoreResultDto { Table = schema + "." + table };
            results.Add(result);
            try
            {
                var source = Name(scratchDb, schema, table);
                if (!await ExistsAsync(sql, source, ct).ConfigureAwait(false))
                {
                    result.Note = "The table is not in the backup.";
                    continue;
                }

                if (mode == TableRestoreMode.SideBySide)
                {
                    // An empty suffix falls back to "_recovered", so Invoices becomes
                    // Invoices_recovered.
                    var name = table + (string.IsNullOrEmpty(suffix) ? "_recovered" : suffix);
                    var target = Name(targetDb, schema, name);
                    result.Target = schema + "." + name;
                    // An existing side-by-side table is never overwritten.
                    if (await ExistsAsync(sql, target, ct).ConfigureAwait(false))
                    {
                        result.Note = $"{result.Target} already exists. Rename or drop it, or choose another suffix.";
                        continue;
                    }
                    result.Rows = await ExecAsync(sql, null, $"SELECT * INTO {target} FROM {source}", ct).ConfigureAwait(false);
                }
                else
                {
                    var target = Name(targetDb, schema, table);
                    result.Target = result.Table;
                    if (!await ExistsAsync(sql, target, ct).ConfigureAwait(false))
                    {
                        // Nothing to replace: the table comes back whole.
                        result.Rows = await ExecAsync(sql, null, $"SELECT * INTO {target} FROM {source}", ct).ConfigureAwait(false);
                    }
                    else
                    {
                        result.Rows = await ReplaceRowsAsync(sql, source, target, schema, table, ct).ConfigureAwait(false);
                    }
                }
                result.Recovered = true;
                log(LogLevel.Info, $"{result.Table}: {result.Rows:N0} row(s) into {result.Target}");
            }
            catch (SqlException ex)
            {
                // Only SQL errors are kept per table. A cancellation or any other exception ends
                // the whole recovery.
                result.Recovered = false;
                result.Note = ex.Message;
                log(LogLevel.Warning, $"{result.Table} was not recovered: {ex.Message}");
            }
        }
        return results;
    }

    /// <summary>
    /// Deletes the live rows and inserts the backup's in one transaction, so a failure (a foreign
    /// key that refuses the delete, say) leaves the live table as it was.
    /// </summary>
    private static async Task<long> ReplaceRowsAsync(
        SqlConnection sql, string source, string target, string schema, string table, CancellationToken ct)
    {
        // Computed and rowversion columns cannot be written; everything else is copied by name.
        var columns = new List<string>();
        var identity = false;
        await using (var cmd = new SqlCommand(
            "SELECT c.name, c.is_identity FROM sys.columns c JOIN sys.types ty ON ty.user_type_id = c.user_type_id " +
            "WHERE c.object_id = OBJECT_ID(@name) AND c.is_computed = 0 AND ty.name NOT IN ('timestamp', 'rowversion') " +
            "ORDER BY c.column_id", sql))
        {
            // OBJECT_ID resolves in the connection's database, which is the live one. The column
            // list therefore comes from the live table.
            cmd.Parameters.Add("@name", SqlDbType.NVarChar, 520).Value = SqlServerProvider.Quote(schema) + "." + SqlServerProvider.Quote(table);
            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                columns.Add(SqlServerProvider.Quote(reader.GetString(0)));
                identity |= reader.GetBoolean(1);
            }
        }
        // The same list is used on both sides, so columns match by name, not by position.
        var list = string.Join(", ", columns);

        // If any step throws, the transaction is disposed without a commit and rolls back.
        await using var tx = (SqlTransaction)await sql.BeginTransactionAsync(ct).ConfigureAwait(false);
        await ExecAsync(sql, tx, $"DELETE FROM {target}", ct).ConfigureAwait(false);
        // IDENTITY_INSERT keeps the backup's identity values. It is switched off again because
        // only one table per session may have it on.
        if (identity) await ExecAsync(sql, tx, $"SET IDENTITY_INSERT {target} ON", ct).ConfigureAwait(false);
        var rows = await ExecAsync(sql, tx, $"INSERT INTO {target} ({list}) SELECT {list} FROM {source}", ct).ConfigureAwait(false);
        if (identity) await ExecAsync(sql, tx, $"SET IDENTITY_INSERT {target} OFF", ct).ConfigureAwait(false);
        await tx.CommitAsync(ct).ConfigureAwait(false);
        return rows;
    }

    private static string Name(string database, string schema, string table) =>
        SqlServerProvider.Quote(database) + "." + SqlServerProvider.Quote(schema) + "." + SqlServerProvider.Quote(table);

    private static async Task<bool> ExistsAsync(SqlConnection sql, string name, CancellationToken ct)
    {
        // 'U' matches user tables only, so a view or other object with this name counts as
        // missing.
        await using var cmd = new SqlCommand("SELECT OBJECT_ID(@name, 'U')", sql);
        cmd.Parameters.Add("@name", SqlDbType.NVarChar, 800).Value = name;
        var id = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // OBJECT_ID gives NULL, which arrives as DBNull, when there is no such table.
        return id is not null and not DBNull;
    }

    private static async Task<long> ExecAsync(SqlConnection sql, SqlTransaction? tx, string text, CancellationToken ct)
    {
        // No timeout: a large table takes as long as it takes, and only the token stops it.
        await using var cmd = new SqlCommand(text, sql, tx) { CommandTimeout = 0 };
        return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
