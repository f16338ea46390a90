using System;
using System.IO;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using WITD;
using Xunit;

// The tests share one process-wide data folder variable, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WITSync.Tests
{
    /// <summary>
    /// A fresh copy of the stand-in server's data (stubs/data) in a temporary folder, named by
    /// TFS_STANDIN_DATA for this process and the witadmin stand-in it starts.
    /// </summary>
    public class StandInServer : IDisposable
    {
        public const string Source = "DefaultCollection";
        public const string Target = "TargetCollection";

        public string Folder { get; private set; }

        public StandInServer()
        {
            Folder = Path.Combine(Path.GetTempPath(), "witsync-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data"), "*.xml"))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            Environment.SetEnvironmentVariable("TFS_STANDIN_DATA", Folder);
        }

        /// <summary>Connects the way the program does, through TfsUtility.</summary>
        public WorkItemStore Store(string collection)
        {
            return TfsUtility.GetWorkItemStore(collection, true);
        }

        public TfsTeamProjectCollection Collection(string collection)
        {
            TfsTeamProjectCollection tpc = new TfsTeamProjectCollection(TfsTeamProjectCollection.GetFullyQualifiedUriForName(collection));
            tpc.EnsureAuthenticated();
            return tpc;
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
