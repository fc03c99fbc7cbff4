/*
 * Tests that reading Datastore from a new aceProjectsHostServices brings a projects database to
 * DBVersion 1.007 and exnDBVersion 2.19. The helpers build a fresh database or rewind one to 1.006
 * without the owners table. Each test then checks the tables, versions and indexes that result.
 * The static ProjectsService.CheckingDB flag is shared by every test, so any test that sets it
 * must clear it again.
 */
using System;
using System.Data;
using System.Linq;
using aceHost;
using HostServices;
using ILStandardLIB;
using Xunit;

public class ProjectsDatabaseTests
{
    private static DatastoreSpec NewProjectsDatabase()
    {
        DatastoreSpec spec = Db.New();
        // Reading Datastore runs the upgrade, so a new database is already at the latest versions
        // when the helper returns.
        Assert.NotNull(new aceProjectsHostServices(spec).Datastore);
        return spec;
    }

    private static DatastoreSpec At1006WithoutOwnersTable()
    {
        DatastoreSpec spec = NewProjectsDatabase();
        // Removing the table and rewinding to 1.006 forces the next Datastore read to take the
        // 1.006 to 1.007 step itself.
        Db.Exec(spec, "Drop Table alcPMOwnersInterfaceToACE");
        Db.Exec(spec, "Update alcDBStatus Set DBVersion = @p0", "1.006");
        return spec;
    }

    private static object[] Versions(DatastoreSpec spec)
    {
        // Single() fails unless alcDBStatus holds exactly one row; the result is [DBVersion,
        // exnDBVersion].
        return Db.Table(spec, "Select DBVersion, exnDBVersion From alcDBStatus").Rows.Cast<DataRow>().Single().ItemArray;
    }

    [Fact]
    public void ANewDatabaseGetsTheBaseAndAceTablesAtTheLastVersion()
    {
        DatastoreSpec spec = NewProjectsDatabase();
        Db.Exec(spec, "Insert Into alcPMOwnersInterfaceToACE (OwnerGID, aceBudgetId, aceOwnerId) Values (@p0, @p1, @p2)", Guid.NewGuid().ToString(), 1, 7);

        Assert.True(new aceProjectsHostServices(spec).Datastore.TableExists("alcPMMeasurementWPs"));
        Assert.Equal(new object[] { "1.007", "2.19" }, Versions(spec));
        // The row inserted earlier still being the only one shows a second upgrade pass neither
        // recreates nor empties the table.
        Assert.Single(Db.Table(spec, "Select * From alcPMOwnersInterfaceToACE").Rows);
    }

    [Fact]
    public void ADatabaseAt1006IsSteppedTo1007WithTheOwnersTable()
    {
        DatastoreSpec spec = At1006WithoutOwnersTable();

        Assert.True(new aceProjectsHostServices(spec).Datastore.TableExists("alcPMOwnersInterfaceToACE"));
        Assert.Equal(new object[] { "1.007", "2.19" }, Versions(spec));
        // substr(name, -4) keeps the last four characters of each index name, so exactly three
        // indexes ending _I00 to _I02 must exist.
        Assert.Equal(new[] { "_I00", "_I01", "_I02" }, Db.Table(spec, "Select substr(name, -4) From sqlite_master Where tbl_name = @p0 and type = @p1 Order By name",
            "alcPMOwnersInterfaceToACE", "index").Rows.Cast<DataRow>().Select(dr => dr[0]));
        Assert.False(ProjectsService.CheckingDB);
    }

    [Fact]
    public void NoUpdateRunsWhileCheckingDBIsSetAndAFailedOneResetsIt()
    {
        DatastoreSpec spec = At1006WithoutOwnersTable();
        ProjectsService.CheckingDB = true;
        Assert.False(new aceProjectsHostServices(spec).Datastore.TableExists("alcPMOwnersInterfaceToACE"));
        Assert.Equal("1.006", Versions(spec)[0]);

        ProjectsService.CheckingDB = false;
        // The table already exists with the wrong columns, so the step throws, and CheckingDB must
        // still end up false.
        Db.Exec(spec, "Create Table alcPMOwnersInterfaceToACE (OwnerGID uniqueidentifier)");
        Assert.ThrowsAny<Exception>(() => new aceProjectsHostServices(spec).Datastore);
        Assert.False(ProjectsService.CheckingDB);
    }

    [Fact]
    public void ADatabaseAtBaseVersion218HasTheHostAdjustItsSheetFigures()
    {
        DatastoreSpec spec = NewProjectsDatabase();
        Db.Exec(spec, "Update alcDBStatus Set exnDBVersion = @p0", "2.18");
        aceProjectsHostServices projects = new aceProjectsHostServices(spec);

        Assert.Same(projects.Datastore, ilLIB.ApplicationGlobalObject.AdjustedDatastore);
        Assert.Equal(new object[] { "1.007", "2.19" }, Versions(spec));
    }
}
