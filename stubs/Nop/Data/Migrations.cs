// Stand-in for nopCommerce (Nop.Data.Migrations): migration attribute and the runner the host installs plugins with.
using System.Globalization;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Runner;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Data.Migrations;

public enum MigrationProcessType
{
    NoMatter,
    Installation,
    Update
}

/// <summary>Migration whose version is the UTC ticks of its date ("yyyy/MM/dd HH:mm:ss:fffffff").</summary>
public class NopMigrationAttribute : MigrationAttribute
{
    public NopMigrationAttribute(string dateTime, string description, MigrationProcessType processType = MigrationProcessType.NoMatter)
        : base(GetVersion(dateTime), description)
    {
        ProcessType = processType;
    }

    /// <summary>
    /// Nothing in this stub's runner reads it, so every migration runs whatever its process type,
    /// unlike nopCommerce, which picks migrations by installation or update.
    /// </summary>
    public MigrationProcessType ProcessType { get; }

    private static long GetVersion(string dateTime) =>
        DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).Ticks;
}

/// <summary>Runs an assembly's migrations against the host's SQLite database.</summary>
internal static class MigrationManager
{
    public static void ApplyUpMigrations(string connectionString, Assembly assembly) => Run(connectionString, assembly, runner => runner.MigrateUp());

    /// <summary>Runs the migrations' Down; returns the names of the tables they dropped.</summary>
    public static IList<string> ApplyDownMigrations(string connectionString, Assembly assembly)
    {
        // nopCommerce's ApplyDownMigrations returns nothing; here the dropped tables are found by
        // comparing SQLite's table list before and after the rollback.
        var tables = TableNames(connectionString);
        Run(connectionString, assembly, runner => runner.MigrateDown(0));
        return tables.Except(TableNames(connectionString)).ToList();
    }

    private static List<string> TableNames(string connectionString)
    {
        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        using var command = new SqliteCommand("SELECT name FROM sqlite_master WHERE type = 'table'", connection);
        using var reader = command.ExecuteReader();
        var names = new List<string>();
        while (reader.Read())
            names.Add(reader.GetString(0));
        return names;
    }

    private static void Run(string connectionString, Assembly assembly, Action<IMigrationRunner> action)
    {
        using var provider = new ServiceCollection()
            .AddFluentMigratorCore()
            .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(connectionString).ScanIn(assembly).For.Migrations())
            .BuildServiceProvider(false);
        using var scope = provider.CreateScope();
        action(scope.ServiceProvider.GetRequiredService<IMigrationRunner>());
    }
}
