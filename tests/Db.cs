using System.IO;
using System.Data;
using System.Linq;
using exnServerHost;
using HostServices;
using ILVSLib;
using ILVSLib.Datastores;
using Xunit;

// The services keep process-wide state (the user id, the app flags, ProjectsService.CheckingDB).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>New database files, and SQL run on them beside the services; values go in as @p0, @p1 ...</summary>
static class Db
{
    /// <summary>A new database file holding the sample budget of stubs/budget.sql.</summary>
    public static DatastoreSpec New(string flags = "BudgetId=1")
    {
        DatastoreSpec spec = new DatastoreSpec { DatabaseFile = Path.GetTempFileName(), ServiceSpecificFlags = flags };
        Open(spec).ExecScript(File.ReadAllText("budget.sql"));
        return spec;
    }

    public static void Exec(DatastoreSpec spec, string sql, params object[] values)
    {
        Open(spec).ExecScript(sql, null, Names(values), values);
    }

    public static DataTable Table(DatastoreSpec spec, string sql, params object[] values)
    {
        return Open(spec).CreateAndLoadDatatable("t", sql, null, Names(values), values);
    }

    private static Datastore Open(DatastoreSpec spec)
    {
        return Datastores.CreateDatastore(SQLServerDatastore.PrepareConnectionString(spec), ConnectionType.DBConnection);
    }

    private static string Names(object[] values)
    {
        return string.Join(";", values.Select((v, i) => "@p" + i));
    }
}
