/*
 * Checks, on database files from Db.New, three things: the automatic user that
 * aceApplicationManagementHostServices.Initialize adds and logs in, its removal of old user rows,
 * and the library table made on the library service's first use. Each test runs a second service
 * or Initialize on the same file to show that a repeat changes only what it should.
 */
using System;
using System.Data;
using System.Linq;
using aceHost;
using HostServices;
using ILStandardLIB;
using Xunit;

public class ApplicationAndLibraryTests
{
    // The users tests share one database; the automatic user's id is kept for the whole process.
    private static readonly DatastoreSpec Users = Db.New();

    [Fact]
    public void InitializeAddsOneUserForTheProcessAndLogsItIn()
    {
        new aceApplicationManagementHostServices(Users).Initialize();
        string userGID = ilLIB.AppFlags.UserGID;
        int users = Db.Table(Users, "Select * From alcAMUsers").Rows.Count;
        // A second Initialize on the same file must neither add a row nor change the logged-in
        // GID.
        new aceApplicationManagementHostServices(Users).Initialize();

        Assert.Equal(userGID, ilLIB.AppFlags.UserGID);
        Assert.True(ilLIB.AppFlags.DisableUserLogin);
        Assert.Equal(users, Db.Table(Users, "Select * From alcAMUsers").Rows.Count);
        Assert.False(Db.Table(Users, "Select DateCreated From alcAMUsers Where UserGID = @p0", userGID).Rows[0].IsNull(0));

        // Another database in the same process gets the process's user row too.
        DatastoreSpec other = Db.New();
        new aceApplicationManagementHostServices(other).Initialize();
        Assert.Equal(userGID, Db.Table(other, "Select UserGID From alcAMUsers").Rows[0][0].ToString());
    }

    [Fact]
    public void InitializeDeletesUsersOlderThan30DaysAndUndatedOnes()
    {
        new aceApplicationManagementHostServices(Users).Initialize();
        // The three users were created 40 days ago, with no date, and 5 days ago, their dates in
        // the same text form GETDATE gives; only the last survives the next Initialize.
        foreach (object[] user in new[] { new object[] { "old", -40 }, new object[] { "undated", null }, new object[] { "recent", -5 } })
            Db.Exec(Users, "Insert Into alcAMUsers (UserGID, UserId, DateCreated) Values (@p0, @p1, @p2)", Guid.NewGuid().ToString(), user[0],
                user[1] == null ? (object)DBNull.Value : DateTime.Now.AddDays((int)user[1]).ToString("yyyy-MM-dd HH:mm:ss"));

        new aceApplicationManagementHostServices(Users).Initialize();

        Assert.Equal(new[] { "recent" }, Db.Table(Users, "Select UserId From alcAMUsers Where UserId In (@p0, @p1, @p2)", "old", "undated", "recent")
            .Rows.Cast<DataRow>().Select(dr => dr[0]));
    }

    [Fact]
    public void TheLibraryIsCreatedWithItsDefaultRowsOnFirstUseOnly()
    {
        DatastoreSpec spec = Db.New();
        int rows = new aceLibHostServices(spec).Datastore.CreateAndLoadDatatable("t", "Select * From alcLIBMeasurements").Rows.Count;

        Assert.NotEqual(0, rows);
        // A second service on the same file finds the table and adds no further default rows.
        Assert.Equal(rows, new aceLibHostServices(spec).Datastore.CreateAndLoadDatatable("t", "Select * From alcLIBMeasurements").Rows.Count);
    }
}
