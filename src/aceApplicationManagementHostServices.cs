/*
 * Sets up an application-management host that needs no interactive login. Initialize sets a group
 * of ilLIB.AppFlags, purges old user rows, then logs in one generated user. The Datastore getter
 * opens the database lazily and builds the user table on first use. AutoUserLogIn inserts the user
 * row there and hands its GUID to UserLogin. The GUID sits in a static field, so every instance in
 * the process shares one user.
 */
using System;
using HostServices;
using ILVSLib;
using exnServerHost;
using ILStandardLIB;

namespace aceHost
{
    public class aceApplicationManagementHostServices : exnServerApplicationManagementHostServices
    {
        private static Guid m_UserId = Guid.Empty;

        public aceApplicationManagementHostServices(DatastoreSpec dsSpec) : base(dsSpec) { }

        public override Datastore Datastore
        {
            get
            {
                // Opened once and cached in m_Datastore. Only a database lacking alcAMUsers gets
                // the schema script, followed by the DateCreated column that both the insert in
                // AutoUserLogIn and the purge in CleanUsersTable rely on.
                if (m_Datastore == null)
                {
                    m_Datastore = Datastores.CreateDatastore(ConStr, ILVSLib.Datastores.ConnectionType.DBConnection);

                    if (!m_Datastore.TableExists("alcAMUsers"))
                    {
                        m_Datastore.ExecMultipleScripts(DBScript, null);
                        m_Datastore.ExecScript("Alter Table alcAMUsers Add DateCreated [datetime]");
                        m_Datastore.ClearSchemaTables();
                    }
                }
                return m_Datastore;
            }         
        }

        public override void Initialize()
        {
            base.Initialize();

            // UserGID is blanked here and only gets its real value once AutoUserLogIn has run, at
            // the end of Initialize.
            ilLIB.AppFlags.UserGID = Guid.Empty.ToString();
            ilLIB.AppFlags.IsStandAlone = false;
            ilLIB.AppFlags.DisableUserLogin = true;
            ilLIB.AppFlags.ShowServerName = false;
            ilLIB.AppFlags.DisableDeleteProject = true;
            ilLIB.AppFlags.DisableUserIsAlive = false;
            ilLIB.AppFlags.ShowWPCode = false;
            ilLIB.AppFlags.ShowWPId = false;
            ilLIB.AppFlags.DisableUsersEdit = true;
            ilLIB.AppFlags.DisableExportProject = true;
            ilLIB.AppFlags.DisableImportProject = true;
            ilLIB.AppFlags.ShowAboutForm = false;

            ilLIB.AppFlags.AppTitleId = 1;

            CleanUsersTable();

            AutoUserLogIn("");
        }

        private void CleanUsersTable()
        {
            // Abs removes rows more than 30 days from today in either direction. A null
            // DateCreated becomes datetime 0, in the year 1900, so such rows always go. This runs
            // on ControlAccessDatastore, not on Datastore.
            string cmdTxt = "Delete From alcAMUsers Where Abs(Datediff(DAY,IsNull(DateCreated,0),GETDATE())) > 30";
            ControlAccessDatastore.ExecScript(cmdTxt, null);
        }

        protected override void AutoUserLogIn(string userCode)
        {
            // The first login in the process makes the static id; every login inserts its user row
            // where this database lacks it (another database, or a row purged since).
            if (m_UserId == Guid.Empty)
                m_UserId = Guid.NewGuid();

            // Parameter names in the ';' list are matched by position to the array: @UserGID gets
            // the static GUID and @UserId gets the result of BuildUserCode.
            this.Datastore.ExecScript(
                "Insert Into alcAMUsers ([UserGID],[UserId],[Name],[Password],[DateCreated]) " +
                "Select @UserGID,@UserId,'','',GetDate() Where Not Exists (Select * From alcAMUsers Where UserGID = @UserGID)",
                null, "@UserGID;@UserId", new object[] { m_UserId.ToString(), BuildUserCode() });
            ilLIB.AppFlags.UserGID = m_UserId.ToString();
            UserLogin(ilLIB.AppFlags.UserGID, false);
        }
    }
}
