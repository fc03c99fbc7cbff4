// The host's part, which the measurement application plays in production: the three services on one
// database file, called as the host calls them, one line printed per result.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using aceHost;
using HostServices;
using ILStandardLIB;

namespace aceHostExample
{
    /// <summary>
    /// Measure puts the new measurement's alcPMMeasurementWPs table into this set before handing
    /// the object to StartMsrmntSave and EndMeasurementSave.
    /// </summary>
    public class Measurement : IMeasurement
    {
        public DataSet MsrmntDataset { get; } = new DataSet();
    }

    public static class Program
    {
        /// <summary>aceHostExample.exe database-file "ServiceSpecificFlags" [budget-item-oid=quantity ...]</summary>
        public static int Main(string[] args)
        {
            try
            {
                // Fewer than two arguments make args[1] throw here; the catch below prints the
                // exception's message and Main returns 1.
                DatastoreSpec spec = new DatastoreSpec { DatabaseFile = args[0], ServiceSpecificFlags = args[1] };
                // Initialize runs first because the user GID printed next is read from the
                // process-wide ilLIB.AppFlags, which it leaves set.
                new aceApplicationManagementHostServices(spec).Initialize();
                Console.WriteLine("user " + ilLIB.AppFlags.UserGID);

                aceLibHostServices library = new aceLibHostServices(spec);
                Console.WriteLine("library {0} rows", library.Datastore.CreateAndLoadDatatable("alcLIBMeasurements",
                    "Select * From alcLIBMeasurements").Rows.Count);

                aceProjectsHostServices projects = new aceProjectsHostServices(spec);
                Guid operationId = Guid.NewGuid();
                // Guid.Empty leaves the project to come from the budget named in the flags; the
                // same operationId goes to each later call on this service.
                Guid projGID = projects.InitProject(operationId, Guid.Empty);
                // The GID is passed as text because the datastore's connection keeps GUIDs as
                // text; Rows[0] throws if no project row has that GID.
                Console.WriteLine("project {0} {1}", projects.Datastore.CreateAndLoadDatatable("alcPMProjects",
                    "Select ProjCode From alcPMProjects Where ProjGID = @ProjGID", null, "@ProjGID", new object[] { projGID.ToString() })
                    .Rows[0]["ProjCode"], projGID);

                DataTable wbs = projects.LoadWBS(operationId, null);
                foreach (DataRow dr in wbs.Rows)
                    Console.WriteLine("wbs {0} {1} {2} {3} {4}", dr["ObjPos"], dr["ObjType"], dr["WPDescr"], dr["WPUnit"], dr["WPPrice"]);

                if (args.Length > 2)
                    Console.WriteLine("measurement {0} saved", Measure(projects, wbs, args.Skip(2)));

                foreach (DataRow dr in projects.LoadWBSMeasurementsTree(operationId, null).Rows)
                    Console.WriteLine("tree {0} {1} {2}", dr["ObjType"], dr["WPDescr"], dr["Qnt"]);
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// One measurement of the owner on the work packages given as budget-item-oid=quantity: its row written
        /// as the host writes it, its work-package rows saved through the service.
        /// </summary>
        public static Guid Measure(aceProjectsHostServices projects, DataTable wbs, IEnumerable<string> quantities)
        {
            // The measurement row goes in first, under msrmntGID, the key that every work-package
            // row below repeats.
            Guid msrmntGID = Guid.NewGuid();
            projects.Datastore.ExecScript("Insert Into alcPMMeasurements (MSRMNTGID, MSRMNTProjGID, MSRMNTOwnerGID, MSRMNTDescr, " +
                "MSRMNTColor, MSRMNTType, MSRMNTLabel) Values (@MSRMNTGID, @ProjGID, @OwnerGID, @Descr, 0, 0, '')", null,
                "@MSRMNTGID;@ProjGID;@OwnerGID;@Descr", new object[] { msrmntGID.ToString(), projects.ProjGID,
                projects.MSRMNTOwnerGID.ToString(), "Measurement " + DateTime.Now.ToString("s") });

            Measurement msrmnt = new Measurement();
            // A new measurement has no rows yet, so this query only yields the table's columns,
            // ready for NewRow.
            DataTable dt = projects.Datastore.CreateAndLoadDatatable(DataItem.alcPMMeasurementWPs.ToString(),
                "Select * From alcPMMeasurementWPs Where MSRMNTGID = @MSRMNTGID", null, "@MSRMNTGID", new object[] { msrmntGID.ToString() });
            msrmnt.MsrmntDataset.Tables.Add(dt);
            // "102=1.5" splits into ["102", "1.5"]; a pair without '=' makes quantity[1] throw,
            // which ends the run through Main's catch.
            foreach (string[] quantity in quantities.Select(q => q.Split('=')))
            {
                // ObjPos is compared as text, so "102" matches the item at position 102; when
                // several rows match, only the first is used.
                DataRow wp = wbs.Rows.Cast<DataRow>().FirstOrDefault(r => r["ObjPos"].ToString() == quantity[0]);
                if (wp == null)
                {
                    Console.WriteLine("{0} is not in the WBS", quantity[0]);
                    continue;
                }
                DataRow dr = dt.NewRow();
                dr["MSRMNTGID"] = msrmntGID;
                dr["WPGID"] = wp["WPGID"];
                dr["ProjGID"] = new Guid(projects.ProjGID);
                // Invariant culture reads "1.5" as 1.5 in any locale, and since it takes commas as
                // group separators, "1,5" gives 15.
                dr["Value"] = Double.Parse(quantity[1], CultureInfo.InvariantCulture);
                dt.Rows.Add(dr);
            }
            // These three calls run in this order; every row added above is in the Added state
            // when the save runs.
            projects.StartMsrmntSave(null, msrmnt);
            projects.SaveMeasurementWPs(Guid.NewGuid(), dt, null, null);
            projects.EndMeasurementSave(null, msrmnt);
            return msrmntGID;
        }
    }
}
