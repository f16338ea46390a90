/*
 * Exercises the copy run's jobs against a StandInServer holding a Source and a Target collection,
 * checking each result by reading the target back. Type definitions are exported from Alpha with
 * their global lists, the way the run collects checked types, then renamed, validated or imported
 * into Gamma. Global lists, link types, iterations, categories, queries and work items are copied
 * through the WITD classes with the run's option values. The Logging tests feed DoLog with
 * ImportProgress values built from one format string and read the file that CleanupLog closes. One
 * test writes the exe configuration and puts it back afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml;
using Galdevel.TeamFoundation.WorkItemQuery.Admin;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using WITD;
using Xunit;

namespace WITSync.Tests
{
    /// <summary>
    /// The jobs of the copy run (Window1.ImportWorker_DoWork), through the classes it calls, each
    /// test on its own copy of the stand-in's data.
    /// </summary>
    public class CopyRunTests : IDisposable
    {
        private const string Source = StandInServer.Source, Target = StandInServer.Target;
        /// <summary>
        /// Logged is WITLogEntry with Importing, Alpha, Gamma and Bug in places 1 to 4, as Progress
        /// fills them, minus the {0} prefix; the tests match it with Contains or EndsWith, so that
        /// prefix is never checked.
        /// </summary>
        private const string WITLogEntry = "{0} : {1} WITD [ {4} ] from source project [ {2} ] to target project [ {3} ]";
        private const string Logged = " : Importing WITD [ Bug ] from source project [ Alpha ] to target project [ Gamma ]";

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own server, released
        /// in Dispose.
        /// </summary>
        private readonly StandInServer server = new StandInServer();

        public void Dispose()
        {
            server.Dispose();
        }

        // WITDs

        [Fact]
        public void RenameNewImportsTheRenamedCopyBesideTheTargetsType()
        {
            ImportableWIT wit = Export(server.Store(Source), "Alpha", "Bug");
            string msg;
            // RenameWITD hands back a renamed copy of the definition; the asserts below show that
            // the ImportableWIT passed in keeps its name Bug.
            XmlDocument def = new WorkItemTypeDef().RenameWITD(wit, "Bug_new_1", out msg);
            Gamma().WorkItemTypes.Import(def.InnerXml);
            Assert.Equal("", msg);
            // The list's entry stays as it was for the next target.
            Assert.Equal("Bug", wit.Name);
            Assert.Contains("name=\"Bug\"", wit.Definition.OuterXml);
            WorkItemTypeCollection types = Gamma().WorkItemTypes;
            // The text 4 - Low marks Alpha's Bug definition, which Gamma's own Bug lacks, so it
            // shows which definition ended up under each name.
            Assert.DoesNotContain("4 - Low", types["Bug"].Export(false).OuterXml);
            Assert.Contains("4 - Low", types["Bug_new_1"].Export(false).OuterXml);
        }

        [Fact]
        public void RenameOldRenamesTheTargetsTypeAndTheImportAddsTheOriginal()
        {
            ImportableWIT wit = Export(server.Store(Source), "Alpha", "Bug");
            WorkItemStore target = server.Store(Target);
            string msg;
            // Renaming Gamma's Bug first frees the name, so the import below adds Alpha's Bug
            // rather than replacing the target's definition of the same name.
            new WorkItemTypeDef().RenameWITD(target.TeamProjectCollection.Uri.ToString(), "Gamma", "Bug", "Bug_old_1", out msg);
            target.Projects["Gamma"].WorkItemTypes.Import(wit.Definition.InnerXml);
            Assert.Equal("", msg);
            WorkItemTypeCollection types = Gamma().WorkItemTypes;
            Assert.DoesNotContain("4 - Low", types["Bug_old_1"].Export(false).OuterXml);
            Assert.Contains("4 - Low", types["Bug"].Export(false).OuterXml);
        }

        [Fact]
        public void ANonXmlDefinitionFailsValidateWithXmlException()
        {
            // The first call is the valid case and must not throw; the second text leaves FIELDS
            // and WORKITEMTYPE open, so it is not well-formed XML.
            WorkItemType.Validate(Gamma(), Export(server.Store(Source), "Alpha", "Bug").Definition.InnerXml);
            Assert.Throws<XmlException>(() => WorkItemType.Validate(Gamma(), "<WORKITEMTYPE name=\"Bug\"><FIELDS>"));
        }

        // Global lists

        [Fact]
        public void OverwriteAllCopiesAndReplacesGlobalLists()
        {
            // The target starts with Customers as Northwind,Woodgrove (see the AddMissing test);
            // OverwriteAll must swap in the source's items, while an empty reason means no error.
            Assert.Equal("", CopyGlobalLists(GlobalListOptions.OverwriteAll));
            Assert.Equal("Alpha_1.0,Alpha_1.1,Beta_2.0", ListItems("Builds"));
            Assert.Equal("Contoso,Fabrikam", ListItems("Customers"));
            Assert.Equal("2011.1,2011.2", ListItems("Releases"));
        }

        [Fact]
        public void AddMissingKeepsExistingListsAndAddToWITDOnlyChangesNone()
        {
            // AddMissing must add Builds, which the target lacks, and keep the target's own
            // Customers items.
            Assert.Equal("", CopyGlobalLists(GlobalListOptions.AddMissing));
            Assert.Equal("Alpha_1.0,Alpha_1.1,Beta_2.0", ListItems("Builds"));
            Assert.Equal("Northwind,Woodgrove", ListItems("Customers"));
            // The collection file's text is captured so that AddToWITDOnly can be shown to leave
            // it unchanged to the byte.
            string file = Path.Combine(server.Folder, Target + ".xml"), before = File.ReadAllText(file);
            Assert.Equal("", CopyGlobalLists(GlobalListOptions.AddToWITDOnly));
            Assert.Equal(before, File.ReadAllText(file));
        }

        // Link types

        [Fact]
        public void UpdateLinkTypesAddsTheSourcesLinkTypes()
        {
            string msg;
            // The target must gain both a System link type and the source's custom one, with true
            // and an empty message.
            Assert.True(new WITLinkType().UpdateLinkTypes(server.Store(Source), server.Store(Target), out msg));
            Assert.Equal("", msg);
            WorkItemLinkTypeCollection links = server.Store(Target).WorkItemLinkTypes;
            Assert.True(links.Contains("System.LinkTypes.Dependency"));
            Assert.True(links.Contains("Contoso.LinkTypes.TestedBy"));
        }

        [Fact]
        public void LinkTypesDifferBetweenCollectionsNotWithinOne()
        {
            WITLinkType links = new WITLinkType();
            // Comparing a store with itself gives false, so a true result between the collections
            // comes from their contents.
            Assert.True(links.LinkTypesDifferent(server.Store(Source), server.Store(Target)));
            Assert.False(links.LinkTypesDifferent(server.Store(Source), server.Store(Source)));
        }

        // Iterations

        [Fact]
        public void AddMissingKeepsTargetIterationsAndAddsMissingNested()
        {
            CopyIterations(IterationOptions.AddMissing);
            // Milestone A is the target's own iteration, kept by AddMissing; Sprint 1 shows nested
            // source nodes are added too, and the expected order is the one IterationPaths sorts
            // into.
            Assert.Equal(new[] { "Iteration 1", @"Iteration 1\Sprint 1", "Iteration 2", "Milestone A" }, IterationPaths());
        }

        [Fact]
        public void OverwriteAllRemovesTheTargetsOwnIterations()
        {
            CopyIterations(IterationOptions.OverwriteAll);
            // Milestone A is gone, so OverwriteAll leaves only the source's tree.
            Assert.Equal(new[] { "Iteration 1", @"Iteration 1\Sprint 1", "Iteration 2" }, IterationPaths());
        }

        // Categories

        [Fact]
        public void DeleteThenUpdateCategoriesCopiesTheSourcesCategories()
        {
            Assert.Equal("", CopyCategories("Alpha"));
            CategoryCollection categories = Gamma().Categories;
            Assert.Equal(3, categories.Count);
            // The order of the Planning Category's types is checked too, User Story before Task.
            Assert.Equal(new[] { "User Story", "Task" }, categories["Planning Category"].WorkItemTypes.Select(t => t.Name));
        }

        [Fact]
        public void ACategoryNamingATypeTheTargetLacksIsInTheMessage()
        {
            // Beta's categories name Requirement, which Gamma has no type for; the failure comes
            // back in the message, not as an exception.
            string msg = CopyCategories("Beta");
            Assert.StartsWith("Error importing categories: ", msg);
            Assert.Contains("Requirement", msg);
        }

        // Queries

        [Fact]
        public void CreateFolderCreatesNestedFoldersThatSaveKeeps()
        {
            QueryHierarchy queries = server.Store(Source).Projects["Alpha"].QueryHierarchy;
            QueryFolder folder = queries.CreateFolder("Team Queries/Reports/Weekly");
            // Save must persist the new folders: the lookup below goes through a fresh store, and
            // the folder's Path is prefixed with the project name.
            queries.Save();
            Assert.Equal("Alpha/Team Queries/Reports/Weekly", folder.Path);
            Assert.IsType<QueryFolder>(server.Store(Source).Projects["Alpha"].QueryHierarchy.Find("Team Queries/Reports/Weekly"));
        }

        [Fact]
        public void FindAndCreateFolderIgnoreCaseAndAMissingSegmentGivesNull()
        {
            QueryHierarchy queries = server.Store(Source).Projects["Alpha"].QueryHierarchy;
            // Find matches every segment regardless of case; CreateFolder on an existing path must
            // return that same folder object, and a missing middle segment gives null rather than
            // an exception.
            Assert.Equal("Iteration 1 Backlog", queries.Find("team queries/ITERATION 1/iteration 1 backlog").Name);
            Assert.Same(queries.Find("Team Queries/Iteration 1"), queries.CreateFolder("TEAM QUERIES/iteration 1"));
            Assert.Null(queries.Find("Team Queries/Iteration 2/Iteration 1 Backlog"));
        }

        // Work items

        [Fact]
        public void CopyWorkItemsCopiesTheItemsOfTheChosenTypes()
        {
            // A return of 0 goes with every item copied; only Requirement items are copied, so
            // Delta gets no Bug.
            Assert.Equal(0, CopyWorkItems("Beta", "Delta", "Requirement"));
            Assert.Contains("Support single sign-on", WorkItemsOf("Delta", "Requirement").Select(w => w.Title));
            Assert.Empty(WorkItemsOf("Delta", "Bug"));
        }

        [Fact]
        public void CopyWorkItemsRepairsFromAllowedValuesOrCountsTheFailure()
        {
            Assert.Equal(0, CopyWorkItems("Alpha", "Gamma", "Bug"));
            WorkItem bug = WorkItemsOf("Gamma", "Bug").Single(w => w.Title == "Crash when saving an empty form");
            // After the copy the item's Severity must read 1 - Critical in Gamma.
            Assert.Equal("1 - Critical", bug.Fields["Severity"].Value);
            // Copying Alpha's Task items into Delta must return 1 and leave Delta with no Task
            // item.
            Assert.Equal(1, CopyWorkItems("Alpha", "Delta", "Task"));
            Assert.Empty(WorkItemsOf("Delta", "Task"));
        }

        // Copy run log

        [Fact]
        public void CleanupLogWritesEntriesFormattedByFormatString()
        {
            Logging log = new Logging();
            log.CreateLogFile();
            log.DoLog(Progress("Importing"));
            string text = LogFileText(log);
            // A plain status entry reaches the file but not Results, which collects only error and
            // repeated-check entries.
            Assert.StartsWith("Log created at ", text);
            Assert.Contains(Logged, text);
            Assert.Empty(log.Results);
            // A cancelled run cleans up twice; once the file is closed, nothing more is logged.
            log.CleanupLog();
            log.DoLog(Progress("Importing"));
            Assert.Empty(log.Results);
        }

        [Fact]
        public void AnErrorGetsTheErrorEntryAndARepeatedEntryIsDropped()
        {
            Logging log = new Logging();
            log.CreateLogFile();
            ImportProgress failed = Progress("Importing");
            // HasErrors makes DoLog write the Exception entry, and the assert below shows
            // CurrentError carries the message Error afterwards.
            failed.HasErrors = true;
            log.DoLog(failed);
            log.DoLog(Progress("Done"));
            log.DoLog(Progress("Done"));
            Assert.StartsWith("Exception: Error\n\n - While performing step: ", (string)log.Results[0]);
            Assert.EndsWith(Logged, (string)log.Results[0]);
            Assert.Equal("Error", failed.CurrentError.Message);
            // The second Done is dropped, so Results holds the error entry and one Done, and Done
            // appears as its bare status text.
            Assert.Equal(new object[] { log.Results[0], "Done" }, log.Results.Cast<object>());
            // Called only to close and delete the log file; its text is not checked here.
            LogFileText(log);
        }

        // Backup folder

        [Fact]
        public void SavedBackupFolderIsReadBackAndAMissingKeyGivesEmpty()
        {
            // The exe configuration file is saved here and restored in finally, deleted if it did
            // not exist, so the setting does not outlive the test.
            string file = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
            string before = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                WITD.Configuration.SaveToConfig("BACKUP_FOLDER", "/tmp/witsync-backup");
                Assert.Equal("/tmp/witsync-backup", WITD.Configuration.GetSavedBackupFolder("BACKUP_FOLDER"));
                // A key that was never saved gives an empty string, not null.
                Assert.Equal("", WITD.Configuration.GetSavedBackupFolder("NO_SUCH_KEY"));
            }
            finally
            {
                if (before == null) File.Delete(file);
                else File.WriteAllText(file, before);
                // Drops the cached appSettings so later reads see the restored file.
                ConfigurationManager.RefreshSection("appSettings");
            }
        }

        // Helpers

        private Project Gamma()
        {
            return server.Store(Target).Projects["Gamma"];
        }

        /// <summary>As CollectUIData exports a checked type.</summary>
        private static ImportableWIT Export(WorkItemStore store, string project, string name)
        {
            // Export(true) puts the global lists the type names into the exported document, as the
            // run needs when importing into another collection.
            return new ImportableWIT(name, store.Projects[project].WorkItemTypes[name].Export(true));
        }

        private string CopyGlobalLists(GlobalListOptions options)
        {
            string reason;
            // IncludeGlobalList must be true or the options value is not used; the reason is
            // returned so tests can require it to be empty.
            new GlobalList().CopyGlobalLists(server.Store(Source), server.Store(Target),
                new GlobalListCopyOptions { IncludeGlobalList = true, Options = options }, out reason);
            return reason;
        }

        /// <summary>The target collection's list items, joined by commas.</summary>
        private string ListItems(string list)
        {
            // Single throws if the list is missing or appears twice, which fails the test; items
            // are joined in document order.
            XmlElement element = server.Store(Target).ExportGlobalLists().DocumentElement.ChildNodes.Cast<XmlElement>().Single(l => l.GetAttribute("name") == list);
            return string.Join(",", element.ChildNodes.Cast<XmlElement>().Select(i => i.GetAttribute("value")));
        }

        /// <summary>As CopyIterations does, Alpha into Gamma.</summary>
        private void CopyIterations(IterationOptions options)
        {
            Iteration iterations = new Iteration();
            MemoryStream nodes = iterations.ExportIterationNodes(server.Collection(Source), server.Store(Source).Projects["Alpha"]);
            // The MemoryStream from the export is passed on unread as the node data to import.
            iterations.ImportIterationNodes(server.Collection(Target), nodes, Gamma(), new IterationCopyOptions { IncludeIterations = true, Options = options });
        }

        /// <summary>Gamma's iteration paths below its root, sorted.</summary>
        private string[] IterationPaths()
        {
            ICommonStructureService service = server.Collection(Target).GetService<ICommonStructureService>();
            // ProjectLifecycle is the iteration tree in the common structure service, as opposed
            // to the area tree.
            NodeInfo root = service.ListStructures(Gamma().Uri.ToString()).Single(n => n.StructureType == "ProjectLifecycle");
            return service.GetNodesXml(new[] { root.Uri }, true).SelectNodes("//Node/@Path").Cast<XmlNode>()
                .Select(p => p.Value).Where(p => p != root.Path).Select(p => p.Substring(root.Path.Length + 1)).OrderBy(p => p).ToArray();
        }

        /// <summary>As DoWork does, into Gamma: delete the target's categories, then import the source's.</summary>
        private string CopyCategories(string sourceProject)
        {
            Project source = server.Store(Source).Projects[sourceProject], target = Gamma();
            WorkItemCategory categories = new WorkItemCategory(source);
            string deleted, msg;
            categories.DeleteCategories(target, out deleted);
            // Deletion must report nothing, so a failed delete fails here rather than showing up
            // later as an import message.
            Assert.Equal("", deleted);
            categories.UpdateCategories(source, target, out msg);
            return msg;
        }

        private int CopyWorkItems(string sourceProject, string targetProject, string type)
        {
            WorkItemStore source = server.Store(Source), target = server.Store(Target);
            // The ArrayList holds one ImportableWIT, standing for the run's list of checked types.
            return new WorkItemTypeDef().CopyWorkItemsBetweenProjects(source.Projects[sourceProject], target.Projects[targetProject],
                source, target, new ArrayList { Export(source, sourceProject, type) });
        }

        private List<WorkItem> WorkItemsOf(string project, string type)
        {
            string wiql = "SELECT [System.Id] FROM WorkItems WHERE [System.TeamProject] = '" + project + "' AND [System.WorkItemType] = '" + type + "'";
            // Runs against the target store only, so project must be a Target project.
            return new Query(server.Store(Target), wiql).RunQuery().ToList();
        }

        private static ImportProgress Progress(string status)
        {
            return new ImportProgress(4) { UseLog = true, FormatString = WITLogEntry, StatusText = status, SourceProject = "Alpha", CurrentProject = "Gamma", CurrentWIT = "Bug" };
        }

        /// <summary>CleanupLog, then the text of the log file it wrote, which is deleted.</summary>
        private static string LogFileText(Logging log)
        {
            log.CleanupLog();
            // The most recently written WIT_Import_*.log in the base directory is the one
            // CleanupLog just closed; it is deleted so runs do not pile up files.
            FileInfo file = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).GetFiles("WIT_Import_*.log").OrderBy(f => f.LastWriteTimeUtc).Last();
            string text = File.ReadAllText(file.FullName);
            file.Delete();
            return text;
        }
    }
}
