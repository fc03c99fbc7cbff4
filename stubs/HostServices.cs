// Stand-in for the maker's HostServices library: the types by which the host (the measurement
// application) hands its data to the services, with the members that src/ uses.
using System.Data;

namespace HostServices
{
    public class DatastoreSpec
    {
        public string ServiceSpecificFlags { get; set; }

        /// <summary>The stand-in database's file, in place of a SQL Server and its database.</summary>
        public string DatabaseFile { get; set; }
    }

    public interface IMeasurement
    {
        DataSet MsrmntDataset { get; }
    }

    public interface IProjectDomain { }

    public enum ApplicationMode { aceExtraction }

    public enum DataItem { alcPMProjects, alcPMWPs, alcPMMeasurementWPs, WBSMeasurementsTree }

    public static class ProjectsService
    {
        /// <summary>Set while a projects database is being checked and updated.</summary>
        public static bool CheckingDB;
    }
}
