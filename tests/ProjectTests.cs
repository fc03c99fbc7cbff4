/*
 * Runs aceProjectsHostServices against the sample budget that Db.New writes, making measurements
 * through Program.Measure as the host would. Project builds a fresh service and calls InitProject,
 * as every test here does before loading the WBS or measuring. Row picks the one row of a given
 * type and description, and Column reads the first column of a query. Flags such as OwnerId=7 are
 * changed on the spec between services to act as another owner or as no owner.
 */
using System;
using System.Data;
using System.Linq;
using aceHost;
using aceHostExample;
using HostServices;
using Xunit;

public class ProjectTests
{
    private static readonly Guid Op = Guid.NewGuid();

    private static aceProjectsHostServices Project(DatastoreSpec spec)
    {
        aceProjectsHostServices projects = new aceProjectsHostServices(spec);
        projects.InitProject(Op, Guid.Empty);
        return projects;
    }

    private static Guid Measure(aceProjectsHostServices projects, params string[] quantities)
    {
        return Program.Measure(projects, projects.LoadWBS(Op, null), quantities);
    }

    private static DataRow Row(DataTable dt, string objType, string descr)
    {
        return dt.Rows.Cast<DataRow>().Single(dr => dr["ObjType"].Equals(objType) && dr["WPDescr"].Equals(descr));
    }

    private static object[] Column(DatastoreSpec spec, string sql, params object[] values)
    {
        return Db.Table(spec, sql, values).Rows.Cast<DataRow>().Select(dr => dr[0]).ToArray();
    }

    [Fact]
    public void InitProjectCreatesTheBudgetsProjectOnceAndLinksEachItemOnce()
    {
        DatastoreSpec spec = Db.New();
        Guid projGID = new aceProjectsHostServices(spec).InitProject(Op, Guid.Empty);

        Assert.Equal(projGID, new aceProjectsHostServices(spec).InitProject(Op, Guid.Empty));
        Assert.Equal(new object[] { "(1)" }, Column(spec, "Select ProjCode From alcPMProjects"));
        // Seven items are linked: 101 to 105, 107 and 108. The second InitProject neither
        // duplicates them nor makes a second project.
        Assert.Equal(new object[] { 101, 102, 103, 104, 105, 107, 108 }, Column(spec, "Select aceWPId From alcPMWPsInterfaceToACE Order By aceWPId"));
    }

    [Fact]
    public void InitProjectDropsTheLinksOfItemsGoneFromTheBudgetWithTheirMeasurementRows()
    {
        DatastoreSpec spec = Db.New();
        Measure(Project(spec), "102=1", "103=2");
        Db.Exec(spec, "Delete From EP_budgetItem Where oid = @p0", 103);
        // After item 103 leaves the budget, re-initializing removes its link and its quantity of
        // 2, so only the 1 measured on 102 is left.
        Project(spec);

        Assert.DoesNotContain(103, Column(spec, "Select aceWPId From alcPMWPsInterfaceToACE"));
        Assert.Equal(new object[] { 1.0 }, Column(spec, "Select Value From alcPMMeasurementWPs"));
    }

    [Fact]
    public void InitProjectWithoutBudgetIdFails()
    {
        // Without BudgetId in the flags InitProject throws, with this exact message.
        Assert.Equal("ProjId not given", Assert.ThrowsAny<Exception>(() => Project(Db.New("OwnerId=7"))).Message);
    }

    [Fact]
    public void LoadWBSGivesTheBudgetsItemsOfTheLineTypesThatCount()
    {
        DataTable wbs = Project(Db.New()).LoadWBS(Op, null);

        // Item 105 is linked by InitProject yet absent here; every position has three digits, so
        // the text order matches the numeric one.
        Assert.Equal(new[] { "101", "102", "103", "104", "107", "108" }, wbs.Rows.Cast<DataRow>().Select(dr => dr["ObjPos"].ToString()).OrderBy(p => p));
        DataRow excavation = Row(wbs, "0002", "Excavation");
        Assert.Equal(new object[] { "m3", 12.5 }, new[] { excavation["WPUnit"], excavation["WPPrice"] });
        // Excavation's parent is the Earthworks row of type 0003, matched by GID as text.
        Assert.Equal(Row(wbs, "0003", "Earthworks")["WPGID"].ToString(), excavation["ObjParentGID"].ToString());
    }

    [Fact]
    public void BindingItemsShowTheirWorkTypesLabelInTheWBSAndTheTree()
    {
        aceProjectsHostServices projects = Project(Db.New());

        foreach (DataTable dt in new[] { projects.LoadWBS(Op, null), projects.LoadWBSMeasurementsTree(Op, null) })
        {
            Assert.NotNull(Row(dt, "0002", "Υλικά επί τόπου"));
            Assert.NotNull(Row(dt, "0002", "???Binding of the walls"));
        }
    }

    [Fact]
    public void MSRMNTOwnerGIDGivesOneGuidPerOwnerAndTheProjectsWhenThereIsNone()
    {
        DatastoreSpec spec = Db.New("BudgetId=1;OwnerId=7");
        Guid owner = Project(spec).MSRMNTOwnerGID;

        // OwnerId=7 maps to the same GUID on every new service; with no OwnerId the owner GUID is
        // the project's own.
        Assert.Equal(owner, Project(spec).MSRMNTOwnerGID);
        spec.ServiceSpecificFlags = "BudgetId=1";
        aceProjectsHostServices projects = Project(spec);
        Assert.Equal(new Guid(projects.ProjGID), projects.MSRMNTOwnerGID);
        Assert.NotEqual(owner, projects.MSRMNTOwnerGID);
    }

    [Fact]
    public void AMeasurementsAddedChangedAndDeletedRowsAreSaved()
    {
        DatastoreSpec spec = Db.New("BudgetId=1;OwnerId=7");
        aceProjectsHostServices projects = Project(spec);
        Guid msrmntGID = Measure(projects, "102=1", "103=2");

        Measurement msrmnt = new Measurement();
        DataTable dt = projects.Datastore.CreateAndLoadDatatable(DataItem.alcPMMeasurementWPs.ToString(),
            "Select * From alcPMMeasurementWPs Where MSRMNTGID = @p0", null, "@p0", new object[] { msrmntGID.ToString() });
        msrmnt.MsrmntDataset.Tables.Add(dt);
        // The added row takes the changed row's values before its Value changes, keeping its
        // MSRMNTGID and ProjGID, then gets Daywork's WPGID and 3. The first row goes from 1 to 5
        // and the row of 2 is deleted, so one insert, one update and one delete leave 3 and 5.
        DataRow changed = dt.Select("Value = 1")[0], added = dt.NewRow();
        added.ItemArray = changed.ItemArray;
        changed["Value"] = 5.0;
        dt.Select("Value = 2")[0].Delete();
        added["WPGID"] = Row(projects.LoadWBS(Op, null), "0002", "Daywork")["WPGID"];
        added["Value"] = 3.0;
        dt.Rows.Add(added);
        projects.StartMsrmntSave(null, msrmnt);
        projects.SaveMeasurementWPs(Op, dt, null, null);
        projects.EndMeasurementSave(null, msrmnt);

        Assert.Equal(new object[] { 3.0, 5.0 }, Column(spec, "Select Value From alcPMMeasurementWPs Where MSRMNTGID = @p0 Order By Value", msrmntGID.ToString()));
    }

    [Fact]
    public void TheTreeGivesEachWorkPackageWithTheOwnersQuantityAndItsMeasurementsBeneath()
    {
        aceProjectsHostServices projects = Project(Db.New("BudgetId=1;OwnerId=7"));
        Measure(projects, "102=1.5");
        Guid msrmntGID = Measure(projects, "102=2", "103=4");
        DataTable tree = projects.LoadWBSMeasurementsTree(Op, null);

        DataRow excavation = Row(tree, "0002", "Excavation");
        // Owner 7 measured Excavation twice, 1.5 and 2, so its tree row sums them to 3.5, and each
        // measurement is a child row carrying its own quantity.
        Assert.Equal(3.5, excavation["Qnt"]);
        Assert.Equal(new object[] { 1.5, 2.0 }, tree.Rows.Cast<DataRow>().Where(dr => dr["ObjParentGID"].ToString() == excavation["WPGID"].ToString())
            .Select(dr => dr["Qnt"]).OrderBy(q => q).ToArray());
        // Six rows are not measurements, as many as LoadWBS gives for this budget.
        Assert.Equal(6, tree.Select("ObjType <> '00MM'").Length);
        Assert.Equal(new[] { "WPDescr", "Qnt", "MeasurementVisible" }, tree.Columns.Cast<DataColumn>().Where(dc => !dc.ReadOnly).Select(dc => dc.ColumnName));

        // Given one measurement's GID, the tree holds only that measurement's quantities, 2 and 4.
        DataTable one = projects.LoadWBSMeasurementsTree(Op, msrmntGID.ToString());
        Assert.Equal(new object[] { 2.0, 4.0 }, one.Rows.Cast<DataRow>().Select(dr => dr["Qnt"]).OrderBy(q => q).ToArray());
    }

    [Fact]
    public void TheTreeLeavesOutAnotherOwnersMeasurements()
    {
        DatastoreSpec spec = Db.New("BudgetId=1;OwnerId=7");
        Guid msrmntGID = Measure(Project(spec), "102=1");
        // Switching the flags to owner 8 hides owner 7's work: there are no measurement rows and
        // no quantity on Excavation, and the tree is empty when that measurement is asked for by
        // GID.
        spec.ServiceSpecificFlags = "BudgetId=1;OwnerId=8";
        aceProjectsHostServices projects = Project(spec);

        DataTable tree = projects.LoadWBSMeasurementsTree(Op, null);
        Assert.Empty(tree.Select("ObjType = '00MM'"));
        Assert.True(Row(tree, "0002", "Excavation").IsNull("Qnt"));
        Assert.Empty(projects.LoadWBSMeasurementsTree(Op, msrmntGID.ToString()).Rows);
    }
}
