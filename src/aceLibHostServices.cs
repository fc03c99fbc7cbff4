/*
 * Lazily opens the library database with a SQL Server connection string built from the datastore
 * spec, and prepares the database on that first open.
 */
using ILVSLib;
using ILVSLib.Datastores;
using exnServerHost;

namespace aceHost
{
    public class aceLibHostServices : exnServerLibHostServices
    {
        public aceLibHostServices(HostServices.DatastoreSpec dsSpec)
            : base(dsSpec)
        { }

        public override Datastore Datastore
        {
            get 
            {
                if (m_Datastore == null)
                {
                    m_Datastore = Datastores.CreateDatastore(ConStr, ILVSLib.Datastores.ConnectionType.DBConnection);

                    PrepareLibFile();
                }
                return m_Datastore; 
            }
        }

        protected override string ConStr
        {
            get
            {
                return SQLServerDatastore.PrepareConnectionString(dsSpec);
            }
        }    
        
        private void PrepareLibFile()
        {
            // alcLIBMeasurements marks a prepared database. When it is missing, the schema script
            // runs and default data is loaded. When it is present, nothing is touched.
            if (m_Datastore.TableExists("alcLIBMeasurements")) return;

            m_Datastore.ExecMultipleScripts(DBScript, null);
            LoadDefaultData(null);
        }
    }
}
