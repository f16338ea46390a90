/*
 * Tests the jobs of the link type, category and work item windows by calling WITLinkType,
 * WorkItemCategory, WorkItemTypeDef and TfsUtility. Each test gets its own StandInServer, a fresh
 * data folder that the using block deletes at the end. After each change, a test rereads through a
 * new store from server.Store(Source), so assertions see what was saved rather than objects the
 * caller already holds. Entries and Ids turn categories and work item collections into
 * comma-joined strings, which are compared with literal expectations. Some paths run witadmin as a
 * process, so their results show up only through a new store or after RefreshCache and
 * SyncToCache.
 */
using System.Collections;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using WITD;
using Xunit;

namespace WITSync.Tests
{
    /// <summary>
    /// The Link Types, Categories (categories and WITDs) and Work Items windows' jobs, through the
    /// classes those windows call, as they call them, on a copy of the stand-in's data.
    /// </summary>
    public class ManagementTests
    {
        /// <summary>
        /// Every test in this class connects only to this collection.
        /// </summary>
        private const string Source = StandInServer.Source;

        /// <summary>A project's category as a fresh store reads it: its types in order, the default marked *.</summary>
        private static string Entries(StandInServer server, string project, string category)
        {
            // Opens a new store on each call, so the result reflects saved state, e.g. "*User
            // Story,Task" means User Story is the default and Task follows it in WorkItemTypes
            // order.
            Category cat = server.Store(Source).Projects[project].Categories[category];
            string def = cat.DefaultWorkItemType.Name;
            return string.Join(",", cat.WorkItemTypes.Select(t => t.Name == def ? "*" + t.Name : t.Name));
        }

        /// <summary>
        /// Keeps the collection's order, so items 1, 2 and 3 give "1,2,3"; an empty collection
        /// gives "".
        /// </summary>
        private static string Ids(WorkItemCollection items)
        {
            return string.Join(",", items.Select(w => w.Id));
        }

        // --- Link Types window ----------------------------------------------------------------

        [Fact]
        public void AddLinkType_AddsNewLinkType()
        {
            // Dispose deletes the temporary folder even when an assertion throws.
            using (var server = new StandInServer())
            {
                string message;
                // The arguments are the reference name, forward end, reverse end, topology and the
                // update flag. When the call returns false, message holds the reason, and
                // Assert.True shows it on failure.
                bool added = new WITLinkType().AddLinkType(server.Store(Source), "Contoso.LinkTypes.Tests", "Tests", "Tested By", "Dependency", false, out message);

                Assert.True(added, message);
                // Joins the two ends and the topology into one string, so a single comparison
                // checks all three as saved.
                WorkItemLinkType link = server.Store(Source).WorkItemLinkTypes["Contoso.LinkTypes.Tests"];
                Assert.Equal("Tests/Tested By/Dependency", link.ForwardEnd.Name + "/" + link.ReverseEnd.Name + "/" + link.LinkTopology);
            }
        }

        [Fact]
        public void AddLinkType_ExistingType_RefusedWithoutUpdate_ReplacedThroughWitadminWithUpdate()
        {
            using (var server = new StandInServer())
            {
                WITLinkType links = new WITLinkType();
                WorkItemStore store = server.Store(Source);
                string message;

                // With the update flag false, a reference name that already exists is refused.
                Assert.False(links.AddLinkType(store, "System.LinkTypes.Dependency", "Follows", "Precedes", "DirectedNetwork", false, out message));
                Assert.Equal("Unable to update link type System.LinkTypes.Dependency because it already exists.", message);
                // A fresh store still shows the old forward end, so the refused call left the type
                // unchanged.
                Assert.Equal("Successor", server.Store(Source).WorkItemLinkTypes["System.LinkTypes.Dependency"].ForwardEnd.Name);

                // A changed topology can't be imported over the old type, so it must be deleted first.
                Assert.True(links.AddLinkType(store, "System.LinkTypes.Dependency", "Follows", "Precedes", "DirectedNetwork", true, out message), message);
                // With the update flag true, the same call replaces the type, and the new ends and
                // topology are read back.
                WorkItemLinkType link = server.Store(Source).WorkItemLinkTypes["System.LinkTypes.Dependency"];
                Assert.Equal("Follows/Precedes/DirectedNetwork", link.ForwardEnd.Name + "/" + link.ReverseEnd.Name + "/" + link.LinkTopology);
                // The count is still three, so the replacement did not leave a second copy of the
                // type.
                Assert.Equal(3, server.Store(Source).WorkItemLinkTypes.Count);
            }
        }

        [Fact]
        public void RemoveLinkType_RemovesThroughWitadmin_ThenGetLinkInfoGivesNullAndMessage()
        {
            using (var server = new StandInServer())
            {
                WITLinkType links = new WITLinkType();
                WorkItemStore store = server.Store(Source);
                string message;

                // The removal runs on the store obtained earlier, and the check below uses a new
                // one.
                Assert.True(links.RemoveLinkType(store, "System.LinkTypes.Related", out message), message);
                Assert.False(server.Store(Source).WorkItemLinkTypes.Contains("System.LinkTypes.Related"));

                // Asking for the removed type gives null, and message names the type that was
                // asked for.
                Assert.Null(links.GetLinkInfo(store, "System.LinkTypes.Related", out message));
                Assert.Contains("System.LinkTypes.Related", message);

                // witadmin's refusal is a failure, with its error line as the message.
                Assert.False(links.RemoveLinkType(store, "System.LinkTypes.Related", out message));
                // The exact text that witadmin reported becomes the message.
                Assert.Equal("The link type System.LinkTypes.Related does not exist.", message);
            }
        }

        // --- Categories window: categories --------------------------------------------------

        [Fact]
        public void AddWITsToCategory_AddsTypes_ReportsTypeAlreadyThere()
        {
            using (var server = new StandInServer())
            {
                // The helper is bound to Alpha as read by one store and takes category names. The
                // checks below read a fresh store.
                WorkItemCategory categories = new WorkItemCategory(server.Store(Source).Projects["Alpha"]);
                string message;

                // Both types are new to Bug Category, so they are appended after Bug, which stays
                // the default.
                Assert.True(categories.AddWITsToCategory("Bug Category", new ArrayList { "Task", "User Story" }, out message), message);
                Assert.Equal("*Bug,Task,User Story", Entries(server, "Alpha", "Bug Category"));

                // Task is reported; Bug, the one new type, is still added.
                Assert.False(categories.AddWITsToCategory("Planning Category", new ArrayList { "Task", "Bug" }, out message));
                // Trim drops whitespace around the message before the comparison.
                Assert.Equal("Task is already in the Planning Category category.", message.Trim());
                // Planning Category starts as *User Story,Task, and Bug is appended after them.
                Assert.Equal("*User Story,Task,Bug", Entries(server, "Alpha", "Planning Category"));
            }
        }

        [Fact]
        public void RemoveWITFromCategory_TwoEntries_RemovingDefaultPromotesTheOther()
        {
            using (var server = new StandInServer())
            {
                Project alpha = server.Store(Source).Projects["Alpha"];
                string message;

                // The project is passed again here, besides the one the helper was built with.
                // Before the call the category is *User Story,Task, so removing the default leaves
                // Task alone as the default.
                Assert.True(new WorkItemCategory(alpha).RemoveWITFromCategory(alpha, "Planning Category", "User Story", out message), message);
                Assert.Equal("*Task", Entries(server, "Alpha", "Planning Category"));
            }
        }

        [Fact]
        public void RemoveWITFromCategory_ThreeOrMore_RemovesPlainType_OrRenamesDefaultToFirstPlainType()
        {
            using (var server = new StandInServer())
            {
                Project alpha = server.Store(Source).Projects["Alpha"];
                WorkItemCategory categories = new WorkItemCategory(alpha);
                string message;
                // Setup only: Bug Category becomes *Bug,Task,User Story, and the result is not
                // checked.
                categories.AddWITsToCategory("Bug Category", new ArrayList { "Task", "User Story" }, out message);

                // Removing a type that is not the default keeps the default and the order:
                // *Bug,Task.
                Assert.True(categories.RemoveWITFromCategory(alpha, "Bug Category", "User Story", out message), message);
                Assert.Equal("*Bug,Task", Entries(server, "Alpha", "Bug Category"));

                categories.AddWITsToCategory("Bug Category", new ArrayList { "User Story" }, out message);
                // Before this call the category is *Bug,Task,User Story. Removing the default Bug
                // makes Task, the first remaining type, the default, and User Story stays after
                // it.
                Assert.True(categories.RemoveWITFromCategory(alpha, "Bug Category", "Bug", out message), message);
                Assert.Equal("*Task,User Story", Entries(server, "Alpha", "Bug Category"));
            }
        }

        [Fact]
        public void ChooseNewDefault_AvailableWITsExcludeDefault_ReplaceDefaultSwitchesOrDrops()
        {
            using (var server = new StandInServer())
            {
                WorkItemCategory categories = new WorkItemCategory(server.Store(Source).Projects["Alpha"]);
                string message;
                // Planning Category becomes *User Story,Task,Bug.
                categories.AddWITsToCategory("Planning Category", new ArrayList { "Bug" }, out message);

                // The list has the category's types in order, leaving out the default named in the
                // second argument.
                Assert.Equal(new[] { "Task", "Bug" }, categories.GetAvailableWITsForCategory("Planning Category", "User Story").Cast<string>());

                // switch true: the old default takes the new default's place.
                Assert.True(categories.ReplaceDefaultWITForCategory("Planning Category", "Task", true, out message), message);
                // Traced: *User Story,Task,Bug becomes *Task,User Story,Bug.
                Assert.Equal("*Task,User Story,Bug", Entries(server, "Alpha", "Planning Category"));

                // switch false: the old default leaves the category.
                Assert.True(categories.ReplaceDefaultWITForCategory("Planning Category", "Bug", false, out message), message);
                // Traced: *Task,User Story,Bug becomes *Bug,User Story, and Task is gone.
                Assert.Equal("*Bug,User Story", Entries(server, "Alpha", "Planning Category"));
            }
        }

        [Fact]
        public void CreateCategory_ThenRemoveCategory()
        {
            using (var server = new StandInServer())
            {
                Project alpha = server.Store(Source).Projects["Alpha"];
                WorkItemCategory categories = new WorkItemCategory(alpha);
                string message;

                // The arguments are the reference name, the display name and the one type, which
                // becomes the default.
                Assert.True(categories.CreateCategory("Contoso.TaskCategory", "Task Category", "Task", out message), message);
                Assert.Equal("*Task", Entries(server, "Alpha", "Task Category"));
                // The category is looked up by its display name, but it keeps the reference name
                // given at creation.
                Assert.Equal("Contoso.TaskCategory", server.Store(Source).Projects["Alpha"].Categories["Task Category"].ReferenceName);

                Assert.True(categories.RemoveCategory(alpha, "Planning Category", out message), message);
                CategoryCollection after = server.Store(Source).Projects["Alpha"].Categories;
                Assert.False(after.Contains("Planning Category"));
                // Three categories remain, so only the named one was removed.
                Assert.Equal(3, after.Count);
            }
        }

        // --- Categories window: WITDs through witadmin ---------------------------------------

        [Fact]
        public void RenameWITD_RenamesTypeItsItemsAndCategoryEntries()
        {
            using (var server = new StandInServer())
            {
                WorkItemStore store = server.Store(Source);
                string message;

                // This overload takes the collection URI and project name rather than a store. It
                // reports through message, where an empty string means no error.
                new WorkItemTypeDef().RenameWITD(store.TeamProjectCollection.Uri.ToString(), "Alpha", "Task", "Work Task", out message);

                Assert.Equal("", message);
                Project alpha = server.Store(Source).Projects["Alpha"];
                Assert.False(alpha.WorkItemTypes.Contains("Task"));
                Assert.True(alpha.WorkItemTypes.Contains("Work Task"));
                // The category entry is renamed in place: Task becomes Work Task and keeps its
                // position.
                Assert.Equal("*User Story,Work Task", Entries(server, "Alpha", "Planning Category"));
                // Item 2 keeps its id under the new type name.
                Assert.Equal("2", Ids(WorkItemTypeDef.GetAllWorkItems(alpha, alpha.Store, "Work Task")));
            }
        }

        [Fact]
        public void DestroyWITD_DestroysType_RefusesTypeACategoryNames()
        {
            using (var server = new StandInServer())
            {
                // DestroyWITD takes the collection URI as a string, read here from the connected
                // store.
                string uri = server.Store(Source).TeamProjectCollection.Uri.ToString();
                WorkItemTypeDef witds = new WorkItemTypeDef();
                string message;

                // In Beta, Task is named by no category, so it is destroyed and message stays
                // empty.
                witds.DestroyWITD(uri, "Beta", "Task", out message);
                Assert.Equal("", message);
                Assert.False(server.Store(Source).Projects["Beta"].WorkItemTypes.Contains("Task"));

                // In Alpha, Task is listed in Planning Category, so the destroy is refused with a
                // message about categories.
                witds.DestroyWITD(uri, "Alpha", "Task", out message);
                Assert.Contains("Check the categories for this project", message);
                Project alpha = server.Store(Source).Projects["Alpha"];
                Assert.True(alpha.WorkItemTypes.Contains("Task"));
                // All three items remain, so the refusal removed nothing.
                Assert.Equal("1,2,3", Ids(WorkItemTypeDef.GetAllWorkItems(alpha, alpha.Store, "All")));
            }
        }

        // --- Work Items window ---------------------------------------------------------------

        [Fact]
        public void GetAllWorkItems_AllOrTypeList()
        {
            using (var server = new StandInServer())
            {
                WorkItemStore store = server.Store(Source);
                Project alpha = store.Projects["Alpha"];

                // "All" returns every item in the project.
                Assert.Equal("1,2,3", Ids(WorkItemTypeDef.GetAllWorkItems(alpha, store, "All")));
                // A type list ends with a comma. Bug and Task match items 1 and 2, and item 3 is
                // of another type.
                Assert.Equal("1,2", Ids(WorkItemTypeDef.GetAllWorkItems(alpha, store, "Bug,Task,")));
                // The list's rows, as PopulateWorkItems builds them; item 3 is unassigned.
                Assert.Equal(new[] { "Ann Lee", "Bo Chen", "" }, WorkItemTypeDef.GetAllWorkItems(alpha, store, "All").Select(w => new WItem(w).Assigned));
            }
        }

        [Fact]
        public void GetAllWorkItems_ATypeNameContainingAllIsAFilter()
        {
            using (var server = new StandInServer())
            {
                WorkItemStore store = server.Store(Source);
                Project alpha = store.Projects["Alpha"];
                string message;
                // Builds a copy of Bug's definition renamed Allotment through the XML overload of
                // RenameWITD, then imports it as a new type.
                ImportableWIT bug = new ImportableWIT("Bug", alpha.WorkItemTypes["Bug"].Export(true));
                alpha.WorkItemTypes.Import(new WorkItemTypeDef().RenameWITD(bug, "Allotment", out message).InnerXml);
                WorkItem item = alpha.WorkItemTypes["Allotment"].NewWorkItem();
                item.Title = "Allotment item";
                item.Save();

                // Only the new item comes back, not items 1 to 3 as well, so a list containing
                // "Allotment," is read as a type filter and not as "All".
                Assert.Equal(item.Id.ToString(), Ids(WorkItemTypeDef.GetAllWorkItems(alpha, store, "Allotment,")));
            }
        }

        [Fact]
        public void DestroyWorkItems_ThroughWitadminCommand_GoneAfterSync()
        {
            using (var server = new StandInServer())
            {
                WorkItemStore store = server.Store(Source);
                TfsUtility uty = new TfsUtility();
                // The quotes are stripped from the URI before it is wrapped in quotes. The ids go
                // as a comma list, and /noprompt skips the confirmation.
                string cmds = string.Format(" destroywi /collection:\"{0}\" /id:{1} /noprompt", store.TeamProjectCollection.Uri.ToString().Replace("\"", ""), "1,2");

                // Exit code 0 means the command succeeded.
                Assert.Equal(0, uty.RunProcess(uty.WitCommandName, cmds));
                store.RefreshCache();
                // Both calls run on the store that existed before the command, so its next query
                // reflects the destroyed items.
                store.SyncToCache();

                Assert.Equal("3", Ids(WorkItemTypeDef.GetAllWorkItems(store.Projects["Alpha"], store, "All")));
                // Items 1 and 2 are gone from Alpha, and Beta's items 4 and 5 are untouched.
                Assert.Equal("4,5", Ids(WorkItemTypeDef.GetAllWorkItems(store.Projects["Beta"], store, "All")));
            }
        }

        // --- TfsUtility ----------------------------------------------------------------------

        [Fact]
        public void TfsUtility_FindsWitAdmin_RunProcessGivesExitCodeAndLastErrorLine()
        {
            using (var server = new StandInServer())
            {
                TfsUtility uty = new TfsUtility();
                // WitCommandName, used below, names the witadmin program that this check confirms
                // was found.
                Assert.True(uty.WitAdminFound);

                string cmds = string.Format(" destroywi /collection:\"{0}\" /id:99 /noprompt", server.Store(Source).TeamProjectCollection.Uri);
                // Work item 99 does not exist, so the command fails with a nonzero exit code.
                Assert.NotEqual(0, uty.RunProcess(uty.WitCommandName, cmds));
                // ErrorMessage holds the error line that the failed run reported.
                Assert.Equal("Work item 99 does not exist.", uty.ErrorMessage);
            }
        }
    }
}
