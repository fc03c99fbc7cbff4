/*
 * Links the measurement projects database to budgets held in the same database. A budget id and an
 * optional owner id are read from the service flags. Budget items are mirrored into
 * alcPMWPsInterfaceToACE with a GUID each, and the WBS and measurement tree are read by joining
 * the budget tables to that mapping. InitProject finds or creates the project for the budget and
 * syncs the mapping. During a measurement save, StartMsrmntSave loads stored totals per work
 * package into m_dtInDB, SaveMeasurementWPs computes from them and EndMeasurementSave clears them.
 * Schema setup and version updates use the base script plus an embedded resource script.
 */
using System;
using System.Data;
using System.Data.Common;
using exnServerHost;
using ILVSLib;
using ILStandardLIB;
using HostServices;
using System.Resources;
using System.Reflection;
using ILVSLib.Datastores;

namespace aceHost
{    
    public class aceProjectsHostServices : exnServerProjectsHostServices
    {
        /// <summary>
        /// Stored totals for the current owner, with one row per WPGID and columns WPGID and Value.
        /// StartMsrmntSave sets it, UpdateWPQnts reads it and EndMeasurementSave clears it.
        /// </summary>
        DataTable m_dtInDB = null;

        public aceProjectsHostServices(DatastoreSpec dsSpec) : base(dsSpec) { }

        protected override ApplicationMode AppMode
        {
            get { return ApplicationMode.aceExtraction; }
        }

        /// <summary>
        /// Initializes the Projects DB
        /// </summary>
        /// <param name="dstr">The datastore containing the DB</param>
        /// <returns>Always true</returns>
        public override bool InitializeProjectsDatabase(Datastore dstr)
        {
            // alcDBStatus marks a database that was already created, so nothing more runs and the
            // result is still true.
            if (dstr.TableExists("alcDBStatus")) return true;

            // DBScript is the base script followed by the embedded ace script, so both sets of
            // tables are created in one pass.
            Datastore.ExecMultipleScripts(DBScript, null);
            Datastore.ClearSchemaTables();
            DBCreated(dstr);

            return true;
        }

        /// <summary>
        /// Empty override: no extra work is done per row while measurement WP rows are written.
        /// </summary>
        protected override void RowUpdatingMeasurementWPs(RowUpdatingEventArgs e, object txn){ }

        /// <summary>
        /// For each changed measurement row, computes the new total of its work package: the stored
        /// total from m_dtInDB plus the row's change. Example with a stored total of 12: an added
        /// row of 5 gives 17, a row modified from 4 to 7 gives 12 + 7 - 4 = 15, and a deleted row
        /// of 4 gives 8. Each result row pairs the budget item id with that total.
        /// </summary>
        private DataTable UpdateWPQnts(DataTable dtModified)
        {            
            DataTable dtWPIdQnts = new DataTable("temp");
            dtWPIdQnts.Columns.Add("Id", typeof(int));
            dtWPIdQnts.Columns.Add("Qnt", typeof(double));

            foreach (DataRow dr in dtModified.Rows)
            {
                if (dr.RowState == DataRowState.Unchanged) continue;

                // Deleted rows only expose their original values, so the WPGID is read from that
                // version.
                string WPGID = dr.RowState != DataRowState.Deleted ? dr["WPGID"].ToString() : dr["WPGID", DataRowVersion.Original].ToString();
                DataTable dtaceWPId = Datastore.CreateAndLoadDatatable("temp", String.Format(
                    "Select aceWPId as Id From alcPMWPsInterfaceToACE Where WPGID = '{0}'", WPGID));

                // The work package must map to exactly one budget item. With none or several, no
                // result row is made, so the result can be shorter than the list of changed rows.
                if (dtaceWPId.Rows.Count != 1) continue; // something is weird here, no ignore
                
                // Added rows have no original version, so their old quantity counts as 0.
                double oldQnt = dr.HasVersion(DataRowVersion.Original) ? Convert.ToDouble(dr["Value", DataRowVersion.Original].ToString()) : 0;                            
                DataRow[] dra = m_dtInDB.Select(String.Format("WPGID = '{0}'", WPGID));
                double inDBQnt = 0;
                // The grouped query in StartMsrmntSave yields at most one row per WPGID. No row
                // means nothing is stored yet, so the total starts at 0.
                if (dra.Length == 1) inDBQnt = Convert.ToDouble(dra[0]["Value"].ToString());
                double newQnt = 0;

                if (dr.RowState == DataRowState.Added) newQnt = inDBQnt + Convert.ToDouble(dr["Value"].ToString());
                else if (dr.RowState == DataRowState.Modified) newQnt = inDBQnt + Convert.ToDouble(dr["Value"].ToString()) - oldQnt;
                else if (dr.RowState == DataRowState.Deleted) newQnt = inDBQnt - oldQnt;                            

                DataRow drId = dtWPIdQnts.NewRow();                
                drId["Id"] = dtaceWPId.Rows[0]["Id"];
                drId["Qnt"] = newQnt;
                dtWPIdQnts.Rows.Add(drId);
            }
            return dtWPIdQnts;
        }

        public override void SaveMeasurementWPs(Guid operationId, DataTable dt, object prms, object txn)
        {
            // The quantity calculation runs while m_dtInDB still holds the totals loaded in
            // StartMsrmntSave, before the base class writes the rows.
            UpdateWPQnts(dt);            
            base.SaveMeasurementWPs(operationId, dt, prms, txn);
        }

        public override void StartMsrmntSave(IProjectDomain projectDomain, IMeasurement msrmnt)
        {            
            // Collects the WPGID of every WP row of the measurement, deleted rows included, into a
            // quoted comma list. Two rows A and B give 'A','B'.
            DataTable dtMsrmntWPs = msrmnt.MsrmntDataset.Tables[DataItem.alcPMMeasurementWPs.ToString()];
            string WPGIDs = "";
            foreach (DataRow dr in dtMsrmntWPs.Rows)
            {
                string WPGID = dr.RowState != DataRowState.Deleted ? dr["WPGID"].ToString() : dr["WPGID", DataRowVersion.Original].ToString();
                WPGIDs = WPGIDs + (WPGIDs == "" ? "" : ",") + String.Format("'{0}'", WPGID);
            }
            // With no WP rows no query runs, and m_dtInDB keeps whatever value it had.
            if (WPGIDs != "")
            {
                // Sums stored values per work package over every measurement of the current owner,
                // counting nulls as 0. Work packages with no stored rows are absent from the
                // result.
                string cmdTxt = String.Format(
                        "Select WPGID, Sum(IsNull(Value,0)) as Value " +
                        "From alcPMMeasurementWPs " +
                            "Inner Join alcPMMeasurements On alcPMMeasurements.MSRMNTGID = alcPMMeasurementWPs.MSRMNTGID " +
                        "Where (alcPMMeasurements.MSRMNTOwnerGID = '{1}') and (WPGID in ({0})) " +
                        "Group By WPGID", WPGIDs, MSRMNTOwnerGID);
                m_dtInDB = this.Datastore.CreateAndLoadDatatable("InDB", cmdTxt);
            }
        }

        public override void EndMeasurementSave(IProjectDomain projectDomain, IMeasurement msrmnt)
        {
            // Dropping the totals keeps a later save from using numbers loaded for an earlier one.
            m_dtInDB = null;
        }

        /// <summary>
        /// Update the projects database from version 1.006 to 1.007
        /// </summary>
        protected void aceDBVer1_006To1_007()
        {
            // Each statement is cut out of DBScript, starting at the given text and ending at the
            // next GO. The mapping table is created before its three constraints are added.
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcPMOwnersInterfaceToACE]", "GO"));

            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "ALTERTABLE[alcPMOwnersInterfaceToACE]ADDCONSTRAINT[alcPMOwnersInterfaceToACE_I00]PRIMARYKEY", "GO"));
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "ALTERTABLE[alcPMOwnersInterfaceToACE]ADDCONSTRAINT[alcPMOwnersInterfaceToACE_I01]UNIQUE", "GO"));
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "ALTERTABLE[alcPMOwnersInterfaceToACE]ADDCONSTRAINT[alcPMOwnersInterfaceToACE_I02]UNIQUE", "GO"));
        }

        protected override void SetDBUpdateInfo()
        {
            // Eight version strings and eight update entries. The first entry is null and the ace
            // mapping-table update comes last.
            DBVersions = new string[] { "1.000", "1.001", "1.002", "1.003", "1.004", "1.005", "1.006", "1.007"};
            exnDBUpdateMethods = new exnDBUpdate[]                    
                   {     null,
                         new exnDBUpdate(exnDBVer1_007To1_008),
                         new exnDBUpdate(exnDBVer1_009To1_010),
                         new exnDBUpdate(exnDBVer1_011To1_012),
                         new exnDBUpdate(exnDBVer1_012To1_013),
                         new exnDBUpdate(exnDBVer1_013To1_014),
                         new exnDBUpdate(exnDBVer1_014To1_015),
                         new exnDBUpdate(aceDBVer1_006To1_007)                         
                   };
        }

        protected override void CheckDB()
        {
            // CheckingDB blocks reentry: a check started while another is running returns at once.
            if (ProjectsService.CheckingDB) return;
            try
            {
                ProjectsService.CheckingDB = true;
                // Schema tables are cleared only when DBUpdate returns true.
                if (DBUpdate()) 
                    Datastore.ClearSchemaTables();
            }
            finally
            {
                // The flag is reset in finally, so a failing update does not leave it set and
                // block later checks.
                ProjectsService.CheckingDB = false;
            }
        }

        /// <summary>
        /// A new ResourceManager is built on each access, reading the aceHost.aceResources
        /// resources of this assembly.
        /// </summary>
        private ResourceManager RsrcManager { get { return new ResourceManager("aceHost.aceResources", 
                                                                                Assembly.GetExecutingAssembly()); } }        
        
        /// <summary>
        /// The resource object named by ProjectsDB is appended on its own line after the base
        /// script. String concatenation turns a null object into an empty string.
        /// </summary>
        protected override string DBScript { get { return base.DBScript + "\r\n" + RsrcManager.GetObject(ProjectsDB); } }
        
        private int aceProjId
        {
            get
            {
                // The budget id is parsed from the service flags on every access. An empty token
                // goes to ilLIB.ThrowExceptionSNH, and a non-numeric one makes Convert.ToInt32
                // throw FormatException.
                string aceProjidStr = ilLIB.ReadToken("BudgetId", dsSpec.ServiceSpecificFlags, ";");
                if (aceProjidStr == String.Empty) ilLIB.ThrowExceptionSNH("ProjId not given");
                return Convert.ToInt32(aceProjidStr);
            }
        }

        public override Guid MSRMNTOwnerGID
        {
            get
            {
                string aceOwnerId = ilLIB.ReadToken("OwnerId", dsSpec.ServiceSpecificFlags, ";");                
                Guid OwnerGID = Guid.Empty;
                // An owner id above 0 selects a per-owner GUID from alcPMOwnersInterfaceToACE,
                // keyed by budget id and owner id. A missing, zero or non-numeric owner id falls
                // back to the project GUID. Example: the first read for budget 12 and owner 3
                // inserts a new GUID, and later reads return that stored GUID.
                if (ilLIB.ToInt(aceOwnerId, 0) > 0)
                {
                    DataTable dtOwnerGID = this.Datastore.CreateAndLoadDatatable(DataItem.alcPMProjects.ToString(),
                        String.Format("Select * From alcPMOwnersInterfaceToACE Where (aceBudgetId = {0}) and (aceOwnerId = {1})", aceProjId, ilLIB.ToInt(aceOwnerId, 0)));
                    // Every access queries the table again. Only the first request for a budget
                    // and owner pair creates and stores a GUID.
                    if (dtOwnerGID.Rows.Count == 0)
                    {
                        OwnerGID = Guid.NewGuid();
                        string cmdTxt = String.Format("Insert Into alcPMOwnersInterfaceToACE (OwnerGID, aceBudgetId, aceOwnerId) " +
                                                      "Values ('{0}', {1}, {2})", OwnerGID, aceProjId, ilLIB.ToInt(aceOwnerId, 0));
                        this.Datastore.ExecScript(cmdTxt);
                    }
                    else
                        OwnerGID = new Guid(dtOwnerGID.Rows[0]["OwnerGID"].ToString());
                }
                else
                    OwnerGID = new Guid(base.ProjGID);
                return OwnerGID;
            }
        }

        /// <summary>
        /// Initializes Project with budget a given budget id
        /// </summary>
        /// <param name="operationId">Identifies the operation</param>    
        /// <param name="projGID">Project id</param>
        /// <returns>The ProjGID</returns>        
        public override Guid InitProject(Guid operationId, Guid projGID)
        {
            // The project code is the budget id in parentheses, so budget 12 maps to the project
            // with code (12).
            string ProjCode = String.Format("({0})", aceProjId);

            DataTable dtProj = this.Datastore.CreateAndLoadDatatable(DataItem.alcPMProjects.ToString(),  
                String.Format("Select * From alcPMProjects Where ProjCode = '{0}'", ProjCode));
            // A missing project is set up with a fresh GUID and the code as both of its last two
            // arguments. An existing project has its GUID passed to SetProjGID.
            if (dtProj.Rows.Count == 0)            
                SetupNewProject(Guid.NewGuid(), "", ProjCode, ProjCode);
            else
                SetProjGID(new Guid(dtProj.Rows[0]["ProjGID"].ToString()));

            // The WP mapping is synced on every InitProject call, before the project GUID is
            // returned.
            UpdateWPsTable(operationId);            
            return new Guid(ProjGID);
        }

        private string LineTypesAllowed
        {
            // Regular Item + Anaglypha + Kostologisi + Does Not Participate in Cost            
            get { return "0,1,9,10"; }
        }
        /// <summary>
        /// Returns SQL listing the item ids of the current budget: items from EP_budgetItem with
        /// WorkType other than 64, plus every item from ED_budgetItem. With toDelete false, items
        /// already mapped for this budget are left out, so only new ones remain.
        /// </summary>
        private string aceWPIdsStatement(bool toDelete)
        {
            // The {0} in this fragment is filled by the same String.Format below, with the budget
            // id.
            string notLinkedYet = toDelete ? "" : "and (fb.oid Not In (Select aceWPId From alcPMWPsInterfaceToACE Where aceBudgetId = {0}))";
            string cmdTxt = 
                "SELECT fb.oid ID " +
                "FROM e_budget e " +
                "JOIN fb_budget f on e.oid = f.oid " +
                "JOIN EP_budgetItem ep on (ep.EBudgetID = e.oid) and (ep.WorkType <> 64) " +
                "JOIN fb_budgetItem fb on fb.oid = ep.oid " +
                "LEFT JOIN C_UOM c on c.oid = fb.uomID " +
                "where (e.oid = {0}) " + notLinkedYet +
                    "union all " +
                "SELECT fb.oid  ID " +
                "FROM e_budget e " +
                "JOIN fb_budget f on e.oid = f.oid " +
                "JOIN ED_budgetItem ep on ep.EBudgetID = e.oid " +
                "JOIN fb_budgetItem fb on fb.oid = ep.oid " +
                "LEFT JOIN C_UOM c on c.oid = fb.uomID " +
                "where (e.oid = {0}) " + notLinkedYet;

            return String.Format(cmdTxt, aceProjId);
        }
        /// <summary>
        /// Syncs the mapping with the budget in three steps. First it drops mappings for items gone
        /// from the budget. Then it drops this project's measurement WP rows whose WPGID is no
        /// longer mapped. Finally it maps each new item.
        /// </summary>
        public override void UpdateWPsTable(Guid operationId)
        {
            // Delete 
            Datastore.ExecScript(String.Format("Delete From alcPMWPsInterfaceToACE Where (aceBudgetId = {0}) and (aceWPId Not In ({1}))", 
                aceProjId, aceWPIdsStatement(true)));
            // This delete must follow the first one, because it keeps only WPGIDs still present in
            // the mapping.
            Datastore.ExecScript(String.Format("Delete From alcPMMeasurementWPs Where (ProjGID = '{0}') and (WPGID Not In " +
                    "(Select WPGID From alcPMWPsInterfaceToACE Where (aceBudgetId = {1})))", ProjGID, aceProjId));

            // Add new
            DataTable dt = Datastore.CreateAndLoadDatatable("temp", aceWPIdsStatement(false));
            // Nothing is written when every item is already mapped.
            if (dt.Rows.Count > 0)
            {
                // Loading with the filter aceWPId = 0 gives a table with the mapping's columns,
                // onto which the new rows are built.
                DataTable dtintfc = Datastore.CreateAndLoadDatatable("alcPMWPsInterfaceToACE", "Select * From alcPMWPsInterfaceToACE Where aceWPId = 0");
                foreach (DataRow dr in dt.Rows)
                {
                    DataRow dr1 = dtintfc.NewRow();
                    // Each new item gets a fresh WPGID, which stays the same for as long as the
                    // item remains in the budget.
                    dr1["WPGID"] = Guid.NewGuid();
                    dr1["aceBudgetId"] = aceProjId;
                    dr1["aceWPId"] = dr["Id"];
                    dtintfc.Rows.Add(dr1);
                }
                // The added rows are written with commands built on WPGID as the key.
                Datastore.UpdateDB(dtintfc, "alcPMWPsInterfaceToACE", 
                    Datastore.GetCommands(dtintfc, "alcPMWPsInterfaceToACE", "WPGID", "", ""), null);
            }
        }

        private string DescrStr 
        { 
            // Extraction: fb.Dscr is wrong
            get
            {
                // charindex returns 0 when 'Binding' is absent, and then the item's own
                // description is kept. Otherwise the text is chosen by WorkType, and an unlisted
                // WorkType puts '???' before the description.
                return @"(case when charindex('Binding',fb.Dscr) = 0 then fb.dscr else (
                                    (case WorkType " +
                                      "when 0 then 'Αρχική σύμβαση' " +
                                      "when 1 then 'Εργασίες προϋπολογισμού' " +
                                      "when 2 then 'Ημιτελείς εργασίες' " +
                                      "when 4 then 'Υλικά επί τόπου' " +
                                      "when 8 then 'Υλικά σε εγκεκριμένη αποθήκη' " +
                                      "when 16 then 'Απολογιστικές εργασίες' " +
                                      "when 32 then 'Άλλες εργασίες' else '???' + fb.dscr end) ) end)";
            }
        }
        /// <summary>
        /// Loads the WBS for this project
        /// </summary>
        /// <param name="operationId">Identifies the operation</param>                
        /// <param name="prms">Optional filter</param>
        /// <returns>The WBS datatable</returns>
        public override DataTable LoadWBS(Guid operationId, object prms, object txn = null)
        {
            // A filter is passed to the base class. Only the unfiltered load reads the budget
            // tables.
            if (prms != null)
                return base.LoadWBS(operationId, prms, null);
            else
            {
                // Retrieve                    
                string cmdTxt =
                    "SELECT intfc.WPGID," + DescrStr + @" WPDescr,c.cd WPUnit,fb.rate WPPrice,(Select WPGID From alcPMWPsInterfaceToACE Where aceWPId = fb.ParentObjectID) ObjParentGID, " +
                    "(case when LineType = 1 then '0003' else '0002' end) ObjType,fb.oid ObjPos," + String.Format("'{0}' WPProjGID ", ProjGID) +
                    "FROM e_budget e " +
                    "JOIN fb_budget f on e.oid = f.oid " +
                    "JOIN EP_budgetItem ep on (ep.EBudgetID = e.oid) and (ep.WorkType <> 64) " +
                    "JOIN fb_budgetItem fb on fb.oid = ep.oid " +
                    "JOIN alcPMWPsInterfaceToACE intfc on intfc.aceWPId = fb.oid " +
                    "LEFT JOIN C_UOM c on c.oid = fb.uomID " +
                    "where (e.oid = {0}) and (LineType in ({1})) " +
                        "union all " +
                    "SELECT intfc.WPGID,fb.dscr WPDescr,c.cd WPUnit,fb.rate WPPrice,(Select WPGID From alcPMWPsInterfaceToACE Where aceWPId = fb.ParentObjectID) ObjParentGID, " +
                    "(case when LineType = 1 then '0003' else '0002' end) ObjType,fb.oid ObjPos," + String.Format("'{0}' WPProjGID ", ProjGID) +
                    "FROM e_budget e " +
                    "JOIN fb_budget f on e.oid = f.oid " +
                    "JOIN ED_budgetItem ep on ep.EBudgetID = e.oid " +
                    "JOIN fb_budgetItem fb on fb.oid = ep.oid " +
                    "JOIN alcPMWPsInterfaceToACE intfc on intfc.aceWPId = fb.oid " +
                    "LEFT JOIN C_UOM c on c.oid = fb.uomID " +
                    "where (e.oid = {0}) and (LineType in ({1})) ";

                // Fills in the budget id and the allowed line types; ProjGID was placed into the
                // text earlier. Only items mapped in alcPMWPsInterfaceToACE appear. Each parent is
                // found by mapping ParentObjectID to its WPGID, so top items get a null parent.
                // LineType 1 gives ObjType '0003' and other types give '0002'. Only the EP branch
                // uses DescrStr.
                cmdTxt = String.Format(cmdTxt, aceProjId, LineTypesAllowed);                
                return this.Datastore.CreateAndLoadDatatable(DataItem.alcPMWPs.ToString(), cmdTxt, txn);
            }
        }

        /// <summary>
        /// The tree query is built from nested String.Format calls. In the budget part, {0} is
        /// ProjGID, {1} the budget id, {2} the line types and {3} the owner GUID. In the
        /// measurement part, {0} is ProjGID, {1} the owner GUID and {2} m_MsrmntNoBase.
        /// </summary>
        public override DataTable LoadWBSMeasurementsTree(Guid operationId, object prms, object txn = null)
        {
            string cmdTxt;
            // With prms, only the rows of one measurement are read, and prms is used as its
            // MSRMNTGID.
            if (prms != null)
            {
                cmdTxt =
                    "Select NEWID() as WPGID, cast(MSRMNTDescr as nvarchar(500)) as WPDescr," +
                        "cast('' as nvarchar(10)) as WPUnit, cast (null as float) as WPPrice, " +
                        "WPGID as ObjParentGID, '00MM' as ObjType, {2} as ObjPos, " +
                        "Value as Qnt, alcPMMeasurements.MSRMNTGID, alcPMMeasurements.MSRMNTDRNGGID as SheetGID, " +
                        "alcPMMeasurements.MSRMNTMCGID, alcPMMeasurements.MSRMNTOwnerGID, alcPMMeasurements.MSRMNTColor, " +
                        "0 as MeasurementVisible, alcPMMeasurements.MSRMNTType, alcPMMeasurements.MSRMNTLabel " +
                    "From alcPMMeasurementWPs " +
                    "Inner Join alcPMMeasurements On (alcPMMeasurements.MSRMNTGID = alcPMMeasurementWPs.MSRMNTGID) and " +
                        "(alcPMMeasurementWPs.ProjGID = alcPMMeasurements.MSRMNTProjGID) " +
                    "Where (alcPMMeasurements.MSRMNTGID = '{0}') and (alcPMMeasurementWPs.ProjGID = '{1}') and " +
                        "(alcPMMeasurements.MSRMNTOwnerGID = '{3}')";
                // Each row becomes a child of its work package, with a new random WPGID, ObjType
                // '00MM' and ObjPos m_MsrmntNoBase.
                cmdTxt = String.Format(cmdTxt, prms, ProjGID, m_MsrmntNoBase, MSRMNTOwnerGID);
            }
            else
            {
                // The CTE anchor gives the budget WP rows, each with Qnt summed over this owner's
                // measurements in this project and ordered by fb.treeOrder. The recursive part
                // adds each measurement row as a child of its work package. Measurement rows get
                // NEWID() values as WPGID, which match no stored WPGID, so recursion stops after
                // one level. The casts and typed placeholders keep anchor and recursive column
                // types equal, as SQL Server requires for recursive CTEs.
                cmdTxt =
                    "WITH WBSMeasurementsTree (WPGID,WPDescr,WPUnit,WPPrice,ObjParentGID,ObjType,ObjPos,Qnt,MSRMNTGID,SheetGID,MSRMNTMCGID,MSRMNTOwnerGID,MSRMNTColor,MeasurementVisible,MSRMNTType,MSRMNTLabel) AS ( " +
                    String.Format("SELECT intfc.WPGID," + String.Format("cast({0} as nvarchar(500)) WPDescr,", DescrStr) + "cast(c.cd as nvarchar(10)) WPUnit,fb.rate WPPrice,(Select WPGID From alcPMWPsInterfaceToACE Where aceWPId = fb.ParentObjectID) ObjParentGID, " +
                    "(case when LineType = 1 then '0003' else '0002' end) ObjType,fb.treeOrder ObjPos, " +
                    "(Select Sum(IsNull(Value,0)) From alcPMMeasurementWPs Inner Join alcPMMeasurements On alcPMMeasurements.MSRMNTGID = alcPMMeasurementWPs.MSRMNTGID Where (alcPMMeasurementWPs.WPGID = intfc.WPGID) and (alcPMMeasurementWPs.ProjGID = '{0}') and (alcPMMeasurements.MSRMNTOwnerGID = '{3}')) as Qnt, " +
                    "cast(cast(0 as binary) as uniqueidentifier), cast(cast(0 as binary) as uniqueidentifier), cast(cast(0 as binary) as uniqueidentifier), cast(cast(0 as binary) as uniqueidentifier), 0,0,0,'' " +
                    "FROM e_budget e " +
                    "JOIN fb_budget f on e.oid = f.oid " +
                    "JOIN EP_budgetItem ep on (ep.EBudgetID = e.oid) and (ep.WorkType <> 64) " +
                    "JOIN fb_budgetItem fb on fb.oid = ep.oid " +
                    "JOIN alcPMWPsInterfaceToACE intfc on intfc.aceWPId = fb.oid " +
                    "LEFT JOIN C_UOM c on c.oid = fb.uomID " +
                    "where (e.oid = {1}) and (LineType in ({2})) " +
                        "union all " +
                    "SELECT intfc.WPGID,cast(fb.dscr as nvarchar(500)) WPDescr,cast(c.cd as nvarchar(10)) WPUnit,fb.rate WPPrice,(Select WPGID From alcPMWPsInterfaceToACE Where aceWPId = fb.ParentObjectID) ObjParentGID," +
                    "(case when LineType = 1 then '0003' else '0002' end) ObjType,fb.treeOrder ObjPos, " +
                    "(Select Sum(IsNull(Value,0)) From alcPMMeasurementWPs Inner Join alcPMMeasurements On alcPMMeasurements.MSRMNTGID = alcPMMeasurementWPs.MSRMNTGID Where (alcPMMeasurementWPs.WPGID = intfc.WPGID) and (alcPMMeasurementWPs.ProjGID = '{0}') and (alcPMMeasurements.MSRMNTOwnerGID = '{3}')) as Qnt, " +
                    "cast(cast(0 as binary) as uniqueidentifier), cast(cast(0 as binary) as uniqueidentifier), cast(cast(0 as binary) as uniqueidentifier), cast(cast(0 as binary) as uniqueidentifier), 0,0,0,'' " +
                    "FROM e_budget e " +
                    "JOIN fb_budget f on e.oid = f.oid " +
                    "JOIN ED_budgetItem ep on ep.EBudgetID = e.oid " +
                    "JOIN fb_budgetItem fb on fb.oid = ep.oid " +
                    "JOIN alcPMWPsInterfaceToACE intfc on intfc.aceWPId = fb.oid " +
                    "LEFT JOIN C_UOM c on c.oid = fb.uomID " +
                    "where (e.oid = {1}) and (LineType in ({2})) ", ProjGID, aceProjId, LineTypesAllowed, MSRMNTOwnerGID) +
                    @"UNION ALL " +
                    String.Format("Select NEWID(), cast(MSRMNTDescr as nvarchar(500)), cast('' as nvarchar(10)), null, WBSMeasurementsTree.WPGID, '00MM', {2}" +
                        ", Value, alcPMMeasurements.MSRMNTGID, alcPMMeasurements.MSRMNTDRNGGID, alcPMMeasurements.MSRMNTMCGID, alcPMMeasurements.MSRMNTOwnerGID, alcPMMeasurements.MSRMNTColor, 0, alcPMMeasurements.MSRMNTType, alcPMMeasurements.MSRMNTLabel " +
                    "From alcPMMeasurementWPs " +
                    "Inner Join WBSMeasurementsTree On alcPMMeasurementWPs.WPGID = WBSMeasurementsTree.WPGID " +
                    "Inner Join alcPMMeasurements On (alcPMMeasurements.MSRMNTGID = alcPMMeasurementWPs.MSRMNTGID) and (alcPMMeasurements.MSRMNTProjGID = '{0}') " +
                    "Where (alcPMMeasurements.MSRMNTOwnerGID = '{1}') and (alcPMMeasurementWPs.ProjGID = '{0}')", ProjGID, MSRMNTOwnerGID, m_MsrmntNoBase) +
                    ") select * from WBSMeasurementsTree";
            }            

            DataTable dt = this.Datastore.CreateAndLoadDatatable(DataItem.WBSMeasurementsTree.ToString(), cmdTxt, txn);
            ilLIB.SetColumnsToEditable(dt, "MeasurementVisible;Qnt;WPDescr");
            return dt;
        }

        protected override void dbUpdateV2_18_19()
        {
            // This database update step runs
            // ilLIB.ApplicationGlobalObject.AdjustSheetFigures_AceERP against the current
            // datastore.
            ilLIB.ApplicationGlobalObject.AdjustSheetFigures_AceERP(Datastore);
        }
    }
}
