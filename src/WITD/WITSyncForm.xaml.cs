/*
 * Copies work item tracking artifacts from a chosen source team project into each checked target
 * project: global lists, link types, iteration nodes, categories, work item type definitions
 * (WITDs), queries and work items. The user picks source and target collections, then a source
 * project whose types fill a checklist and the target projects; selection handlers keep the Export
 * button and the count labels in step. btnExport_Click gathers every choice and an operation total
 * in CollectUIData and hands them to a BackgroundWorker, whose DoWork runs the steps for each
 * target in a fixed order. Each step calls ProgressUpdate, which reports to
 * ImportWorker_ProgressChanged on the UI thread for the progress bar and log. RunWorkerCompleted
 * then resets the form and reconnects to the source, while the query methods share the hierarchy
 * fields and counter set up by CopyQueries and QueryCount.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using Microsoft.Win32;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.Server;
using System.Xml.Linq;
using Galdevel.TeamFoundation.WorkItemQuery.Admin;

namespace WITD
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : System.Windows.Window
    {

        /// <summary>
        /// Window that ObscureMainWindow raised above the overlay, or null for system dialogs;
        /// Window_Activated re-raises and focuses it while the overlay is visible, and
        /// UnobscureMainWindow points it back at this window.
        /// </summary>
        private Window toolWindow;

        /// <summary>
        /// Collects every descendant of parent, but not parent itself, in depth-first pre-order:
        /// each child is added before its own children are walked. The caller supplies and owns the
        /// list; SetToolTips starts the walk at the window.
        /// </summary>
        public void EnumVisual(System.Windows.Media.Visual parent, System.Collections.Generic.List<Visual> collection)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                System.Windows.Media.Visual v = (Visual)VisualTreeHelper.GetChild(parent, i);
                collection.Add(v);
                EnumVisual(v, collection);
            }
        }


        /* adding ToolTips */

        private void SetToolTips()
        {
            
            // Characters per tooltip line: a third of the primary screen width, at one character
            // per 10 pixels. A 1920-pixel screen gives 1920 / 3 / 10 = 64; a 1024-pixel screen
            // gives 34, which FormatToolTip raises to the 50-character floor.
            int textLength = (int)((SystemParameters.PrimaryScreenWidth / 3.0) / 10);

            List<Visual> vlist = new List<Visual>();
            // The tree is walked once, after the window has loaded, so only controls present at
            // that moment are reached; item containers generated later keep their tooltips
            // unformatted.
            EnumVisual(this, vlist);

            foreach (Visual v in vlist)
            {
                if (v != null)
                {
                    // Only these six control kinds are rewrapped; tooltips on labels, group boxes
                    // and other elements keep their original text.
                    if (v is System.Windows.Controls.CheckBox ||
                        v is System.Windows.Controls.RadioButton ||
                        v is System.Windows.Controls.TextBox ||
                        v is System.Windows.Controls.ComboBox ||
                        v is System.Windows.Controls.ListBox ||
                        v is System.Windows.Controls.Button)
                    {
                        // A missing tooltip becomes an empty string so ToString can be called.
                        // FormatToolTip turns empty text back into an empty string, so such
                        // controls end up with an empty tooltip instead of none. Non-text tooltip
                        // content is replaced by its ToString text.
                        if ((v as Control).ToolTip == null)
                            (v as Control).ToolTip = "";
                        (v as Control).ToolTip = FormatToolTip((v as Control).ToolTip.ToString(), textLength);
                    }
                }
            }
        }

        /// <summary>
        /// Window_Loaded:     add tooltips
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Tooltips are formatted here and not in the constructor because the visual tree that
            // EnumVisual walks exists only once the window has loaded.
            SetToolTips();
        }

        private string FormatToolTip(string text, int maxLineLength)
        {
            // Null or empty text returns an empty string at once, before any splitting.
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            // Hackery.
            if (maxLineLength < MinToolTipLength)
                maxLineLength = MinToolTipLength;

            StringBuilder builder = new StringBuilder();

            // Two separators in a row, such as a comma followed by a space, yield an empty word
            // between them, which adds one extra space to the line: "a, b" becomes "a  b ".
            char[] chars = new char[] { ' ', ',' };
            string[] lines = text.Split(chars);

            ArrayList allLines = new ArrayList();
            string line = string.Empty;
            string space = string.Empty;
            foreach (string s in lines)
            {
                // This also holds for the first word on an empty line when that word is
                // maxLineLength or longer; a line holding only a line break is then emitted before
                // it.
                if (line.Length + s.Length >= maxLineLength)
                {
                    // The line break is stored with the closed line, so joining the list below
                    // yields the wrapped text; the last line is added without one.
                    line += Environment.NewLine;
                    allLines.Add(line);
                    line = string.Empty;
                }
                line += s + " ";
            }

            // Adds the last, unfinished line. Any non-empty input reaches this point with at least
            // one word on the line, so the result ends with a space.
            if (!string.IsNullOrEmpty(line))
            {
                allLines.Add(line);
            }

            // Concatenates the collected lines in order into the final tooltip text.
            foreach (string l in allLines)
            {
                builder.Append(l);
            }
            return builder.ToString();
        }


        /* Constructors */
        private Logging Logger = new Logging();
        /// <summary>
        /// Starts as the application directory, but SetupForStart replaces it with the saved
        /// configuration value, which may be empty; btnSetBackupFolder_Click then opens its dialog
        /// at the Personal folder instead.
        /// </summary>
        private string BackupFolder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// InitializeComponent must run first because Init and SetupForStart read and wire the XAML
        /// controls; SetupForStart follows Init so the saved backup folder and the idle button
        /// states are applied to a fully initialised window.
        /// </summary>
        public Window1()
        {
            InitializeComponent();
            Init();
            SetupForStart();
        }

        #region WORDS

        #region CAPTIONS
        /// <summary>
        /// The select-all buttons keep their state in their caption: their click handlers compare
        /// Content with these strings to decide whether to check or clear every item, so the text
        /// shown and the text compared must stay identical.
        /// </summary>
        private const string SelectAllProjectsCaption = "Select All Projects as Targets";
        private const string SelectNoProjectsCaption = "Deselect All Projects as Targets";
        private const string SelectNoWITDsCaption = "Deselect All WITDs";
        private const string SelectAllCaption = "Select All WITDs";
        #endregion
        /// <summary>
        /// Floor, in characters, for FormatToolTip's line length; used when the screen-derived
        /// width is smaller.
        /// </summary>
        private const int MinToolTipLength = 50;
        /// <summary>
        /// CopyQuery looks for this code in an exception message to report
        /// ImportResult.MissingAreasOrIterations instead of a general exception.
        /// </summary>
        private const string MissingClassificationNodeErrorCode = "TF51011";
        private const bool SameCollections = false;
        private const bool DifferentCollections = true;
        #region LOG FORMAT
        /// <summary>LOG FORMATS</summary>
        private const string LogName = "WIT_Import_";
        /// <summary>
        /// Log templates: each step assigns one of them to ImportProgress.FormatString before its
        /// ProgressUpdate calls, so the entry logged for that step names the right items. Where
        /// they appear, {2} is labelled source project, {3} target project and {4} the WITD; {5}
        /// and {6} carry the collections in most templates, while the rename template uses {6} for
        /// the new name.
        /// </summary>
        private const string LogEntry = "{0} : {1} WITD [ {4} ] from source project [ {2} ] to target project [ {3} ]";
        private const string InitLogEntry = "{0} : {1}";
        private const string WITLogEntry = "{0} : {1} WITD [ {4} ] from source project [ {2} ] to target project [ {3} ]";
        private const string RenameWITLogEntry = "{0} : {1} WITD [ {4} ] to [ {6} ]";
        private const string DestroyWITLogEntry = "{0} : {1} WITD [ {4} ] from project [ {3} ] in collection [ {6} ]";
        private const string ValidationLogEntry = "{0} : {1} WITD [ {4} ] from source project [ {2} ] to target project [ {3} ]";
        private const string IterationExportLogEntry = "{0} : {1} from source project [ {2} ]";
        private const string IterationImportLogEntry = "{0} : {1} to target project [ {3} ]";
        private const string QueryImportLogEntry = "{0} : {1} from source project [ {2} ] to target project [ {3} ]";
        private const string QueryDeleteLogEntry = "{0} : {1} from target project [ {3} ]";
        private const string CategoryDeleteLogEntry = "{0} : {1} from target project [ {3} ]";
        private const string CategoryImportLogEntry = "{0} : {1} from source project [ {2} ] into target project [ {3} ]";
        private const string UpdateLinkTypesLogEntry = "{0} : {1} from source collection [ {5} ] into target collection [ {6} ]";
        private const string UpdateGlobalListsLogEntry = "{0} : {1} from source collection [ {5} ] into target collection [ {6} ]";
        private const string ErrorEntry = "Exception: {0}\n\n - While performing step: {1}";
        #endregion

        #region PATHS AND FILE NAMES
        /// <summary>
        /// Configuration key under which the backup folder path is read by SetupForStart and saved
        /// by btnSetBackupFolder_Click.
        /// </summary>
        private const string KeyAppConfigbackupFolder = "BACKUP_FOLDER";
        #endregion
        #endregion

        #region PROPERTIES

        /// <summary>
        /// Backing field for the window's bindable IsChecked property.
        /// </summary>
        private bool isChecked;

        /// <summary>
        /// Connections chosen with the two picker buttons; Reconnect replaces SourceCollection with
        /// a fresh connection to the same address after a run or a category change.
        /// </summary>
        private TfsTeamProjectCollection SourceCollection;
        private TfsTeamProjectCollection TargetCollection;

        /// <summary>
        /// Work item stores obtained from those collections; Reconnect builds a new SourceStore so
        /// changes made on the server by a run or a dialog are seen.
        /// </summary>
        private WorkItemStore SourceStore;
        private WorkItemStore TargetStore;

        /// <summary>
        /// Null until a source project is chosen. Its Name is the key used to look up the source
        /// project in SourceStore, and GetProjects leaves a target project of the same name out of
        /// the target list when both collections are the same.
        /// </summary>
        private ProjectType SourceProjectType;              // source project that was selected from source project list

        /// <summary>
        /// Set once in Init from TfsUtility; when false the worker skips destroying target WITDs
        /// even if removal was requested.
        /// </summary>
        private bool WITAdminFound;

        /// <summary>
        /// Last work item type entry visited by the loop in btnSelectAllNone_Click.
        /// </summary>
        private CheckedListItem<WorkItemType> CurrentItem;                  // current work item type selected in list
        /// <summary>
        /// Rebuilt by CollectUIData on every export: one ImportableWIT (name plus exported XML
        /// definition) per checked type. The worker loops over this field and GetWITDsNotImported
        /// compares target types against it, so it must be filled before CountWITDsToDestroy runs.
        /// </summary>
        private ArrayList WITsToExport;             // user selected list of wits to export
        /// <summary>
        /// Runs the export off the UI thread; created and wired in Init and reused for every run.
        /// </summary>
        private BackgroundWorker ImportWorker;

        /// <summary>
        /// Project collection of the target store, stored when the target collection is picked;
        /// DestroyWITD looks up target projects in it by name.
        /// </summary>
        private ProjectCollection TargetProjectCollection;
        /// <summary>
        /// Set by DestroyWITD to the project whose type it is destroying.
        /// </summary>
        private Project CurrentTargetProject;

        #region Queries
        /// <summary>
        /// Source project as a work item tracking Project: cleared when a new source collection is
        /// picked, set when a project is selected, and passed to Reconnect after the categories
        /// dialog changes something.
        /// </summary>
        private Project CurrentSourceProject;
        /// <summary>
        /// Target project's query hierarchy, set by CopyQueries before recursion starts;
        /// CopyAllQueries and CopyQuery create folders, add definitions and save through it.
        /// </summary>
        private QueryHierarchy QueryImporter;
        /// <summary>
        /// Source project's query hierarchy, set by QueryCount and CopyQueries; CopyQuery uses its
        /// project name when rewriting WIQL for the target.
        /// </summary>
        private QueryHierarchy HierarchySource;

        /// <summary>
        /// Name of the query folder both query walks start from, assigned before each Find.
        /// </summary>
        private string Folder;

        #endregion
        #endregion

        #region CLASS INSTANCES
        /// <summary>
        /// Helpers owned by the window and reused across runs; CategoryManager is instead rebuilt
        /// on each category step for the current source project.
        /// </summary>
        private TfsUtility Utility;
        private GlobalList GlobalListManager;
        /// <summary>
        /// Placeholder until ImportWorker_DoWork replaces it with a tracker sized for the run's
        /// operation count.
        /// </summary>
        private ImportProgress ProgressManager = new ImportProgress(0);

        private Iteration IterationManager;
        private WITLinkType LinkManager;
        private WorkItemCategory CategoryManager;
        private WorkItemTypeDef WorkItemTypeManager;
        #endregion

        #region COUNTERS
        /// <summary>
        /// Running total for CountAllQueries, which only adds to it; CollectUIData sets it to zero
        /// before calling QueryCount, which returns it.
        /// </summary>
        private int _queryCount = 0;
        /// <summary>
        /// Selected-target count shown by ExecutionEnable. The check handlers and the select-all
        /// button keep it up to date, while Export's enabled state comes from scanning the items
        /// themselves.
        /// </summary>
        private int _selectedTargetsCount = 0;
        #endregion

        #region CONTROLS
        /// <summary>
        /// Overlay window created in Init for this window; ObscureMainWindow shows it over the form
        /// while a dialog is open and Window_Activated keeps it raised.
        /// </summary>
        Opaque hider = null;
        #endregion

        #region Event Declaration

        /// <summary>
        /// Event for firing notification of property change
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion


        /// <summary>
        /// Initialize: Initializes the stuff
        /// </summary>
        private void Init()
        {
            // Builds the helper objects before any handler can use them; the XAML controls already
            // exist because the constructor called InitializeComponent.
            Utility = new TfsUtility();
            GlobalListManager = new GlobalList();
            IterationManager = new Iteration();
            LinkManager = new WITLinkType();
            WorkItemTypeManager = new WorkItemTypeDef();

            // The progress bar stays hidden until StartUp shows it for a run; Quit is the visible
            // button while the form is idle.
            ProgressImport.Visibility = System.Windows.Visibility.Hidden;
            btnQuit.Visibility = System.Windows.Visibility.Visible;
            btnQuit.BringIntoView();

            ImportWorker = new BackgroundWorker();

            // Both collection text boxes share CollectionChanged, which runs when a picker handler
            // or Reconnect writes a new address into them and reapplies the options that depend on
            // whether the two collections differ.
            lblSourceCollection.TextChanged += new TextChangedEventHandler(CollectionChanged);
            lblTargetCollection.TextChanged += new TextChangedEventHandler(CollectionChanged);

            // DoWork runs on a thread-pool thread, while ProgressChanged and RunWorkerCompleted
            // are raised back on the UI thread that created the worker, so those two handlers can
            // update controls.
            ImportWorker.DoWork += new DoWorkEventHandler(ImportWorker_DoWork);
            ImportWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ImportWorker_RunWorkerCompleted);
            // Required by ProgressUpdate: ReportProgress throws InvalidOperationException when
            // progress reporting is off.
            ImportWorker.WorkerReportsProgress = true;
            ImportWorker.ProgressChanged += new ProgressChangedEventHandler(ImportWorker_ProgressChanged);
            // Required by btnCancel_Click: CancelAsync throws InvalidOperationException unless
            // cancellation is supported.
            ImportWorker.WorkerSupportsCancellation = true;

            // Bindings in the XAML resolve against this window's properties, such as IsChecked.
            DataContext = this;

            // Category and work item management need a source project and stay off until one is
            // selected.
            btnCategory.IsEnabled = false;      // enable once we get a Source project
            btnManageWorkItems.IsEnabled = false;

            btnLinks.IsEnabled = false;
            btnSelectAllNone.IsEnabled = false;         // enable once you have collections (error without)
            btnSelectAllProjects.IsEnabled = false;

            // When witadmin cannot be found the user is told once, at start-up, and WITAdminFound
            // stays false for the session.
            Utility = new TfsUtility();
            if (!Utility.WitAdminFound)
            {
                MessageBox.Show("Cannot find WitAdmin.exe. Work item types cannot be destroyed without it.");
                WITAdminFound = false;
            }
            else WITAdminFound = true;

            // The overlay is created once here and afterwards only shown, resized and hidden.
            hider = new Opaque(this);
        }

        /// <summary>
        /// Bindable check state on the window itself; setting it raises PropertyChanged so bound
        /// controls refresh.
        /// </summary>
        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                NotifyPropertyChanged("IsChecked");
            }
        }

        /// <summary>
        /// NotifyPropertyChanged
        /// </summary>
        /// <param name="propertyName">name of changed property</param>
        private void NotifyPropertyChanged(string propertyName)
        {
            // With no listener attached there is nothing to notify; the null check avoids a
            // NullReferenceException.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// sets up the path of the backup folder that comes from the app config
        /// </summary>
        private void SetupForStart()
        {
            // AllButtons(true) puts the form in its idle state: Quit shown, Cancel hidden,
            // collection and backup buttons enabled, Export disabled.
            AllButtons(true);
            // Replaces the field's default with the saved value, even when that value is empty.
            BackupFolder = Configuration.GetSavedBackupFolder(KeyAppConfigbackupFolder);
            // The text box keeps its XAML value when nothing was saved.
            if (!string.IsNullOrEmpty(BackupFolder))
            {
                txtBackupFolder.Text = BackupFolder;
            }
        }

        /// <summary>
        /// Builds a distinct name by appending the version marker and the current local date and
        /// time, with slashes, dots and colons turned into hyphens. For "Bug" and "_new_" the
        /// result is "Bug_new_-", then the short date with its separators as hyphens, "-", and the
        /// long time likewise. The layout follows the current culture, and two calls within the
        /// same second return the same name.
        /// </summary>
        private string GetNewName(string currentName, string version)
        {
            return currentName + version + "-" +
                    DateTime.Now.ToShortDateString().Replace("/", "-").Replace(".", "-") +
                        "-" + DateTime.Now.ToLongTimeString().Replace(":", "-").Replace(".", "-");
        }

        /// <summary>
        /// UpdateLinks Updates the link types on the target. 
        /// To keep things simple, this method inserts new link types, but does not remove any existing ones and does not update any existing ones.
        /// </summary>
        /// <param name="sourceStore"></param>
        /// <param name="targetStore"></param>
        private void UpdateLinks(WorkItemStore sourceStore, WorkItemStore targetStore, ImportProgress progress)
        {
            // The link manager reports failure through reason: null or empty means success. The
            // opening report does not advance the progress count; exactly one of the three closing
            // reports does, so the step counts once.
            string reason = null;

            progress.FormatString = UpdateLinkTypesLogEntry;
            ProgressUpdate(progress, "Updating link types...", null, null, null, null, false);

            // Comparing first means an identical target is left untouched and logged as needing no
            // update.
            if (LinkManager.LinkTypesDifferent(sourceStore, targetStore))
            {
                LinkManager.UpdateLinkTypes(sourceStore, targetStore, out reason);

                if (string.IsNullOrEmpty(reason)) ProgressUpdate(progress, "Updating link types...success", null, null, null, null, true);
                else ProgressUpdate(progress, "Error updating link types: " + reason, null, null, null, null, true, true);
            }
            else
            {
                ProgressUpdate(progress, "Link types are the same. Update is not necessary.", null, null, null, null, true);
            }
        }

        /// <summary>
        /// copy global lists from source to target
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        /// <param name="options">GlobalListCopyOptions: how to deal with duplicates</param>
        /// <param name="progress"></param>
        private void UpdateGlobalLists(WorkItemStore source, WorkItemStore target, GlobalListCopyOptions options, ImportProgress progress)
        {
            // Same pattern as UpdateLinks, but every report pauses 100 ms instead of the default
            // 50. The options carrying add-missing, overwrite-all or add-to-WITD-only are passed
            // unchanged to CopyGlobalLists.
            string reason;

            progress.FormatString = UpdateGlobalListsLogEntry;

            ProgressUpdate(progress, "Copying global lists...", null, null, null, null, false, false, false, 100);
            GlobalListManager.CopyGlobalLists(source, target, options, out reason);
            if (string.IsNullOrEmpty(reason)) ProgressUpdate(progress, "Copying global lists...success", null, null, null, null, true, false, false, 100);
            else ProgressUpdate(progress, "Error copying global lists: " + reason, null, null, null, null, true, true, false, 100);
        }

        /// <summary>
        /// Deletes categories from the target project, if any. Note that this is only called when categories are being updated.
        /// </summary>
        /// <param name="sourceProject">The project on the source store</param>
        /// <param name="targetProject">The project on the target store</param>
        /// <param name="progress">The ImportProgressData to update to</param>
        private void DeleteCategories(Project sourceProject, Project targetProject, ImportProgress progress)
        {
            // The manager is built from the source project but deletes from the target. DoWork
            // calls this before destroying or importing types in a target and UpdateCategories
            // afterwards, so the target holds no categories while its types change and receives
            // the source's categories once the types are in place.
            string reason = null;
            CategoryManager = new WorkItemCategory(sourceProject);

            progress.FormatString = CategoryDeleteLogEntry;

            ProgressUpdate(progress, "Deleting categories...", null, null, null, null, false, false, false, 100);
            CategoryManager.DeleteCategories(targetProject, out reason);
            if (string.IsNullOrEmpty(reason)) ProgressUpdate(progress, "Deleting categories...success", null, null, null, null, true, false, false, 100);
            else ProgressUpdate(progress, "Error deleting categories: " + reason, null, null, null, null, true, true, false, 100);
        }

        /// <summary>Updates categories in the target from the source.</summary>
        /// <param name="sourceProject">Project from the source</param>
        /// <param name="targetProject">Project on the target</param>
        /// <param name="progress">ImportProgressData to update progress information to.</param>
        private void UpdateCategories(Project sourceProject, Project targetProject, ImportProgress progress)
        {
            // Rebuilds CategoryManager for this source project before copying its categories into
            // the target; success and failure each advance the progress count once.
            string reason = null;
            CategoryManager = new WorkItemCategory(sourceProject);

            progress.FormatString = CategoryImportLogEntry;

            ProgressUpdate(progress, "Updating categories...", null, null, null, null, false, false, false, 100);
            CategoryManager.UpdateCategories(sourceProject, targetProject, out reason);

            if (string.IsNullOrEmpty(reason)) ProgressUpdate(progress, "Updating categories...success", null, null, null, null, true, false, false, 100);
            else ProgressUpdate(progress, "Error updating categories: " + reason, null, null, null, null, true, true, false, 100);
        }

        /// <summary>Renames a WITD on the target server (or any server, for that matter).
        /// Queries the server in question to rename a given WITD to a new name. Useful if you
        /// need to rename a work item type.</summary>
        /// <param name="uri">A string containing the complete URL of the team project collection.</param>
        /// <param name="targetProject">The project that the WITD lives in</param>
        /// <param name="currentName">The existing name of the WITD we wish to rename.</param>
        /// <param name="newName">The new name we want it to have.</param>
        private void RenameWITD(string uri, string targetProject, string currentName, string newName, ImportProgress progress)
        {
            // Renames the type on the server named by uri. DoWork uses it for the RenameOld
            // option, moving the existing target type aside before the source definition is
            // imported under the original name.
            string errormsg = null;

            progress.FormatString = RenameWITLogEntry;

            ProgressUpdate(progress, "Renaming WITD...", null, null, null, null, false, false, false, 100);

            WorkItemTypeManager.RenameWITD(uri, targetProject, currentName, newName, out errormsg);

            if (string.IsNullOrEmpty(errormsg)) ProgressUpdate(progress, "Renaming WITD...success", null, null, null, null, true, false, false, 100);
            else ProgressUpdate(progress, "Error renaming WITD: " + errormsg, null, null, null, null, true, true, false, 100);
        }

        /// <summary>Renames a given WITD by renaming it in its WITD XML.</summary>
        /// <param name="wit">The ImportableWIT (containing a name and an exported definition), in a struct, that
        /// you want to rename</param>
        /// <param name="newName">The string we'll rename it as in the exported WITD (this won't change the name of the object on the server)</param>
        /// <returns>Returns an XmlDocument</returns>
        private XmlDocument RenameWITD(ImportableWIT wit, string newName, ImportProgress progress)
        {
            // Renames only the exported XML copy; the server is untouched. DoWork imports the
            // returned document for the RenameNew option. Its reports use the default 50 ms pause
            // and advance the progress count once, on success or error.
            string errormsg = null;
            XmlDocument xmlResult = null;

            progress.FormatString = RenameWITLogEntry;

            ProgressUpdate(progress, "Renaming WITD...", null, null, null, null, false);

            xmlResult = WorkItemTypeManager.RenameWITD(wit, newName, out errormsg);

            if (string.IsNullOrEmpty(errormsg)) ProgressUpdate(progress, "Renaming WITD...success", null, null, null, null, true);
            else ProgressUpdate(progress, "Error renaming WITD: " + errormsg, null, null, null, null, true, true);

            return xmlResult;
        }

        /// <summary>
        /// ImportWorker_DoWork
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ImportWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Starts empty, so the target loop simply does nothing if no list is supplied.
            ArrayList TargetProjects = new ArrayList();

            // When the argument is not a CustomWork nothing runs, and RunWorkerCompleted still
            // fires.
            CustomWork Data = e.Argument as CustomWork;

            #region *** DATA ***
            if (Data != null)
            {
                GlobalListCopyOptions GlobalList = Data.GlobalList;
                IterationCopyOptions Iterations = Data.Iterations;
                WITDCopyOptions WITDs = Data.WITDs;
                QueryCopyOptions Queries = Data.Queries;
                TargetProjects = Data.TargetProjects;
                string SourceProject = Data.SourceProject;
                ArrayList WitsToImport = Data.WitsToImport;
                #endregion

                // A fresh tracker per run, sized to the total computed by CollectUIData, so counts
                // from an earlier run do not carry over.
                ProgressManager = new ImportProgress(Data.NumberOfOperations);
                ProgressManager.UseLog = Data.UseLog;
                ProgressManager.SourceProject = SourceProject;
                // The first report is logged with the plain status template; each later step sets
                // its own template before reporting.
                ProgressManager.FormatString = InitLogEntry;

                ProgressManager.SourceCollection = Data.SourceCollection;
                ProgressManager.TargetCollection = Data.TargetCollection;

                ProgressUpdate(ProgressManager, "Initializing ...", null, null, null, null, false);
                // Only WorkItemTypeDeniedOrNotExistException is caught here; any other exception
                // ends DoWork and reaches RunWorkerCompleted as e.Error, which shows it in a
                // message box.
                try
                {
                    #region GLOBAL LIST

                    /*************************** GLOBAL LISTS *******************************/
                    if (!WITDs.ValidateOnly && GlobalList.IncludeGlobalList)
                    {
                        // Global lists and link types belong to the collection, so they are copied
                        // once per run, before the per-project loop; validate-only runs skip both.
                        UpdateGlobalLists(Data.SourceStore, Data.TargetStore,
                                            GlobalList, ProgressManager);
                    }
                    // CancelAsync only sets CancellationPending, so the worker stops at the next
                    // of these checks and the step already running finishes first. e.Cancel marks
                    // the run as cancelled for RunWorkerCompleted.
                    if (ImportWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                    #endregion

                    #region LINKS

                    /*************************** LINK TYPES *******************************/
                    // Update the pre-existing link types on the target to match the source, and add new ones.
                    if (!WITDs.ValidateOnly && Data.IncludeLinkTypes)
                    {
                        UpdateLinks(Data.SourceStore, Data.TargetStore, ProgressManager);
                    }
                    #endregion

                    #region TARGET PROJECTS
                    // For each target, in order: iterations, category delete, destroying types not
                    // being imported, validating and importing types, category import, queries,
                    // and work items. A cancellation check sits between most of these steps.
                    foreach (string TargetProject in TargetProjects)
                    {
                        // Shown in the form and used in the log entries for every step of this
                        // target.
                        ProgressManager.CurrentProject = TargetProject;
                        if (ImportWorker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }

                        #region ITERATIONS
                        // iterations first, design areas last (so local project isn't invalidated)
                        /*************************** ITERATIONS *******************************/
                        if (!WITDs.ValidateOnly && Iterations.IncludeIterations)
                        {
                            // Source and target projects are looked up by name in the stores
                            // passed in Data, and the iteration tree is copied into each target in
                            // turn.
                            CopyIterations(Data.SourceStore.TeamProjectCollection, Data.SourceStore.Projects[SourceProject],
                                        Data.TargetStore.TeamProjectCollection, Data.TargetStore.Projects[TargetProject],
                                        Iterations, ProgressManager);
                        }
                        if (ImportWorker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }
                        #endregion # ITERATIONS

                        #region CATEGORIES
                        /*************************** CATEGORIES (DELETE) *******************************/
                        if (!WITDs.ValidateOnly && Data.IncludeCategories)
                        {
                            DeleteCategories(Data.SourceStore.Projects[SourceProject],
                                                Data.TargetStore.Projects[TargetProject], ProgressManager);
                        }
                        if (ImportWorker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }
                        #endregion

                        #region WITD DELETE
                        /*************************** WITDS (DELETE) *******************************/
                        if (WITDs.RemoveWITDs && !WITDs.ValidateOnly && WITAdminFound)
                        {
                            // Removal needs the option, a non-validating run and witadmin. It runs
                            // before the import, and GetWITDsNotImported compares against the
                            // types about to be imported, so only target types absent from that
                            // list are destroyed.
                            DestroyUnimportedWITDs(Data.TargetCollection, Data.TargetStore,
                                                TargetProject, ProgressManager);
                        }
                        #endregion

                        #region WITD EXPORT IMPORT
                        /*************************** WITDS (EXPORT/IMPORT) *******************************/
                        if (WITDs.IncludeWITDs)
                        {
                            // Runs in validate-only mode too, where each type is validated but not
                            // imported. Each type counts twice in CollectUIData's total for a
                            // copying run: once for validation and once for the import result.
                            foreach (ImportableWIT ImportableWorkItemType in WITsToExport)
                            {
                                if (ImportWorker.CancellationPending)
                                {
                                    e.Cancel = true;
                                    return;
                                }
                                ProgressManager.FormatString = WITLogEntry;
                                ProgressUpdate(ProgressManager, "Validating", null, null, ImportableWorkItemType.Name, null, false);

                                #region WITD VALIDATION
                                try
                                {
                                    // Validation checks the definition against the target project,
                                    // which by now holds the global lists and link types copied
                                    // above.
                                    WorkItemType.Validate(Data.TargetStore.Projects[TargetProject],
                                                                            ImportableWorkItemType.Definition.InnerXml);
                                    ProgressUpdate(ProgressManager, "Successfully validated", null, null, null, null, true);
                                }
                                catch (System.Xml.XmlException ex)
                                {
                                    // An invalid definition is reported, counted, and skipped for
                                    // this target only; the loop continues with the next type.
                                    // Other exception types from Validate are not caught here.
                                    ProgressUpdate(ProgressManager, "Xml exception: " + ex.Message, null, null, null, ex, true, true);
                                    continue;
                                }
                                catch (System.Xml.Schema.XmlSchemaValidationException _XmlEx)
                                {
                                    ProgressUpdate(ProgressManager, "Xml Schema Validation Exception: \n\n" + _XmlEx.Message, null, null, null, _XmlEx, true, true);
                                    continue;
                                }
                                #endregion

                                if (!WITDs.ValidateOnly)
                                {
                                    if (ImportWorker.CancellationPending)
                                    {
                                        e.Cancel = true;
                                        return;
                                    }
                                    try
                                    {
                                        ProgressManager.FormatString = WITLogEntry;
                                        // A type of the same name in the target chooses between
                                        // the duplicate options below and a plain import.
                                        if (Data.TargetStore.Projects[TargetProject].WorkItemTypes.Contains(ImportableWorkItemType.Name))
                                        {
                                            #region WITD HANDLE DUPLICATES

                                            switch (WITDs.Options)
                                            {
                                                case WITDOptions.Overwrite:
                                                    ProgressUpdate(ProgressManager, "Importing and overwriting", null, null, null, null, false); 
                                                    // note: the overwrite does not remove fields previously created in the form
                                                    Data.TargetStore.Projects[TargetProject].WorkItemTypes.Import(ImportableWorkItemType.Definition.InnerXml);
                                                    break;
                                                case WITDOptions.RenameNew:
                                                    ProgressUpdate(ProgressManager, "Importing, renaming new wit", null, null, null, null, false);
                                                    {
                                                        // A renamed copy of the definition is imported, so it
                                                        // is added next to the existing type and the list's
                                                        // entry stays as is for the next target.
                                                        string strNewName = GetNewName(ImportableWorkItemType.Name, "_new_");
                                                        // RenameWITD reports its own progress, so this
                                                        // branch advances the count once more than a plain
                                                        // import.
                                                        XmlDocument renamedDefinition = RenameWITD(ImportableWorkItemType, strNewName, ProgressManager);
                                                        Data.TargetStore.Projects[TargetProject].WorkItemTypes.Import(renamedDefinition.InnerXml);
                                                    }
                                                    break;
                                                // Order matters: the existing type is renamed on the
                                                // server first, so importing the source definition
                                                // under the original name creates a new type instead
                                                // of overwriting it. The import runs whatever the
                                                // rename reported.
                                                case WITDOptions.RenameOld:
                                                    ProgressManager.FormatString = WITLogEntry;
                                                    ProgressUpdate(ProgressManager, "Importing, renaming old wit", null, null, null, null, false);
                                                    {
                                                        string strNewName = GetNewName(ImportableWorkItemType.Name, "_old_");
                                                        RenameWITD(Data.TargetStore.TeamProjectCollection.Uri.ToString(),
                                                                              TargetProject, ImportableWorkItemType.Name, strNewName, ProgressManager);
                                                        Data.TargetStore.Projects[TargetProject].WorkItemTypes.Import(ImportableWorkItemType.Definition.InnerXml);
                                                    }
                                                    break;
                                                // No import happens, but the success report below
                                                // still runs, logging "Skipping wit
                                                // import...success" and advancing the count.
                                                case WITDOptions.Skip:
                                                    ProgressUpdate(ProgressManager, "Skipping wit import", null, null, null, null, false);
                                                    break;
                                                default: break;
                                            }
                                            #endregion
                                        }
                                        else
                                        {
                                            #region WITD IMPORT
                                            ProgressUpdate(ProgressManager, "Importing", null, null, null, null, false);
                                            Data.TargetStore.Projects[TargetProject].WorkItemTypes.Import(ImportableWorkItemType.Definition.InnerXml);
                                            #endregion
                                        }

                                        ProgressManager.FormatString = WITLogEntry;
                                        // Appends "...success" to whatever status was reported
                                        // last in this branch, so after a rename it follows the
                                        // rename's own result; this is the second counted step for
                                        // the type.
                                        ProgressUpdate(ProgressManager, ProgressManager.StatusText + "...success", null, null, null, null, true);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any import failure is reported with the type and target
                                        // named, counted, and the loop continues with the next
                                        // type.
                                        ProgressUpdate(ProgressManager, "Error importing " + ImportableWorkItemType.Name + " into project " + TargetProject + ": \n\n" + ex.Message, null, null, null, null, true, true);
                                    }
                                }
                            }
                        }
                        if (ImportWorker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }
                        #endregion

                        #region CATEGORIES (IMPORT)
                        /*************************** CATEGORIES (IMPORT) *******************************/
                        if (!WITDs.ValidateOnly && Data.IncludeCategories)
                        {
                            // Categories go in after the types, so they can refer to the types
                            // just imported into this target.
                            UpdateCategories(Data.SourceStore.Projects[SourceProject],
                                                Data.TargetStore.Projects[TargetProject], ProgressManager);
                        }
                        if (ImportWorker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }
                        #endregion

                        #region QUERIES
                        /*************************** QUERIES *******************************/
                        if (!WITDs.ValidateOnly && Queries.IncludeQueries)
                        {
                            if (Queries.RemoveQueries)
                            {
                                // "Remove existing queries" (never set with Skip) clears existing
                                // queries from the target before the copy.
                                DeleteQueries(Data.TargetStore.Projects[TargetProject], ProgressManager);
                            }
                            // Copies the source project's Team Queries folder tree into the
                            // target, applying the chosen duplicate option.
                            CopyQueries(Data.SourceStore.Projects[SourceProject],
                                         Data.TargetStore.Projects[TargetProject],
                                         Queries, ProgressManager);
                        }
                        if (ImportWorker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }
                        #endregion

                        #region WORK ITEM COPIES
                        /*************************** WORK ITEMS *******************************/
                        if (!WITDs.ValidateOnly && (TargetProjects.Count == 1) && (WITDs.IncludeWorkItems))
                        {
                            WorkItemTypeDef def = new WorkItemTypeDef();
                            int errors = def.CopyWorkItemsBetweenProjects(                                                            
                                                    Data.SourceStore.Projects[SourceProject],
                                                    Data.TargetStore.Projects[TargetProject],
                                                    Data.SourceStore, Data.TargetStore, Data.WitsToImport);

                            if (errors > 0)
                                ProgressUpdate(ProgressManager, errors.ToString() + " failures occurred while copying work items.", 
                                    null, null, null, null, true, false, true);
                        }
                        #endregion
                    }
                    #endregion

                    // done
                    ProgressUpdate(ProgressManager, "Done",
                                            "", "", "",
                                             null, true, false, true);
                }
                catch (Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItemTypeDeniedOrNotExistException ex)
                {
                    // Ends the whole run, including all remaining targets; the error is reported
                    // with a 100 ms pause and then shown in a message box.
                    ProgressUpdate(ProgressManager, "Error: " + ex.Message,
                               null, null, null, ex, true, true, true, 100);
                    MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary> ImportWorker_RunWorkerComplete
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ImportWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // RunWorkerCompleted runs after a finished, failed or cancelled run. Cleanup resets
            // the form. The reconnect then builds a new source store, so later exports read the
            // server state this run left behind. Passing -1 leaves no source project selected.
            // A run that failed shows its exception first.
            if (e.Error != null)
                MessageBox.Show("Error: " + e.Error.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            // After a cancel, Cleanup runs twice: once from btnCancel_Click and again here when
            // the worker stops.
            Cleanup();
            // reconnect
            Reconnect(SourceStore.Projects[SourceProjectType.Name], -1);
        }

        /// <summary> ImportWorker_ProgressChanged
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ImportWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The same ImportProgress object comes with every report and the worker keeps changing
            // it, so this handler shows its values as they are when the UI thread gets to it.
            ImportProgress updater = e.UserState as ImportProgress;

            ProgressImport.Value = updater.PercentComplete;
            // Each report is appended to the log only when the run asked for logging.
            if (updater.UseLog) Logger.Log(updater);

            // An empty status leaves the last one shown; the project and type boxes are
            // overwritten on every report, so the final "Done" report, which passes empty strings,
            // clears them.
            if (!string.IsNullOrEmpty(updater.StatusText)) lblStatusText.Content = updater.StatusText;
            txtSourceProject.Text = updater.SourceProject;
            txtCurrentProject.Text = updater.CurrentProject;
            txtCurrentWIT.Text = updater.CurrentWIT;
        }

        /// <summary> CopyIterations
        /// TFS SDK has two methods to export iteration nodes: ICommonStructureService services.ExportProjectNodes,
        /// and Node.Export() methods. The ExportProjectNodes exports in a simple format that's only a list of iterations,
        /// not the design area hierarchy alongside them. To export both the design area/area hierarchy and the sprints (iteration)
        /// nodes, use Area.Export or Iteration.Export. See the below method, which uses a trick around the FileStream not being
        /// readable to ICommonStructureService.CreateNodesFromXml.
        /// </summary>
        /// <param name="progress">ImportProgress argument: handles progress bar and log updates</param>
        /// <remarks>See http://social.msdn.microsoft.com/Forums/en-US/lovevstfs/thread/f71aa779-cb53-4d42-8036-069454dff301</remarks>
        private void CopyIterations(TfsTeamProjectCollection sourceCollection,
                                Project sourceProject,
                                    TfsTeamProjectCollection targetCollection,
                                    Project targetProject,
                                    IterationCopyOptions options,
                                    ImportProgress progress)
        {
            // Four reports, two of them counted, matching the two operations per target that
            // CollectUIData adds for iterations. Exceptions from the export or import are not
            // caught here and end the run through DoWork.
            ProgressManager.FormatString = IterationExportLogEntry;
            ProgressUpdate(progress, "Exporting iteration nodes...", null, null, null, null, false);
            // The source project's iteration tree is exported to memory and the stream is handed
            // straight to the import into the target project with the chosen options.
            MemoryStream msIterationNodes = IterationManager.ExportIterationNodes(sourceCollection, sourceProject);
            ProgressUpdate(progress, "Exporting iteration nodes...successful", null, null, null, null, true);

            ProgressManager.FormatString = IterationImportLogEntry;
            ProgressUpdate(progress, "Importing iteration nodes...", null, null, null, null, false);
            IterationManager.ImportIterationNodes(targetCollection, msIterationNodes, targetProject, options);
            ProgressUpdate(progress, "Importing iteration nodes...successful", null, null, null, null, true);
        }


        #region SELECTION EVENTS
        /// <summary>
        /// Picks a source collection only (NoProject mode, no multiple selection). The overlay goes
        /// up before the picker opens and comes down in the finally block.
        /// </summary>
        private void btnSourceCollection_Click(object sender, RoutedEventArgs e)
        {
            //Show collection select dialog
            TeamProjectPicker tpp = new TeamProjectPicker(TeamProjectPickerMode.NoProject, false);
            ObscureMainWindow(null);
            tpp.ShowDialog();

            try
            {
                // Null when the picker was cancelled; the form then keeps its previous source.
                if (tpp.SelectedTeamProjectCollection != null)
                {
                    // EnsureAuthenticated makes a connection problem surface here, inside the try,
                    // where it is shown in a message box.
                    SourceCollection = new TfsTeamProjectCollection(tpp.SelectedTeamProjectCollection.Uri);
                    SourceCollection.EnsureAuthenticated();
                    //Set textbox and populate information needed for the transfer
                    lblSourceCollection.Text = SourceCollection.Uri.ToString();
                    SourceStore = (WorkItemStore)SourceCollection.GetService(typeof(WorkItemStore));

                    // Refills the source project list from the new store; the previous source
                    // project and its process template label are cleared below.
                    GetProject();

                    CurrentSourceProject = null;
                    lblSourceProcesstemplate.Text = "";

                    // No source project is selected yet, so Export stays off until a project, a
                    // type and a target are chosen.
                    ExecutionEnable(false);

                    // Link types can be managed as soon as a source store exists.
                    btnLinks.IsEnabled = true;

                    btnCategory.IsEnabled = false;      // enable once we get a Source project
                    btnManageWorkItems.IsEnabled = false;

                    btnSelectAllNone.IsEnabled = false;         // enable once you have at least one collection (error without)

                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                UnobscureMainWindow();
            }
        }

        /// <summary>
        /// Displayed count of checked types; kept by the check handlers and the bulk buttons, while
        /// Export's state is computed separately.
        /// </summary>
        private int _selectedWITDCount = 0;
        /// <summary>
        /// enable/disable execute button
        /// </summary>
        /// <param name="enabled"></param>
        private void ExecutionEnable(bool enabled)
        {
            // Single place that switches Export and refreshes both count labels, so callers need
            // not update the labels themselves.
            btnExport.IsEnabled = enabled;

            lblSelectedTargetCount.Content = "Selected target projects count: " + _selectedTargetsCount.ToString();

            lblSelectedWITDCount.Content = "Selected WITD count: " + _selectedWITDCount.ToString();
        }

        /// <summary>
        /// Get source project classification nodes
        /// </summary>
        private void GetProject()
        {
            // Wraps each source project in a ProjectType and sorts the list by its Name.
            cob_projects.Items.Clear();

            foreach (Project proj in SourceStore.Projects)
            {
                cob_projects.Items.Add(new ProjectType(proj));
            }

            cob_projects.Items.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
        }

        /// <summary>
        /// Get Processtemplate details on the server for the selected project
        /// </summary>
        private ProjectProperty[] GetProcessTemplateDetailsForTheSelectedProject()
        {
            // The process template name is read through the common structure service: the version
            // control team project of the same name supplies the project's artifact URI, and
            // GetProjectProperties returns the property list. CurrentSourceProject must be set
            // before this is called.
            VersionControlServer vcs = SourceCollection.GetService<VersionControlServer>();
            ICommonStructureService commonServices = SourceCollection.GetService<ICommonStructureService>();

            //Fetch the version control server's copy of the project for a reference.
            Microsoft.TeamFoundation.Server.ProjectProperty[] props = null;

            Microsoft.TeamFoundation.VersionControl.Client.TeamProject project = vcs.GetTeamProject(CurrentSourceProject.Name);

            string projName = "";
            string procName;
            int state = 0;

            // Clearing the cache first makes the properties come from the server now instead of
            // from an earlier call.
            commonServices.ClearProjectInfoCache();

            //Fetch list of properties into object
            commonServices.GetProjectProperties(project.ArtifactUri.AbsoluteUri, out projName, out procName, out state, out props);

            return props;
        }


        /// <summary>
        /// True only when a source project is selected and at least one target project is checked.
        /// </summary>
        private bool ProjectsSelected()
        {
            if ((cob_projects.SelectedItem != null) && (TargetProjectsChecked() == true))
                return true;
            return false;
        }

        /// <summary>
        /// True only when SourceSelected is true and a checked entry is found in the source type
        /// list.
        /// </summary>
        private bool WITsSelected()
        {
            if (SourceSelected() == true)
            {
                foreach (CheckedListItem<WorkItemType> item in cob_wittype.Items)
                {
                    if (item.IsChecked == true)
                        return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Get target project classification nodes
        /// </summary>
        /// <param name="projects"></param>
        private void GetProjects(ProjectCollection projects)
        {
            // Rebuilds the target checklist with every entry unchecked. A project is left out only
            // when both collections are the same and it carries the selected source project's
            // name, so a project cannot be its own target.
            cboTargetProjects.Items.Clear();

            foreach (Project proj in projects)
            {
                if (Utility.CollectionsDifferent(SourceCollection, TargetCollection) ||
                    (SourceProjectType == null) ||
                    (proj.Name != SourceProjectType.Name))
                {
                    ProjectType project = new ProjectType(proj);
                    CheckedListItem<ProjectType> item = new CheckedListItem<ProjectType>(project, false);
                    cboTargetProjects.Items.Add(item);
                }
            }
            // Every project starts unchecked, so the select-all button is reset to its select
            // caption.
            cboTargetProjects.Items.SortDescriptions.Add(new SortDescription("Item.Name", ListSortDirection.Ascending));
            btnSelectAllProjects.Content = SelectAllProjectsCaption;
        }


        /// <summary>
        /// Handler for a type's check box: adjusts the displayed count, then enables Export only if
        /// any type and any target are checked. An empty type list disables select-all and Export
        /// and returns.
        /// </summary>
        private void Chk_Checked(object sender, RoutedEventArgs e)
        {

            bool found = false;
            if (cob_wittype.HasItems == false)
            {
                btnSelectAllNone.IsEnabled = false;
                ExecutionEnable(false);
                return;
            }

            // The counter is for display; the scan below, not the counter, decides whether Export
            // is enabled.
            _selectedWITDCount++;

            btnSelectAllNone.IsEnabled = true;
            foreach (CheckedListItem<WorkItemType> item in cob_wittype.Items)
            {
                if (item.IsChecked == true)
                {
                    found = true;
                    break;
                }
            }
            ExecutionEnable(found && TargetsSelected());
        }

        /// <summary>
        /// Same as Chk_Checked, with the display counter decremented.
        /// </summary>
        private void Chk_Unchecked(object sender, RoutedEventArgs e)
        {
            bool found = false;
            if (cob_wittype.HasItems == false)
            {
                btnSelectAllNone.IsEnabled = false;
                ExecutionEnable(false);
                return;
            }

            _selectedWITDCount--;

            btnSelectAllNone.IsEnabled = true;
            foreach (CheckedListItem<WorkItemType> item in cob_wittype.Items)
            {
                if (item.IsChecked == true)
                {
                    found = true;
                    break;
                }
            }
            ExecutionEnable(found && TargetsSelected());
        }

        /// <summary>
        /// Handler for a target project's check box: same pattern as Chk_Checked, with the type
        /// side checked through SourceSelected.
        /// </summary>
        private void Chk_TargetsChecked(object sender, RoutedEventArgs e)
        {
            bool found = false;
            if (cboTargetProjects.HasItems == false)
            {
                btnSelectAllProjects.IsEnabled = false;
                ExecutionEnable(false);
                return;
            }

            _selectedTargetsCount++;

            btnSelectAllProjects.IsEnabled = true;
            foreach (CheckedListItem<ProjectType> item in cboTargetProjects.Items)
            {
                if (item.IsChecked == true)
                {
                    found = true;
                    break;
                }
            }
            ExecutionEnable(found && SourceSelected());
        }

        /// <summary>
        /// Same as Chk_TargetsChecked, with the display counter decremented.
        /// </summary>
        private void Chk_TargetsUnchecked(object sender, RoutedEventArgs e)
        {
            bool found = false;
            if (cboTargetProjects.HasItems == false)
            {
                btnSelectAllProjects.IsEnabled = false;
                ExecutionEnable(false);
                return;
            }

            _selectedTargetsCount--;

            btnSelectAllProjects.IsEnabled = true;
            foreach (CheckedListItem<ProjectType> item in cboTargetProjects.Items)
            {
                if (item.IsChecked == true)
                {
                    found = true;
                    break;
                }
            }
            ExecutionEnable(found && SourceSelected());
        }


        /// <summary>
        /// Fills the type list from a project with every type checked, sorted by name.
        /// </summary>
        private void PopulateWITDs(ProjectType project)
        {
            cob_wittype.Items.Clear();
            foreach (WorkItemType wit in project.WitTypeCollection)
            {
                CheckedListItem<WorkItemType> item = new CheckedListItem<WorkItemType>(wit, true);
                cob_wittype.Items.Add(item);
            }
            cob_wittype.Items.SortDescriptions.Add(new SortDescription("Item.Name", ListSortDirection.Ascending));
        }

        private void cob_projects_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The type list is emptied first, so a cleared selection leaves no types listed.
            if (cob_wittype.Items.Count > 0) cob_wittype.Items.Clear();

            if (cob_projects.SelectedItem != null)
            {
                // Stored for later lookups: its Name keys SourceStore.Projects during export, the
                // dialogs and reconnect.
                SourceProjectType = cob_projects.SelectedItem as ProjectType;

                btnSelectAllNone.IsEnabled = true;

                #region ENUMERATE PROCESS TEMPLATES

                CurrentSourceProject = SourceStore.Projects[SourceProjectType.Name];

                ProjectProperty[] props = GetProcessTemplateDetailsForTheSelectedProject();

                // FirstOrDefault yields null when no templateName property exists, leaving the
                // label empty.
                string templateName = (from ProjectProperty pt in props
                                       where pt.Name == "templateName"
                                       select pt.Value).FirstOrDefault();

                lblSourceProcesstemplate.Text = templateName;
                #endregion

                txtSourceProject.Text = SourceProjectType.Name;

                cob_wittype.Focus();
                // Every type of the new source project starts checked, which the Deselect caption
                // below and the count set after the block reflect.
                foreach (WorkItemType wit in SourceProjectType.WitTypeCollection)
                {
                    CheckedListItem<WorkItemType> item = new CheckedListItem<WorkItemType>(wit, true);
                    cob_wittype.Items.Add(item);
                }

                btnSelectAllNone.Content = SelectNoWITDsCaption;

                cob_wittype.Items.SortDescriptions.Add(new SortDescription("Item.Name", ListSortDirection.Ascending));

                // With a target already connected, the target list is rebuilt so the new source
                // project is left out when both collections are the same; this also clears all
                // target checks.
                if (TargetStore != null)
                    GetProjects(TargetStore.Projects);

            }
            // All listed types are checked at this point, so the count equals the item count.
            _selectedWITDCount = cob_wittype.Items.Count;
            ExecutionEnable(SourceSelected() && TargetsSelected());

            btnCategory.IsEnabled = true;      // enable once we get a Source project
            btnManageWorkItems.IsEnabled = true;
            btnSelectAllNone.IsEnabled = true;
        }

        /// <summary>
        /// Selecting a row flips that type's check, so a click on the row text acts like a click on
        /// its check box.
        /// </summary>
        private void cob_wittype_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cob_wittype.SelectedItem != null)
            {
                if ((cob_wittype.SelectedItem as CheckedListItem<WorkItemType>).IsChecked == true)
                    (cob_wittype.SelectedItem as CheckedListItem<WorkItemType>).IsChecked = false;
                else (cob_wittype.SelectedItem as CheckedListItem<WorkItemType>).IsChecked = true;
            }

            ExecutionEnable(SourceSelected() && TargetsSelected());
        }
        #endregion

        // run export operations
        private CustomWork CollectUIData()
        {
            // Reads every option from the form into a CustomWork and totals the operations for the
            // progress bar: types × targets × 2 (× 1 when validating only), plus types to destroy,
            // one for a copying global list option, the source query count per target, one per
            // target for removing queries, and two per target each for iterations and categories.
            // Example: 3 types, 2 targets, 10 queries with removal, iterations, categories and
            // add-missing global lists give 12 + 1 + 20 + 2 + 4 + 4 = 43.
            int NumberOfOperations = 0;

            #region Add items to list of WITDs to export
            // check WITDs to include
            WITsToExport = new ArrayList();
            // Types are exported only when type copying is on; each export reads the source store
            // and includes global list definitions when the global list box is checked.
            if (chkIncludeWITDs.IsChecked == true)
            {
                foreach (CheckedListItem<WorkItemType> listItem in cob_wittype.Items)
                {
                    if (listItem.IsChecked)
                    {
                        XmlDocument WITD = SourceStore.Projects[SourceProjectType.Name].WorkItemTypes[listItem.Item.Name].Export(chkIncludeGlobalLists.IsChecked.Value);
                        ImportableWIT witport = new ImportableWIT(listItem.Item.Name, WITD);
                        WITsToExport.Add(witport);
                    }
                    else
                    {
                        // Any unchecked type turns removal off, so target types are destroyed only
                        // when every listed source type is being copied.
                        chkRemoveWITDs.IsChecked = false;
                    }

                }
            }
            #endregion

            #region Add items to list of target projects
            ArrayList TargetProjectsArray = new ArrayList();
            // check target projects to include
            foreach (CheckedListItem<ProjectType> listItem in cboTargetProjects.Items)
            {
                if (listItem.IsChecked)
                {
                    // Only names travel to the worker; the projects are looked up again in the
                    // target store there.
                    TargetProjectsArray.Add(listItem.Item.Name);

                }
            }
            #endregion

            #region Initialize data transfer classes
            int WITDsToDestroy = 0;
            if (chkValidateOnly.IsChecked == false)
            {
                if (chkRemoveWITDs.IsChecked == true)
                {
                    // Must follow the type list above: it counts target types missing from
                    // WITsToExport, summed over the checked targets.
                    WITDsToDestroy = CountWITDsToDestroy(TargetStore, TargetProjectsArray);
                }
            }
            if (chkValidateOnly.IsChecked == false)
            {
                // Two per type and target when importing, for validation and import; one when
                // validating only. For 3 types and 2 targets that is 12 or 6.
                NumberOfOperations = (WITsToExport.Count * TargetProjectsArray.Count * 2) + WITDsToDestroy;
            }
            else
            {
                NumberOfOperations = (WITsToExport.Count * TargetProjectsArray.Count) + WITDsToDestroy;
            }
            GlobalListCopyOptions GlobalList = new GlobalListCopyOptions();
            GlobalList.IncludeGlobalList = (bool)chkIncludeGlobalLists.IsChecked;

            if ((chkValidateOnly.IsChecked == false) && (GlobalList.IncludeGlobalList))
            {
                // Add-to-WITD-only adds no operation of its own; the other two options count one
                // for the collection-wide copy.
                if (rbAddToWITDOnly.IsChecked == true)
                {
                    GlobalList.Options = GlobalListOptions.AddToWITDOnly;
                }
                else if (rbAddMissingGlobalLists.IsChecked == true)
                {
                    GlobalList.Options = GlobalListOptions.AddMissing;
                    NumberOfOperations += 1;
                }
                else
                {
                    GlobalList.Options = GlobalListOptions.OverwriteAll;
                    NumberOfOperations += 1;
                }
            }


            QueryCopyOptions Queries = new QueryCopyOptions();
            Queries.IncludeQueries = (bool)chkIncludeQueries.IsChecked;
            if ((chkValidateOnly.IsChecked == false) && (Queries.IncludeQueries))
            {
                // get total number of queries ...
                _queryCount = 0;
                // The counter is reset first because CountAllQueries only adds to it.
                NumberOfOperations += QueryCount(SourceStore.Projects[SourceProjectType.Name]) * TargetProjectsArray.Count;

                // Removal is not requested together with the Skip option, even when its box is
                // checked.
                Queries.RemoveQueries = ((rbSkipQuery.IsChecked == false) && ((bool)chkRemoveQueries.IsChecked));
                if (Queries.RemoveQueries) NumberOfOperations += TargetProjectsArray.Count;

                // The first checked option wins; when none of the first three is checked, Skip
                // applies.
                if ((bool)rbOverwriteQuery.IsChecked) Queries.Options = QueryOptions.Overwrite;
                else if ((bool)rbRenameNewQuery.IsChecked) Queries.Options = QueryOptions.RenameNew;
                else if ((bool)rbRenameOldQuery.IsChecked) Queries.Options = QueryOptions.RenameOld;
                else Queries.Options = QueryOptions.Skip;

            }

            IterationCopyOptions Iterations = new IterationCopyOptions();
            Iterations.IncludeIterations = (bool)chkIncludeIterations.IsChecked;
            if ((chkValidateOnly.IsChecked == false) && Iterations.IncludeIterations)
            {
                // Export plus import for each target.
                NumberOfOperations += (2 * TargetProjectsArray.Count);

                if ((bool)rbAddMissingIterations.IsChecked) Iterations.Options = IterationOptions.AddMissing;
                else Iterations.Options = IterationOptions.OverwriteAll;
            }

            // Options, removal and work item copying are set only for a copying run with types
            // included; otherwise they keep WITDCopyOptions' defaults.
            WITDCopyOptions WITDs = new WITDCopyOptions();
            WITDs.ValidateOnly = (bool)chkValidateOnly.IsChecked;
            WITDs.IncludeWITDs = (bool)chkIncludeWITDs.IsChecked;
            if (chkValidateOnly.IsChecked == false)
            {
                if (chkIncludeWITDs.IsChecked == true)
                {
                    #region WITs
                    if ((bool)rbOverwriteWIT.IsChecked) WITDs.Options = WITDOptions.Overwrite;
                    else if ((bool)rbRenameNewWIT.IsChecked) WITDs.Options = WITDOptions.RenameNew;
                    else if ((bool)rbRenameOldWIT.IsChecked) WITDs.Options = WITDOptions.RenameOld;
                    else WITDs.Options = WITDOptions.Skip;
                    #endregion

                    WITDs.RemoveWITDs = (bool)chkRemoveWITDs.IsChecked;
                    WITDs.SetAllowRemoval((bool)chkRemoveWITDs.IsChecked);

                    WITDs.IncludeWorkItems = (bool)chkCopyWorkItems.IsChecked;
                }
            }
            #region Categories
            if (chkValidateOnly.IsChecked == false)
            {
                if (chkIncludeCategories.IsChecked == true)
                {
                    // Delete plus import for each target.
                    NumberOfOperations += (2 * TargetProjectsArray.Count);
                }
            }
            #endregion
            #endregion

            // Set on the UI thread before the worker starts, so the bar's scale stays fixed for
            // the whole run.
            ProgressImport.Maximum = Convert.ToDouble(NumberOfOperations);

            #region Setup custom work vector
            CustomWork Data = new CustomWork((bool)chkIncludeCategories.IsChecked,
                                            (bool)chkIncludeLinks.IsChecked,
                                            (bool)chkLog.IsChecked,
                                            Queries, Iterations, WITDs, GlobalList,
                                            SourceProjectType.Name, TargetProjectsArray, WITsToExport,
                                            SourceStore, TargetStore,
                                            SourceCollection.Uri.ToString(), TargetCollection.Uri.ToString(),
                                            NumberOfOperations);
            #endregion

            return Data;
        }

        /// <summary>
        /// btnExport_Click: does the transfer
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            // Export needs a source project; the other selections are not re-checked here.
            if (cob_projects.SelectedItem == null)
            {
                MessageBox.Show("Please select a source team project.");
                return;
            }

            // StartUp runs first so the log file exists, when logging is on, before
            // LogUserSelections adds to the log.
            StartUp();

            CustomWork Data = CollectUIData();

            LogUserSelections(Data);

            // The work runs off the UI thread; RunWorkerAsync throws if a run is still in
            // progress.
            ImportWorker.RunWorkerAsync(Data);
        }

        /// <summary>
        /// Log user selections
        /// </summary>
        /// <param name="data"></param>
        private void LogUserSelections(CustomWork data)
        {
            // Records each choice; option details are added only for the artifact kinds included
            // in the run, followed by the target projects and the types to export.
            Logger.Add("Validate only: " + data.WITDs.ValidateOnly.ToString());
            Logger.Add("Include queries: " + data.Queries.IncludeQueries.ToString());
            if (data.Queries.IncludeQueries)
                Logger.Add("Query option: " + data.Queries.Options.ToString());
            Logger.Add("Include iterations: " + data.Iterations.IncludeIterations.ToString());
            if (data.Iterations.IncludeIterations)
                Logger.Add("Iteration option: " + data.Iterations.Options.ToString());
            Logger.Add("Include WITDs: " + data.WITDs.IncludeWITDs.ToString());
            if (data.WITDs.IncludeWITDs)
            {
                Logger.Add("WITD option: " + data.WITDs.Options.ToString());
                Logger.Add("Remove other WITDs: " + data.WITDs.RemoveWITDs.ToString());
            }
            Logger.Add("Include Global List: " + data.GlobalList.IncludeGlobalList.ToString());
            if (data.GlobalList.IncludeGlobalList)
                Logger.Add("Global list option: " + data.GlobalList.Options.ToString());

            Logger.Add("Include categories: " + data.IncludeCategories.ToString());
            Logger.Add("Include link types: " + data.IncludeLinkTypes.ToString());
            Logger.Add("Source collection: " + data.SourceCollection.ToString());
            Logger.Add("Source project: " + data.SourceProject.ToString() + Environment.NewLine);
            Logger.Add("Target collection: " + data.TargetCollection.ToString());
            Logger.Add("Target projects: " + Environment.NewLine);
            foreach (string proj in data.TargetProjects)
            {
                Logger.Add(proj);
            }
            Logger.Add(Environment.NewLine);
            Logger.Add("WITDs to export to target projects: " + Environment.NewLine);
            foreach (ImportableWIT wit in data.WitsToImport)
            {
                Logger.Add(wit.Name);
            }
            Logger.Add(Environment.NewLine);
        }

        /// <summary>
        /// Destroy unimported WITDs. This removes WITDs from the target that are not present on the source. WARNING! This will delete ALL work items with the given types!
        /// </summary>
        /// <param name="targetUri">The full URL of the target collection</param>
        /// <param name="store">The store containing the project to remove WITDs from</param>
        /// <param name="projectName">The project name on the server to delete WITDs from</param>
        /// <param name="progress">An ImportProgressData object to handle reporting the status of this operation.</param>
        private void DestroyUnimportedWITDs(string targetUri, WorkItemStore store, string projectName, ImportProgress progress)
        {
            // Lists the target types not among those being imported and destroys them one by one;
            // a failure on one does not stop the rest.
            ArrayList DestroyList = GetWITDsNotImported(store, projectName);

            progress.FormatString = DestroyWITLogEntry;
            foreach (string wit in DestroyList)
            {
                try
                {
                    ProgressUpdate(progress, "Destroying work item type...", null, null, wit, null, false);
                    // A failure is logged by DestroyWITD; the step is counted either way.
                    if (DestroyWITD(targetUri, projectName, wit, progress))
                        ProgressUpdate(progress, "Successfully destroyed work item type...", null, null, wit, null, true);
                    else
                        progress.Inc();
                }
                catch (Exception ex)
                {
                    // DestroyWITD handles its own failures, so this catches exceptions from the
                    // reports around it; they are reported without advancing the count.
                    ProgressUpdate(progress, "Error destroying work item type: " + ex.Message, null, null, null, ex, false, true);
                }
            }
        }

        /// <summary>
        /// Count WITDs to destroy
        /// </summary>
        /// <param name="store"></param>
        /// <param name="targetProjects"></param>
        /// <returns></returns>
        private int CountWITDsToDestroy(WorkItemStore store, ArrayList targetProjects)
        {
            // Sums GetWITDsNotImported over every checked target for the progress total; the
            // worker recomputes each list when it reaches that target.
            int NumberOfWITDs = 0;

            foreach (string targetProj in targetProjects)
            {
                NumberOfWITDs += GetWITDsNotImported(store, targetProj).Count;
            }
            return NumberOfWITDs;
        }

        /// <summary>
        /// Finds the work item types that exist on the target, but not on the source.
        /// </summary>
        /// <param name="wiStore">Store containing the projects in question.</param>
        /// <param name="projectName">The projects we're comparing</param>
        /// <returns>A list of strings that are the names of WITs that are present on the target but not the source.</returns>
        private ArrayList GetWITDsNotImported(WorkItemStore wiStore, string projectName)
        {
            // Returns an empty list while WITsToExport is null. Names are compared exactly,
            // including case.
            ArrayList difference = new ArrayList();    // list of WIT types to remove

            if (WITsToExport != null)
            {
                foreach (WorkItemType targetWIT in wiStore.Projects[projectName].WorkItemTypes)
                {
                    if (WITInList(targetWIT.Name) == false)    // did not find target WIT in list of WITs to export
                    {
                        difference.Add(targetWIT.Name);
                    }
                }
            }
            return difference;
        }

        /// <summary>
        /// true: wit name is in list of WITs to export
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private bool WITInList(string name)
        {
            // Linear scan of the export list by exact, case-sensitive name.
            foreach (ImportableWIT WITType in WITsToExport)
            {
                if (WITType.Name == name)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Compares category names in both directions and returns true at the first name missing on
        /// either side; category contents are not compared.
        /// </summary>
        private bool CategoriesDifferent(Project source, Project target)
        {

            foreach (Category sourceCategory in source.Categories)
            {
                if (target.Categories.Contains(sourceCategory.Name) == false)
                {
                    return true;
                }
            }

            foreach (Category targetCategory in target.Categories)
            {
                if (source.Categories.Contains(targetCategory.Name) == false)
                {
                    return true;
                }
            }
            return false;
        }

        /// <param name="uri"></param>
        /// <param name="projectName"></param>
        /// <param name="witName"></param>
        private bool DestroyWITD(string uri, string projectName, string witName, ImportProgress progress)
        {
            try
            {
                // Both lookups throw when the project or type is missing from the cached target
                // collection; the catch below reports that and returns false.
                CurrentTargetProject = TargetProjectCollection[projectName];
                WorkItemType witToDestroy = CurrentTargetProject.WorkItemTypes[witName];
                WorkItemCategory CategoryManager = new WorkItemCategory(CurrentTargetProject);

                // Delete the workitem type with witadmin
                // this exists to deal with a limitation in the closed and already-precompiled dll: DestroyWITD does not
                // permit a collection argument, which we need to destroy WITDs on a collection that is not the one we're
                // currently connected to.
                string arguments = String.Format("destroywitd /collection:{0} /p:\"{1}\" /n:\"{2}\" /noprompt", uri,
                                                 projectName.Replace("\"", "\\\""), witName.Replace("\"", "\\\""));
                // Quotes inside the project and type names are escaped with a backslash, so each
                // name stays one quoted argument. /noprompt keeps witadmin from asking for
                // confirmation. A non-zero exit code and exceptions from the lookup or the process
                // are logged here and not rethrown; the result says whether the type was destroyed.
                if (Utility.RunProcess(Utility.WitCommandName, arguments) != 0)
                {
                    // Utility.ErrorMessage carries witadmin's error text into the report.
                    ProgressUpdate(progress, "Error destroying " + witName + " in project " + projectName + ": " + Utility.ErrorMessage, null, projectName, witName, null, false, true);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                ProgressUpdate(progress, "Error destroying " + witName + " in project " + projectName + ": " + ex.Message, null, projectName, witName, ex, false, true);
                return false;
            }
        }


        /// <summary>
        /// Setup for transfer
        /// </summary>
        private void StartUp()
        {
            // Puts the form in its running state: wait cursor, Cancel in place of Quit, dialog
            // buttons off, progress shown.
            SetCursor(System.Windows.Input.Cursors.Wait);
            btnQuit.Visibility = System.Windows.Visibility.Hidden;
            btnCancel.Visibility = System.Windows.Visibility.Visible;
            btnCancel.BringIntoView();
            btnCancel.Focus();

            btnLinks.IsEnabled = false;

            btnCategory.IsEnabled = false;      // enable once we get a Source project
            btnManageWorkItems.IsEnabled = false;

            #region ShowStatus
            ProgressImport.Visibility = System.Windows.Visibility.Visible;
            lblStatus.Visibility = System.Windows.Visibility.Visible;
            #endregion

            // A log file is created only when logging is checked.
            if (chkLog.IsChecked == true) Logger.CreateLogFile();
        }


        /// <summary>
        /// Clears every type check and resets the caption so the next click selects all.
        /// </summary>
        private void DeselectSourceWITs()
        {
            btnSelectAllNone.Content = SelectAllCaption;
            btnSelectAllNone.IsEnabled = false;
            foreach (CheckedListItem<WorkItemType> item in cob_wittype.Items)
            {
                item.IsChecked = false;
            }
            btnSelectAllNone.IsEnabled = true;
        }

        private void DeselectTargetProjects()
        {
            foreach (CheckedListItem<ProjectType> project in cboTargetProjects.Items)
            {
                project.IsChecked = false;
            }
            // The count label is set to 0 here; AllButtons in Cleanup then rewrites it through
            // ExecutionEnable.
            lblSelectedTargetCount.Content = 0;
        }

        /// <summary>
        /// clean up 
        /// </summary>
        private void Cleanup()
        {
            // The finally block restores the buttons and cursor even when closing the log or
            // resetting a list throws.
            try
            {
                Logger.CleanupLog();

                txtCurrentProject.Text = "";
                txtCurrentWIT.Text = "";
                txtSourceProject.Text = "";

                ProgressImport.Visibility = System.Windows.Visibility.Hidden;
                lblStatus.Visibility = System.Windows.Visibility.Hidden;

                DeselectSourceWITs();
                DeselectTargetProjects();
            }
            finally
            {
                AllButtons(true);
                SetCursor(System.Windows.Input.Cursors.Arrow);
            }
        }

        /// <param name="newCursor"></param>
        public void SetCursor(System.Windows.Input.Cursor newCursor)
        {
            Cursor = newCursor;
        }

        /// <summary>
        /// Select or deselect all WITDs
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSelectAllNone_Click(object sender, RoutedEventArgs e)
        {
            // With no source projects the count is zeroed and Export disabled, but the toggle
            // below still runs over the empty type list.
            if (cob_projects.HasItems == false)
            {
                _selectedWITDCount = 0;
                ExecutionEnable(false);
            }

            bool check;
            string strBtnText;

            // The caption tells which way to toggle: the select-all caption checks every type,
            // anything else clears them.
            if ((btnSelectAllNone.Content as string) == SelectAllCaption)
            {
                check = true;
                strBtnText = SelectNoWITDsCaption;
                _selectedWITDCount = cob_wittype.Items.Count;
            }
            else
            {
                check = false;
                strBtnText = SelectAllCaption;
                _selectedWITDCount = 0;
            }

            // The check box handlers are detached while every item is set, so Chk_Checked and
            // Chk_Unchecked do not run once per item and shift the count assigned above; they are
            // attached again afterwards. Detaching with a new delegate works because delegates for
            // the same method and target compare equal.
            ManageCheckedWITDHandlers(false, cob_wittype, "chkChecked", new RoutedEventHandler(Chk_Checked), new RoutedEventHandler(Chk_Unchecked));

            btnSelectAllNone.Content = strBtnText;
            foreach (CheckedListItem<WorkItemType> item in cob_wittype.Items)
            {
                item.IsChecked = check;
                CurrentItem = item;
            }

            ManageCheckedWITDHandlers(true, cob_wittype, "chkChecked", new RoutedEventHandler(Chk_Checked), new RoutedEventHandler(Chk_Unchecked));

            ExecutionEnable(check && TargetsSelected());
        }
        #region TARGET PROJECTS EVENT HANDLERS
        /// <summary>
        /// Same flow as btnSourceCollection_Click for the target side; the target store's project
        /// collection is also kept for DestroyWITD.
        /// </summary>
        private void btnTargetCollection_Click(object sender, RoutedEventArgs e)
        {
            TeamProjectPicker teamProjectPicker = new TeamProjectPicker(TeamProjectPickerMode.NoProject, false);
            ObscureMainWindow(null);
            teamProjectPicker.ShowDialog();

            try
            {
                if (teamProjectPicker.SelectedTeamProjectCollection != null)
                {
                    TargetCollection = new TfsTeamProjectCollection(teamProjectPicker.SelectedTeamProjectCollection.Uri);
                    TargetCollection.EnsureAuthenticated();

                    //Set textbox and populate information needed for the transfer
                    lblTargetCollection.Text = TargetCollection.Uri.ToString();
                    TargetStore = (WorkItemStore)TargetCollection.GetService(typeof(WorkItemStore));

                    TargetProjectCollection = TargetStore.Projects;

                    // Builds the unchecked target list, leaving out the selected source project
                    // when both collections are the same.
                    GetProjects(TargetStore.Projects);

                    if (cob_projects.HasItems)
                        btnSelectAllProjects.IsEnabled = true;

                    // No target is checked yet, so Export stays off.
                    ExecutionEnable(false);


                    btnSelectAllProjects.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                UnobscureMainWindow();
            }
        }

        /// <summary>
        /// Runs on any change to either collection address; once both collections exist, their
        /// address texts are compared to decide whether collection-level options apply.
        /// </summary>
        private void CollectionChanged(object sender, EventArgs e)
        {
            if (CollectionsSelected())
            {
                SetControlsForCollectionsSelected(lblSourceCollection.Text != lblTargetCollection.Text);
            }
            else
            {
                ExecutionEnable(false);
            }
        }

        /// <summary>
        /// Global lists and link types can only be copied between different collections
        /// </summary>
        /// <param name="collectionsDifferent"></param>
        private void SetControlsForCollectionsSelected(bool collectionsDifferent)
        {
            // Global lists and link types are offered only when the addresses differ. When
            // disabled, the global list box, its add-missing and overwrite-all options and the
            // link type box are unchecked, so a same-collection run copies neither.
            chkIncludeGlobalLists.IsEnabled = collectionsDifferent;
            rbAddMissingGlobalLists.IsEnabled = chkIncludeGlobalLists.IsEnabled;
            rbOverwriteAllGlobalLists.IsEnabled = chkIncludeGlobalLists.IsEnabled;
            rbAddToWITDOnly.IsEnabled = chkIncludeGlobalLists.IsEnabled;

            if (chkIncludeGlobalLists.IsEnabled == false)
            {
                chkIncludeGlobalLists.IsChecked = collectionsDifferent;
                rbAddMissingGlobalLists.IsChecked = chkIncludeGlobalLists.IsEnabled;
                rbOverwriteAllGlobalLists.IsChecked = chkIncludeGlobalLists.IsEnabled;
            }

            chkIncludeLinks.IsEnabled = collectionsDifferent;

            if (chkIncludeLinks.IsEnabled == false)
            {
                chkIncludeLinks.IsChecked = collectionsDifferent;
            }

            ExecutionEnable(SourceSelected() && TargetsSelected());

            // Different collections get different label colours and the warning; the same
            // collection shows both labels in one colour with the warning hidden.
            if (collectionsDifferent)
            {
                lblSourceCollection.Background = new SolidColorBrush(Colors.PowderBlue);
                lblTargetCollection.Background = new SolidColorBrush(Colors.LightSalmon);

                lblCollectionsWarning.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                lblSourceCollection.Background = new SolidColorBrush(Colors.LightSalmon);
                lblTargetCollection.Background = new SolidColorBrush(Colors.LightSalmon);

                lblCollectionsWarning.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// True when any target project is checked; false for an empty list.
        /// </summary>
        private bool TargetsSelected()
        {
            bool found = false;

            if (cboTargetProjects.HasItems == false)
                return false;

            foreach (CheckedListItem<ProjectType> item in cboTargetProjects.Items)
            {
                if (item.IsChecked == true)
                {
                    found = true;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Looks at the type list: true when the source project list is not empty and any type is
        /// checked.
        /// </summary>
        private bool SourceSelected()
        {
            bool found = false;
            if (cob_projects.HasItems == false)
                return false;

            foreach (CheckedListItem<WorkItemType> item in cob_wittype.Items)
            {
                if (item.IsChecked == true)
                {
                    found = true;
                    break;
                }
            }
            return found;



        }


        /// <summary>
        /// turn off execute and Select all if target list is empty
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cboTargetProjects_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Recomputes Export's state whenever the target list is clicked; an empty list
            // disables Export and select-all.
            bool found = false;
            if (cboTargetProjects.HasItems == false)
            {
                btnSelectAllProjects.IsEnabled = false;
                ExecutionEnable(false);
                return;
            }

            btnSelectAllProjects.IsEnabled = true;
            foreach (CheckedListItem<ProjectType> item in cboTargetProjects.Items)
            {
                if (item.IsChecked == true)
                {
                    found = true;
                    break;
                }
            }
            ExecutionEnable(found && SourceSelected());
        }
        #endregion

        /// <summary>
        /// True once both collections have been picked.
        /// </summary>
        private bool CollectionsSelected()
        {
            return ((TargetCollection != null) && (SourceCollection != null));
        }

        private bool SourceProjectSelected()
        {
            // Besides answering, switches the category and work item buttons on or off to match.
            if (CurrentSourceProject != null)
            {
                btnCategory.IsEnabled = true;
                btnManageWorkItems.IsEnabled = true;
                return true;
            }

            btnCategory.IsEnabled = false;
            btnManageWorkItems.IsEnabled = false;
            return false;
        }

        #region SELECTION CHANGED EVENTS

        /// <summary>
        /// Unlike the type button, returns at once when the target list is empty. Otherwise it is
        /// the same caption-driven toggle as btnSelectAllNone_Click, with the target check box
        /// handlers detached during the bulk change.
        /// </summary>
        private void btnSelectAllProjects_Click(object sender, RoutedEventArgs e)
        {

            if (cboTargetProjects.HasItems == false)
            {
                _selectedTargetsCount = 0;
                ExecutionEnable(false);
                return;
            }

            bool check;
            string strBtnText;

            if ((btnSelectAllProjects.Content as string) == SelectAllProjectsCaption)
            {
                check = true;
                strBtnText = SelectNoProjectsCaption;
                _selectedTargetsCount = cboTargetProjects.Items.Count;
            }
            else
            {
                check = false;
                strBtnText = SelectAllProjectsCaption;
                _selectedTargetsCount = 0;
            }

            ManageCheckedProjectHandlers(false, cboTargetProjects, "chkTargetsChecked", new RoutedEventHandler(Chk_TargetsChecked), new RoutedEventHandler(Chk_TargetsUnchecked));

            btnSelectAllProjects.Content = strBtnText;
            foreach (CheckedListItem<ProjectType> item in cboTargetProjects.Items)
            {
                item.IsChecked = check;
            }

            ManageCheckedProjectHandlers(true, cboTargetProjects, "chkTargetsChecked", new RoutedEventHandler(Chk_TargetsChecked), new RoutedEventHandler(Chk_TargetsUnchecked));

            ExecutionEnable(check && SourceSelected());

        }

        /// <summary>
        /// Finds the named check box in each item's data template and adds or removes the two
        /// handlers. Items without a generated container, such as ones not yet shown, are skipped.
        /// </summary>
        private void ManageCheckedProjectHandlers(bool doAdd, ListBox list, String handlerName,
                                                           RoutedEventHandler checkedHandler,
                                                           RoutedEventHandler uncheckedHandler)
        {
            foreach (CheckedListItem<ProjectType> item in list.Items)
            {
                // ContainerFromItem returns null until a container has been generated for the
                // item.
                ListBoxItem listItem = (ListBoxItem)list.ItemContainerGenerator.ContainerFromItem(item);
                if (listItem == null)
                    continue;
                ContentPresenter cp = FindVisualChild<ContentPresenter>(listItem);
                DataTemplate template = cp.ContentTemplate;
                // FindName resolves the name inside this template instance, reached through the
                // item's first ContentPresenter.
                CheckBox check = (CheckBox)template.FindName(handlerName, cp);

                if (doAdd)
                {
                    check.Checked += checkedHandler;
                    check.Unchecked += uncheckedHandler;
                }
                else
                {
                    check.Checked -= checkedHandler;
                    check.Unchecked -= uncheckedHandler;
                }
            }
        }

        /// <summary>
        /// Type-list version of ManageCheckedProjectHandlers, skipping items that have no container
        /// in the same way.
        /// </summary>
        private void ManageCheckedWITDHandlers(bool doAdd, ListBox list, String handlerName,
                                                   RoutedEventHandler checkedHandler,
                                                   RoutedEventHandler uncheckedHandler)
        {
            foreach (CheckedListItem<WorkItemType> item in list.Items)
            {
                ListBoxItem listItem = (ListBoxItem)list.ItemContainerGenerator.ContainerFromItem(item);
                if (listItem == null)
                    continue;
                ContentPresenter cp = FindVisualChild<ContentPresenter>(listItem);
                DataTemplate template = cp.ContentTemplate;
                CheckBox check = (CheckBox)template.FindName(handlerName, cp);

                if (doAdd)
                {
                    check.Checked += checkedHandler;
                    check.Unchecked += uncheckedHandler;
                }
                else
                {
                    check.Checked -= checkedHandler;
                    check.Unchecked -= uncheckedHandler;
                }
            }
        }

        /// <summary>
        /// Returns the first child of the specified type -- used to get at controls within data templates and such.
        /// Example use: FindVisualChild<CheckBox>(listItem);
        /// </summary>
        /// <typeparam name="childItem"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        private childItem FindVisualChild<childItem>(DependencyObject obj) where childItem : DependencyObject
        {
            // Depth-first search in pre-order: the descendants of the first child are searched
            // before the second child is checked, and the first match is returned. Returns null
            // when no descendant matches.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is childItem)
                    return (childItem)child;
                else
                {
                    childItem childOfChildren = FindVisualChild<childItem>(child);
                    if (childOfChildren != null)
                        return childOfChildren;
                }
            }
            return null;
        }
        #endregion


        /// <summary>
        /// Handles button presses on quit button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnQuit_Click(object sender, RoutedEventArgs e)
        {
            // Asks the application to shut down and closes the overlay window.
            System.Windows.Application.Current.Shutdown();
            hider.Close();
        }

        /// <summary>
        /// Handles button press on cancel button, cleans up process
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // CancelAsync only requests the stop; the form is reset at once while the worker may
            // still finish its current step and report, and RunWorkerCompleted resets it again.
            ImportWorker.CancelAsync();
            Logger.Add("Cancelled");
            Cleanup();
        }

        /// <summary>
        /// Workaround to ensure correct actions are allowed
        /// </summary>
        /// <param name="enabled"></param>
        private void AllButtons(bool enabled)
        {
            // true gives the idle state: Quit shown, Cancel hidden, collection and backup buttons
            // on, Export off, progress hidden. false gives the reverse, with Export switched on.
            if (enabled)
            {
                btnQuit.Visibility = System.Windows.Visibility.Visible;
                btnCancel.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                btnQuit.Visibility = System.Windows.Visibility.Hidden;
                btnCancel.Visibility = System.Windows.Visibility.Visible;
            }

            btnSourceCollection.IsEnabled = enabled;
            btnTarget.IsEnabled = enabled;

            ExecutionEnable(!enabled);
            btnSetBackupFolder.IsEnabled = enabled;

            if (enabled)
            {
                lblStatus.Visibility = System.Windows.Visibility.Hidden;
                ProgressImport.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                lblStatus.Visibility = System.Windows.Visibility.Visible;
                ProgressImport.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// NormalizeQuery: Make sure query text only contains the query
        /// </summary>
        /// <param name="queryText"></param>
        /// <returns></returns>
        private string NormalizeQuery(string queryText)
        {
            // The XML and WIQL both have WHERE, so what we really need to check for is XML tags.
            queryText = queryText.Substring(queryText.IndexOf("<Wiql>") + 6);
            // For the XML built by CreateNewQuery, the text after <Wiql> is kept and the closing
            // tags are removed; the line break between the two closing tags stays at the end of
            // the WIQL.
            queryText = queryText.Replace("</Wiql>", "").Replace("</WorkItemQuery>", "");
            // XDocument.ToString writes '<', '>' and '&' inside text as &lt;, &gt; and &amp;. They
            // are turned back, &amp; last, so the WIQL reaches the server as written.
            queryText = queryText.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&");

            return queryText;
        }

        /// <summary>
        /// CreateNewQuery: Creates a XDocument from a QueryDefinition, and returns the folder that 
        /// query is located in.
        /// To get the folder to put it in, the query project path is used.
        /// </summary>
        /// <param name="item">The QueryDefinition to create the XDocument from</param>
        /// <param name="targetFolder">The folder it belongs to on the server (does not include project name, e.g., /Team Queries/MyQueries)</param>
        /// <param name="xml">The XML to create from.</param>
        /// <returns></returns>
        private bool CreateNewQuery(QueryDefinition item, out string targetFolder, out XDocument xml, Project sourceProject)
        {
            // Wraps the query's WIQL in a WorkItemQuery document; XElement escapes special
            // characters in the text, which NormalizeQuery later turns back.
            xml = new XDocument(new XDeclaration("1.0", "utf-8", null),                                     // declaration
                                new XElement("WorkItemQuery", new XAttribute("Version", "1"),               // root
                                          new XElement("Wiql", item.QueryText)));                      // wiql

            // The target folder is the item's path with the project name removed: "Alpha/Team
            // Queries/Bugs/Active" in project "Alpha" becomes "Team Queries/Bugs/Active". The
            // check is case-insensitive and matches the name anywhere in the path; the first
            // name-length + 1 characters are then cut. The method returns true in every case.
            targetFolder = item.Path;
            if (targetFolder.ToUpper().Contains(sourceProject.Name.ToUpper()))
            {
                targetFolder = targetFolder.Substring(sourceProject.Name.ToUpper().Length + 1);
            }

            return true;
        }

        /// <summary>
        /// TargetProjectsChecked
        /// </summary>
        /// <returns></returns>
        private bool TargetProjectsChecked()
        {
            // True at the first checked target project.
            foreach (CheckedListItem<ProjectType> item in cboTargetProjects.Items)
            {
                if (item.IsChecked == true) return true;
            }
            return false;
        }


        /// <summary>
        /// DeleteQueries
        /// </summary>
        /// <param name="targetProject"></param>
        /// <param name="progress"></param>
        private void DeleteQueries(Project targetProject, ImportProgress progress)
        {
            // Walks the whole target hierarchy from its root, deleting every query definition;
            // folders are emptied through DeleteFolderQueries but kept. One counted report covers
            // the whole deletion, matching the one operation per target in CollectUIData.
            QueryHierarchy queries = targetProject.QueryHierarchy;
            QueryFolder folder = queries;

            ProgressManager.FormatString = QueryDeleteLogEntry;
            ProgressUpdate(progress, "Deleting queries from project " + targetProject.Name, null, null, null, null, false);
            foreach (QueryItem item in folder)
            {
                if (item is QueryDefinition)
                {
                    item.Delete();
                }
                else
                {
                    DeleteFolderQueries((QueryFolder)item);
                }
            }
            ProgressUpdate(progress, "Deleting queries from project " + targetProject.Name + "...success", null, null, null, null, true);
        }

        /// <summary>
        /// DeleteFolderQueries
        /// </summary>
        /// <param name="folder"></param>
        private void DeleteFolderQueries(QueryFolder folder)
        {
            // Recursive helper: deletes the definitions in this folder and in every folder below
            // it, keeping the folders.
            foreach (QueryItem item in folder)
            {
                if (item is QueryDefinition)
                {
                    item.Delete();
                }
                else
                {
                    DeleteFolderQueries((QueryFolder)item);
                }
            }
        }

        /// <summary>
        /// DeleteQuery
        /// </summary>
        /// <param name="queryName"></param>
        /// <param name="queries"></param>
        private void DeleteQuery(string queryName, QueryHierarchy queries)
        {
            // Does nothing when no item of that name is found.
            QueryItem query = queries.Find(queryName);
            if (query != null) query.Delete();
        }

        /// <summary>
        /// Counts the queries below the Team Queries folder of the source project
        /// </summary>
        /// <param name="sourceProject"></param>
        /// <returns></returns>
        private int QueryCount(Project sourceProject)
        {
            // Counts query definitions below the source project's Team Queries folder, at any
            // depth, into _queryCount and returns the field. A missing folder, or an item of that
            // name that is not a folder, is reported as an error without advancing the count and
            // yields 0. Called from CollectUIData on the UI thread, before the worker starts.
            Folder = "Team Queries";
            HierarchySource = sourceProject.QueryHierarchy;

            // Start recursion at Team Queries folder
            QueryFolder folder = HierarchySource;

            String parentPath = String.Empty;
            QueryItem targetFolder = HierarchySource.Find(Folder);

            if (targetFolder == null)
            {
                ProgressUpdate(ProgressManager, "Error locating Team Queries folder for " + sourceProject.Name + ".",
                                    null, null, null,
                                    new Exception("Error locating team Queries folder for " + sourceProject.Name),
                                    false, true);
                return 0;
            }

            // If we didn't locate a folder...
            if (!(targetFolder is QueryFolder))
            {
                ProgressUpdate(ProgressManager, "Error locating Team Queries folder for " + sourceProject.Name + ".",
                                    null, null, null,
                                     new Exception("Error locating team Queries folder for " + sourceProject.Name),
                                     false, true);
                return 0;
            }
            folder = (QueryFolder)targetFolder;
            CountAllQueries(folder, parentPath, sourceProject);

            return _queryCount;
        }

        /// <summary>
        /// CountAllQueries: recursive helper function for QueryCount()
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="parentPath"></param>
        /// <param name="sourceProject"></param>
        private void CountAllQueries(QueryFolder folder, String parentPath, Project sourceProject)
        {
            // Each definition adds one; each subfolder is walked recursively.
            foreach (QueryItem item in folder)
            {
                if (item is QueryDefinition) _queryCount++;
                else
                    CountAllQueries((QueryFolder)item, parentPath + item.Name + "/", sourceProject);
            }
        }

        /// <summary>
        /// CopyQueries: non-recursive kickoff for CopyAllQueries
        /// </summary>
        /// <param name="sourceProject">project to copy queries from</param>
        /// <param name="targetProject">project to copy queries to</param>
        /// <param name="onDup">what to do when you encounter a duplicate</param>
        /// <param name="progress">progress manager</param>
        private void CopyQueries(Project sourceProject, Project targetProject,
                                    QueryCopyOptions onDup,
                                    ImportProgress progress)
        {
            // Sets the shared hierarchy fields used by CopyAllQueries and CopyQuery, then copies
            // from the source's Team Queries folder. A missing folder is reported as an error
            // without advancing the count, and nothing is copied.
            Folder = "Team Queries";
            HierarchySource = sourceProject.QueryHierarchy;
            QueryImporter = targetProject.QueryHierarchy; // so we can manipulate the folders in the target collection

            QueryFolder folder = HierarchySource;
            String parentPath = String.Empty;
            QueryItem targetFolder = HierarchySource.Find(Folder);

            if (!(targetFolder is QueryFolder))
            {
                ProgressUpdate(progress, "Error locating Team Queries folder for " + sourceProject.Name + ".", null, null, null, null, false, true);
                return;
            }
            folder = (QueryFolder)targetFolder;

            CopyAllQueries(folder, parentPath, sourceProject, onDup, progress);
        }

        /// <summary>
        /// CopyAllQueries: main recursive function for copying queries
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="parentPath"></param>
        /// <param name="sourceProject"></param>
        /// <param name="onDupAction"></param>
        /// <param name="progress"></param>
        private void CopyAllQueries(QueryFolder folder, String parentPath, Project sourceProject, QueryCopyOptions onDupAction, ImportProgress progress)
        {
            // Walks a source folder: each definition is rebuilt as XML and copied, and each
            // subfolder is created in the target if missing and then walked. Only a successful
            // copy advances the progress count.
            foreach (QueryItem item in folder)
            {
                if (item is QueryDefinition)
                {
                    // do the copy
                    string targetFolder;
                    XDocument newQuery;

                    ProgressManager.FormatString = QueryImportLogEntry;
                    ProgressUpdate(progress, "Importing query " + item.Name, null, null, null, null, false);

                    if (!CreateNewQuery((QueryDefinition)item, out targetFolder, out newQuery, sourceProject)) continue;

                    switch (CopyQuery(newQuery, targetFolder, parentPath, onDupAction))
                    {
                        case ImportResult.Success:
                            ProgressUpdate(progress, "Importing query " + item.Name + "...success", null, null, null, null, true);
                            break;
                        case ImportResult.Exception:
                            ProgressUpdate(progress, "Error importing query " + item.Name, null, null, null, null, false, true);
                            break;
                        case ImportResult.InvalidOnDup:
                            ProgressUpdate(progress, "Duplicate query error on query " + item.Name, null, null, null, null, false, true);
                            break;
                        case ImportResult.MissingAreasOrIterations:
                            ProgressUpdate(progress, "Error importing query from missing area or iteration node in query " + item.Name, null, null, null, null, false, true);
                            break;
                        case ImportResult.Skipped:
                            ProgressUpdate(progress, "Skipped importing query " + item.Name, null, null, null, null, false, true);
                            break;
                        default: break;
                    }
                }
                else
                {
                    // create the folder

                    string currentPath = item.Path;
                    // Folder path relative to the project, cut the same way as in CreateNewQuery.
                    if (currentPath.ToUpper().Contains(sourceProject.Name.ToUpper()))
                    {
                        currentPath = currentPath.Substring(sourceProject.Name.ToUpper().Length + 1);
                    }
                    // The folder is created and the hierarchy saved before recursing, so queries
                    // copied into it already have their parent on the server.
                    QueryItem childFolder = QueryImporter.Find(currentPath);
                    if (childFolder == null)
                    {
                        childFolder = QueryImporter.CreateFolder(currentPath);
                        QueryImporter.Save();   // commit
                    }
                    CopyAllQueries((QueryFolder)item, parentPath + item.Name + "/",
                                     sourceProject, onDupAction, progress);
                }
            }
        }

        /// <summary>
        /// CopyQuery: Copy a query to the target.
        /// Creates the folder for the query if necessary and saves the query hierarchy of the target project.
        /// Duplicates are handled as selected in the form.
        /// </summary>
        /// <param name="newQuery"></param>
        /// <param name="targetFolder"></param>
        /// <param name="parentPath"></param>
        /// <param name="onDup"></param>
        /// <returns></returns>
        public ImportResult CopyQuery(XDocument newQuery, string targetFolder, string parentPath, QueryCopyOptions onDup)
        {
            // Copies one query document into the target hierarchy. A name not yet present creates
            // the query; an existing definition of that name is handled by onDup.Options. Any
            // exception is turned into a result value instead of being thrown.
            ImportResult result = ImportResult.Success;
            QueryItem query = null;
            try
            {
                // Works on a copy, so the caller's document is not changed.
                XDocument xmlDoc = new XDocument(newQuery);

                string wiqlAndWhere = xmlDoc.ToString();

                // create folder hierarchy: targetFolder = the path we'll assign to
                int index = targetFolder.LastIndexOf('/');
                // targetFolder ends with the query's own name: "Team Queries/Bugs/Active" gives
                // parent "Team Queries/Bugs" and name "Active"; a path without "/" gives an empty
                // parent and the whole string as name.
                string parentFolder = (index == -1) ? String.Empty : targetFolder.Substring(0, index);
                string justFolderName = targetFolder.Substring(index + 1);

                // Create a folder in the target project for the query definition to live in
                QueryFolder folder = QueryImporter.CreateFolder(parentFolder);

                // And find the query object in the folder...
                query = folder.Find(justFolderName);

                // If we didn't find the query...
                if (query == null)
                {
                    // The WIQL is extracted, then every occurrence of the source project name is
                    // replaced with the target's, so a clause such as [System.TeamProject] =
                    // 'Alpha' then targets 'Beta'. The replacement is plain, case-sensitive text
                    // substitution.
                    wiqlAndWhere = NormalizeQuery(wiqlAndWhere);
                    wiqlAndWhere = wiqlAndWhere.Replace(HierarchySource.Project.Name, QueryImporter.Project.Name);
                    query = new QueryDefinition(justFolderName, wiqlAndWhere, folder);
                    QueryImporter.Save();   // Save the QueryDefinition and stores hierarchy to TFS.
                }
                // Otherwise, we have a duplicate query, and we have to do what we're told in the form...
                else if (query is QueryDefinition)
                {
                    // The WIQL is prepared only when a new text will be written; with Skip it is
                    // left as it is.
                    if (onDup.Options != QueryOptions.Skip)
                    {
                        wiqlAndWhere = NormalizeQuery(wiqlAndWhere);
                        wiqlAndWhere = wiqlAndWhere.Replace(HierarchySource.Project.Name, QueryImporter.Project.Name);
                    }

                    switch (onDup.Options)
                    {
                        case QueryOptions.Overwrite:
                            ((QueryDefinition)query).QueryText = wiqlAndWhere;
                            QueryImporter.Save();
                            break;
                        // RenameNew adds the source query beside the existing one under a
                        // timestamped name; RenameOld gives the existing one such a name and the
                        // source query takes the original name.
                        case QueryOptions.RenameNew:
                            new QueryDefinition(GetNewName(justFolderName, "renameNew"), wiqlAndWhere, folder);
                            QueryImporter.Save();
                            break;
                        case QueryOptions.RenameOld:
                            string newQueryName = GetNewName(((QueryDefinition)query).Name, "renameOld");
                            ((QueryDefinition)query).Name = newQueryName;

                            new QueryDefinition(justFolderName, wiqlAndWhere, folder);
                            QueryImporter.Save();
                            break;
                        case QueryOptions.Skip:
                            result = ImportResult.Skipped;
                            break;
                        default:
                            result = ImportResult.InvalidOnDup;
                            break;
                    }
                }

            }
            catch (Exception ex)
            {
                // The error code in the message marks a WIQL that refers to an area or iteration
                // the target lacks, reported separately from other failures.
                if (ex.Message.Contains(MissingClassificationNodeErrorCode))
                {
                    result = ImportResult.MissingAreasOrIterations;
                }
                else
                {
                    result = ImportResult.Exception;
                }
            }
            // When the name belongs to a folder instead of a definition, neither branch above runs
            // and Success is returned.
            return result;
        }

        /// <summary>
        /// Handles clicking the "Set backup folder" button. This is where the backup folder gets set.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSetBackupFolder_Click(object sender, RoutedEventArgs e)
        {
            // Opens at the current backup folder, or at the Personal folder when none is set; a
            // confirmed choice is shown and saved to the configuration under the backup key.
            System.Windows.Forms.FolderBrowserDialog fb = new System.Windows.Forms.FolderBrowserDialog();
            fb.Description = "Select folder for backup of artifacts";
            fb.ShowNewFolderButton = true;
            if (!string.IsNullOrEmpty(BackupFolder))
            {
                fb.SelectedPath = BackupFolder;
            }
            else
            {
                fb.RootFolder = Environment.SpecialFolder.Personal;
            }

            ObscureMainWindow(null);

            try
            {
                System.Windows.Forms.DialogResult dr = fb.ShowDialog();
                if (dr == System.Windows.Forms.DialogResult.OK)
                {
                    BackupFolder = fb.SelectedPath;
                    txtBackupFolder.Text = BackupFolder;
                    Configuration.SaveToConfig(KeyAppConfigbackupFolder, BackupFolder);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                UnobscureMainWindow();
            }
        }

        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void chkIncludeGlobalLists_Click(object sender, RoutedEventArgs e)
        {
            // The global list options follow the box; checking it selects add-missing as the
            // default.
            gbGlobalList.IsEnabled = (bool)chkIncludeGlobalLists.IsChecked;
            rbAddMissingGlobalLists.IsEnabled = (bool)chkIncludeGlobalLists.IsChecked;
            rbOverwriteAllGlobalLists.IsEnabled = (bool)chkIncludeGlobalLists.IsChecked;
            rbAddToWITDOnly.IsEnabled = (bool)chkIncludeGlobalLists.IsChecked;
            if ((bool)chkIncludeGlobalLists.IsChecked)
            {
                rbAddMissingGlobalLists.IsChecked = true;
            }
        }

        /// <summary>
        /// If you include queries, allow the user to manage queries...
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void chkIncludeQueries_Click(object sender, RoutedEventArgs e)
        {
            // The query options follow the box; checking it selects rename-old as the default.
            gbIncludeQueries.IsEnabled = (bool)chkIncludeQueries.IsChecked;
            rbOverwriteQuery.IsEnabled = (bool)chkIncludeQueries.IsChecked;
            rbRenameNewQuery.IsEnabled = (bool)chkIncludeQueries.IsChecked;
            rbRenameOldQuery.IsEnabled = (bool)chkIncludeQueries.IsChecked;
            rbSkipQuery.IsEnabled = (bool)chkIncludeQueries.IsChecked;
            chkRemoveQueries.IsEnabled = (bool)chkIncludeQueries.IsChecked;

            if ((bool)chkIncludeQueries.IsChecked) rbRenameOldQuery.IsChecked = true;
        }

        /// <summary>
        /// chkIncludeIterations_Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void chkIncludeIterations_Click(object sender, RoutedEventArgs e)
        {
            // The iteration options follow the box; checking it selects add-missing as the
            // default.
            gbIncludeIterations.IsEnabled = (bool)chkIncludeIterations.IsChecked;
            rbOverwriteIterations.IsEnabled = (bool)chkIncludeIterations.IsChecked;
            rbAddMissingIterations.IsEnabled = (bool)chkIncludeIterations.IsChecked;
            if ((bool)chkIncludeIterations.IsChecked)
            {
                rbAddMissingIterations.IsChecked = true;
            }
        }

        /// <summary>
        /// chkWITOptions_Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void chkWITOptions_Click(object sender, RoutedEventArgs e)
        {
            // The type options follow the box; checking it selects overwrite as the default.
            gbWITs.IsEnabled = (bool)chkIncludeWITDs.IsChecked;
            rbOverwriteWIT.IsEnabled = (bool)chkIncludeWITDs.IsChecked;
            rbRenameNewWIT.IsEnabled = (bool)chkIncludeWITDs.IsChecked;
            rbRenameOldWIT.IsEnabled = (bool)chkIncludeWITDs.IsChecked;
            rbSkipWIT.IsEnabled = (bool)chkIncludeWITDs.IsChecked;

            if ((bool)chkIncludeWITDs.IsChecked) rbOverwriteWIT.IsChecked = true;
        }

        /// <summary>
        /// Update progress listing and item progress
        /// </summary>
        /// <param name="status"></param>
        /// <param name="doInc">If true, update the amount of progress made this work session</param>
        public void ProgressUpdate(ImportProgress progress, String status, String sourceProject, String targetProject, String wit, Exception currentError, Boolean doInc, Boolean isError = false, Boolean isComplete = false, int waitTimeMS = 50)
        {
            // Fills only the fields passed non-null, so null keeps a value and an empty string
            // clears it; doInc advances the count. The report is posted to
            // ImportWorker_ProgressChanged, HasErrors is set afterwards, and the calling thread
            // then sleeps waitTimeMS milliseconds, 50 by default.
            progress.StatusText = status;
            if (sourceProject != null) progress.SourceProject = sourceProject;
            if (targetProject != null) progress.CurrentProject = targetProject;
            if (currentError != null) progress.CurrentError = currentError;
            if (wit != null) progress.CurrentWIT = wit;
            if (doInc) progress.Inc();


            // ReportProgress passes the shared object itself to the UI thread, so later changes
            // can show up in a report not yet handled.
            ImportWorker.ReportProgress(progress.PercentComplete, progress);
            progress.HasErrors = isError;
            // The pause slows the worker after each report, giving the UI thread time to show each
            // status before the next one replaces it.
            Thread.Sleep(waitTimeMS);
        }

        /// <summary>
        /// btnLinks_Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnLinks_Click(object sender, RoutedEventArgs e)
        {
            // Opens the link type dialog on the source store, modal, with the overlay covering the
            // form.
            AddNewLinkTypeForm form = new AddNewLinkTypeForm(SourceStore, hider);
            ObscureMainWindow(form);
            form.ShowDialog();
            UnobscureMainWindow();
        }

        /// <param name="newWindow"></param>
        private void ObscureMainWindow(System.Windows.Window newWindow)
        {
            // Drops this window's topmost flag and raises the dialog instead, then sizes the
            // overlay to this window's bounds and shows it with a wait cursor. Passing null, as
            // for the pickers and the folder dialog, raises no window.
            this.Topmost = false;
            toolWindow = newWindow;
            if (newWindow != null)
            {
                newWindow.Topmost = true;
            }
            hider.Height = this.Height;
            hider.Width = this.Width;
            hider.Top = this.Top;
            hider.Left = this.Left;
            hider.Cursor = System.Windows.Input.Cursors.Wait;
            hider.Show();
        }

        private void UnobscureMainWindow()
        {
            // Hides the overlay and makes this window topmost again, so it stays above other
            // windows after any dialog.
            hider.Hide();
            toolWindow = this;
            this.Topmost = true;
            this.Focus();
        }

        /// <summary>
        /// btnCategory_Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnCategory_Click(object sender, RoutedEventArgs e)
        {
            // The index is remembered because Reconnect rebuilds the project list; the project at
            // the same position in the new, name-sorted list is selected again.
            int indexOfPreviouslySelectedProject = cob_projects.SelectedIndex;

            Categories form = new Categories(SourceStore, SourceProjectType.Name, hider);
            ObscureMainWindow(form);
            form.ShowDialog();
            // Reconnects only when the dialog changed something, so the source store reflects the
            // destroyed, imported or renamed types.
            if (form.DidDestroy || form.DidImport || form.DidRename)
            {
                Reconnect(CurrentSourceProject, indexOfPreviouslySelectedProject);  // do sync/refresh to clear cached items, catch new ones.
            }

            UnobscureMainWindow();
        }

        /// <summary>
        /// sync
        /// </summary>
        /// <param name="store"></param>
        private void Sync(WorkItemStore store)
        {
            // Refreshes the store's metadata cache from the server, then synchronises it.
            store.RefreshCache();
            store.SyncToCache();
        }

        /// <summary>
        /// reconnect
        /// </summary>
        /// <param name="project"></param>
        private void Reconnect(Microsoft.TeamFoundation.WorkItemTracking.Client.Project project, int indexOfPreviouslySelectedProject)
        {
            // Opens a new connection to the address of the given project's store, gets a new store
            // from it and refills the source project list. A negative index leaves no project
            // selected; otherwise setting the index raises cob_projects_SelectionChanged, which
            // repopulates the type and target lists.
            SourceCollection = new TfsTeamProjectCollection(project.Store.TeamProjectCollection.Uri);
            SourceCollection.EnsureAuthenticated();

            SourceStore = (WorkItemStore)SourceCollection.GetService(typeof(WorkItemStore));

            // Writing the address raises CollectionChanged, which reapplies the
            // collection-dependent options.
            lblSourceCollection.Text = SourceCollection.Uri.ToString();

            GetProject();

            if (indexOfPreviouslySelectedProject >= 0)
                cob_projects.SelectedIndex = indexOfPreviouslySelectedProject;
        }

        /// <summary>
        /// handle 'view logs' button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnViewLogs_Click(object sender, RoutedEventArgs e)
        {
            // Lets the user pick a log to view while the overlay covers the form.
            ObscureMainWindow(null);
            Logger.SelectLog();
            UnobscureMainWindow();
        }

        /// <summary>
        /// keep opaqueness correct over Windows64 tasks
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Activated(object sender, EventArgs e)
        {
            // When the main window is activated while the overlay is up, for example by clicking
            // it, the overlay and the open dialog are raised again and the dialog takes focus, so
            // the dialog does not end up hidden behind them.
            if (hider.Visibility == Visibility.Visible)
            {
                hider.Topmost = true;
                if (toolWindow != null)
                {
                    toolWindow.Topmost = true;
                    toolWindow.Focus();
                }
            }
        }

        /// <summary>
        /// btnManageWorkItems_Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnManageWorkItems_Click(object sender, RoutedEventArgs e)
        {
            // Opens the work item list for the selected source project; the main window is
            // disabled as well as covered until the dialog closes.
            WorkItemsList form = new WorkItemsList(SourceStore.Projects[SourceProjectType.Name], hider);
            ObscureMainWindow(form);
            this.IsEnabled = false;
            form.ShowDialog();
            this.IsEnabled = true;
            UnobscureMainWindow();
        }
    }
}
