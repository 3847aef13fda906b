using MiriTo.Contracts;

namespace MiriTo.Engine.Providers;

/// <summary>The provider that serves each engine, and the port each engine listens on by default.</summary>
public static class ProviderFactory
{
    public static IBackupProvider Create(DbEngine engine) => engine switch
    {
        DbEngine.SqlServer => new SqlServerProvider(),
        DbEngine.AzureSql => new AzureSqlProvider(),
        DbEngine.MySql => new MySqlProvider(),
        // Amazon RDS is reached as a managed PostgreSQL endpoint, with the same tools.
        DbEngine.PostgreSql or DbEngine.AmazonRds => new PostgreSqlProvider(engine),
        DbEngine.Firebird => new FirebirdProvider(),
        DbEngine.Files => new FileSetProvider(),
        _ => throw new NotSupportedException($"No backup provider serves the engine {engine}."),
    };

    public static int DefaultPort(DbEngine engine) => engine switch
    {
        DbEngine.MySql => 3306,
        DbEngine.PostgreSql or DbEngine.AmazonRds => 5432,
        DbEngine.Firebird => 3050,
        DbEngine.Files => 0,
        _ => 1433,
    };
}
