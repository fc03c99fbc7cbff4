// Stand-in for the maker's exnServerHost library: the base host services that src/ derives from, with
// the members that src/ calls or overrides, keeping their tables in the SQL Server stand-in.
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using HostServices;
using ILStandardLIB;
using ILVSLib;
using ILVSLib.Datastores;
using Mono.Data.Sqlite;

namespace exnServerHost
{
    public delegate void exnDBUpdate();

    public static class Datastores
    {
        public static Datastore CreateDatastore(string conStr, ConnectionType connectionType)
        {
            return new SQLServerDatastore(conStr);
        }
    }

    /// <summary>What the three bases share: the spec, the datastore and its script.</summary>
    public abstract class exnServerHostServices
    {
        protected DatastoreSpec dsSpec;
        protected Datastore m_Datastore;

        protected exnServerHostServices(DatastoreSpec dsSpec)
        {
            this.dsSpec = dsSpec;
        }

        protected virtual string ConStr { get { return SQLServerDatastore.PrepareConnectionString(dsSpec); } }

        public abstract Datastore Datastore { get; }

        protected abstract string DBScript { get; }
    }

    public abstract class exnServerApplicationManagementHostServices : exnServerHostServices
    {
        protected exnServerApplicationManagementHostServices(DatastoreSpec dsSpec) : base(dsSpec) { }

        protected override string DBScript
        {
            get
            {
                return "CREATE TABLE [dbo].[alcAMUsers] ([UserGID] uniqueidentifier NOT NULL PRIMARY KEY, [UserId] nvarchar(100), " +
                       "[Name] nvarchar(100), [Password] nvarchar(100))\r\nGO";
            }
        }

        /// <summary>The datastore that holds the users.</summary>
        protected Datastore ControlAccessDatastore { get { return Datastore; } }

        /// <summary>The base has nothing to set up before its subclasses do.</summary>
        public virtual void Initialize() { }

        protected abstract void AutoUserLogIn(string userCode);

        /// <summary>The code of this machine's automatic user.</summary>
        protected string BuildUserCode()
        {
            return Environment.UserName + "@" + Environment.MachineName;
        }

        /// <summary>Logs in the user whose row has userGID; interactive: whether a login form may be shown, which the stand-in has none of.</summary>
        protected void UserLogin(string userGID, bool interactive)
        {
            if (ControlAccessDatastore.CreateAndLoadDatatable("alcAMUsers", "Select UserGID From alcAMUsers Where UserGID = @UserGID",
                    null, "@UserGID", new object[] { userGID }).Rows.Count == 0)
                ilLIB.ThrowExceptionSNH("No user " + userGID);
            ilLIB.AppFlags.UserGID = userGID;
        }
    }

    public abstract class exnServerLibHostServices : exnServerHostServices
    {
        protected exnServerLibHostServices(DatastoreSpec dsSpec) : base(dsSpec) { }

        protected override string DBScript
        {
            get
            {
                return "CREATE TABLE [dbo].[alcLIBMeasurements] ([LIBMGID] uniqueidentifier NOT NULL PRIMARY KEY, " +
                       "[LIBMDescr] nvarchar(100), [LIBMUnit] nvarchar(10))\r\nGO";
            }
        }

        protected void LoadDefaultData(object txn)
        {
            foreach (string[] row in new[] { new[] { "Length", "m" }, new[] { "Area", "m2" }, new[] { "Volume", "m3" }, new[] { "Count", "pcs" } })
                Datastore.ExecScript("Insert Into alcLIBMeasurements (LIBMGID, LIBMDescr, LIBMUnit) Values (NEWID(), @Descr, @Unit)",
                    txn, "@Descr;@Unit", row);
        }
    }

    public abstract class exnServerProjectsHostServices : exnServerHostServices
    {
        /// <summary>The base's own schema version, recorded beside DBVersion.</summary>
        private const string exnDBVersion = "2.19";

        /// <summary>The name of the resource that holds a product's own projects script.</summary>
        protected const string ProjectsDB = "ProjectsDB";

        protected string[] DBVersions;
        protected exnDBUpdate[] exnDBUpdateMethods;
        protected int m_MsrmntNoBase = 1000000;

        protected exnServerProjectsHostServices(DatastoreSpec dsSpec) : base(dsSpec) { }

        public string ProjGID { get; private set; }

        public override Datastore Datastore
        {
            get
            {
                if (m_Datastore == null)
                {
                    m_Datastore = Datastores.CreateDatastore(ConStr, ConnectionType.DBConnection);
                    InitializeProjectsDatabase(m_Datastore);
                    CheckDB();
                }
                return m_Datastore;
            }
        }

        protected override string DBScript
        {
            get
            {
                return @"CREATE TABLE [dbo].[alcDBStatus] ([DBVersion] nvarchar(10), [exnDBVersion] nvarchar(10))
GO
CREATE TABLE [dbo].[alcPMProjects] ([ProjGID] uniqueidentifier NOT NULL PRIMARY KEY, [ProjCode] nvarchar(50), [ProjDescr] nvarchar(500))
GO
CREATE TABLE [dbo].[alcPMWPs] ([WPGID] uniqueidentifier NOT NULL PRIMARY KEY, [WPProjGID] uniqueidentifier, [WPDescr] nvarchar(500),
    [WPUnit] nvarchar(10), [WPPrice] float, [ObjParentGID] uniqueidentifier, [ObjType] nvarchar(4), [ObjPos] int)
GO
CREATE TABLE [dbo].[alcPMMeasurements] ([MSRMNTGID] uniqueidentifier NOT NULL PRIMARY KEY, [MSRMNTProjGID] uniqueidentifier,
    [MSRMNTOwnerGID] uniqueidentifier, [MSRMNTDescr] nvarchar(500), [MSRMNTDRNGGID] uniqueidentifier, [MSRMNTMCGID] uniqueidentifier,
    [MSRMNTColor] int, [MSRMNTType] int, [MSRMNTLabel] nvarchar(50))
GO
CREATE TABLE [dbo].[alcPMMeasurementWPs] ([MSRMNTGID] uniqueidentifier NOT NULL, [WPGID] uniqueidentifier NOT NULL,
    [ProjGID] uniqueidentifier, [Value] float, PRIMARY KEY ([MSRMNTGID], [WPGID]))
GO";
            }
        }

        protected abstract ApplicationMode AppMode { get; }

        public abstract bool InitializeProjectsDatabase(Datastore dstr);

        protected abstract void CheckDB();

        protected abstract void SetDBUpdateInfo();

        /// <summary>The base's own step from its schema version 2.18 to 2.19.</summary>
        protected abstract void dbUpdateV2_18_19();

        /// <summary>Records a new database at the last of DBVersions.</summary>
        protected void DBCreated(Datastore dstr)
        {
            SetDBUpdateInfo();
            dstr.ExecScript("Insert Into alcDBStatus (DBVersion, exnDBVersion) Values (@DBVersion, @exnDBVersion)", null,
                "@DBVersion;@exnDBVersion", new object[] { DBVersions.Last(), exnDBVersion });
        }

        /// <summary>Runs each update step after the recorded versions, recording each new one; says whether any ran.</summary>
        protected bool DBUpdate()
        {
            SetDBUpdateInfo();
            DataRow status = Datastore.CreateAndLoadDatatable("alcDBStatus", "Select * From alcDBStatus").Rows[0];
            int recorded = Array.IndexOf(DBVersions, status["DBVersion"].ToString());
            for (int i = recorded + 1; i < DBVersions.Length; i++)
            {
                exnDBUpdateMethods[i]?.Invoke();
                RecordVersion("DBVersion", DBVersions[i]);
            }
            bool exnUpdate = status["exnDBVersion"].ToString() == "2.18";
            if (exnUpdate)
            {
                dbUpdateV2_18_19();
                RecordVersion("exnDBVersion", exnDBVersion);
            }
            return recorded + 1 < DBVersions.Length || exnUpdate;
        }

        private void RecordVersion(string column, string version)
        {
            Datastore.ExecScript("Update alcDBStatus Set " + column + " = @Version", null, "@Version", new object[] { version });
        }

        // The base product's own schema steps: plain stand-ins, as its schema is not rebuilt here.
        protected void exnDBVer1_007To1_008() { }
        protected void exnDBVer1_009To1_010() { }
        protected void exnDBVer1_011To1_012() { }
        protected void exnDBVer1_012To1_013() { }
        protected void exnDBVer1_013To1_014() { }
        protected void exnDBVer1_014To1_015() { }

        /// <summary>Adds the project row and makes it the current project; a new project starts from no template here.</summary>
        protected void SetupNewProject(Guid projGID, string templateGID, string projCode, string projDescr)
        {
            Datastore.ExecScript("Insert Into alcPMProjects (ProjGID, ProjCode, ProjDescr) Values (@ProjGID, @ProjCode, @ProjDescr)", null,
                "@ProjGID;@ProjCode;@ProjDescr", new object[] { projGID.ToString(), projCode, projDescr });
            SetProjGID(projGID);
        }

        protected void SetProjGID(Guid projGID)
        {
            ProjGID = projGID.ToString();
        }

        public abstract Guid InitProject(Guid operationId, Guid projGID);

        public abstract void UpdateWPsTable(Guid operationId);

        /// <summary>The project's own work packages, those of the project whose GID prms gives.</summary>
        public virtual DataTable LoadWBS(Guid operationId, object prms, object txn = null)
        {
            return Datastore.CreateAndLoadDatatable(DataItem.alcPMWPs.ToString(), "Select * From alcPMWPs Where WPProjGID = @WPProjGID",
                txn, "@WPProjGID", new[] { prms.ToString() });
        }

        public abstract DataTable LoadWBSMeasurementsTree(Guid operationId, object prms, object txn = null);

        public abstract Guid MSRMNTOwnerGID { get; }

        public abstract void StartMsrmntSave(IProjectDomain projectDomain, IMeasurement msrmnt);

        public abstract void EndMeasurementSave(IProjectDomain projectDomain, IMeasurement msrmnt);

        protected abstract void RowUpdatingMeasurementWPs(RowUpdatingEventArgs e, object txn);

        /// <summary>Saves the table's added, modified and deleted measurement work-package rows.</summary>
        public virtual void SaveMeasurementWPs(Guid operationId, DataTable dt, object prms, object txn)
        {
            string tableName = DataItem.alcPMMeasurementWPs.ToString();
            SqliteDataAdapter commands = (SqliteDataAdapter)Datastore.GetCommands(dt, tableName, "MSRMNTGID;WPGID");
            commands.RowUpdating += (sender, e) => RowUpdatingMeasurementWPs(e, txn);
            Datastore.UpdateDB(dt, tableName, commands, txn);
        }
    }
}
