/*
 * Holds the settings for one copy job between a source and a target team project collection. It
 * records which kinds of artifact to include (queries, iterations, work item type definitions,
 * global lists, categories and link types), the source project, the target projects and the work
 * item types to import. It also keeps the two work item stores, the two collection strings and an
 * operation count. Every property only reads or writes its backing field with no checks. The
 * constructor stores its fifteen arguments as given, and any of them can be replaced later through
 * the properties.
 */
using System.Collections;
using System.Windows;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using WITSync;

namespace WITD
{
    /// <summary>
    /// Carries no behaviour of its own; a caller fills it once through the constructor and reads or
    /// changes values through the properties.
    /// </summary>
    public class CustomWork
    {
        //Variables
        private bool _useLog = false;
        /// <summary>
        /// The false and 0 initializers on these fields never survive construction, because the
        /// only constructor assigns every one of the fifteen fields.
        /// </summary>
        private bool _includeCategories = false;
        private bool _includeLinkTypes = false;
        private string _sourceProject;
        /// <summary>
        /// Untyped list held by reference, so items the caller adds or removes after construction
        /// are visible here too.
        /// </summary>
        private ArrayList _targetProjects;
        private ArrayList _witsToImport;
        /// <summary>
        /// Source and target stores are independent objects; nothing here checks that they differ
        /// or that either is connected.
        /// </summary>
        private WorkItemStore _sourceStore;
        private WorkItemStore _targetStore;
        private string _sourceCollection;
        private string _targetCollection;
        /// <summary>
        /// Plain stored number; it is not derived from the other settings and is not updated when
        /// settings change.
        /// </summary>
        private int _numberOfOperations = 0;
        private WITDCopyOptions _witOptions;
        private GlobalListCopyOptions _globalListOptions;
        private QueryCopyOptions _queryOptions;
        private IterationCopyOptions _iterationOptions;

        /// <summary>
        /// The four option objects are stored by reference and the setters accept null, so a caller
        /// must not assume any option object is present.
        /// </summary>
        public GlobalListCopyOptions GlobalList
        {
            get
            {
                return _globalListOptions;
            }
            set
            {
                _globalListOptions = value;
            }
        }

        public QueryCopyOptions Queries
        {
            get
            {
                return _queryOptions;
            }
            set
            {
                _queryOptions = value;
            }
        }

        public IterationCopyOptions Iterations
        {
            get
            {
                return _iterationOptions;
            }
            set
            {
                _iterationOptions = value;
            }
        }

        public WITDCopyOptions WITDs
        {
            get
            {
                return _witOptions;
            }
            set
            {
                _witOptions = value;
            }
        }

        //Get or set whether to copy categories
        public bool IncludeCategories
        {
            get
            {
                return _includeCategories;
            }
            set
            {
                _includeCategories = value;
            }
        }

        //Get or set whether to copy link types
        public bool IncludeLinkTypes
        {
            get
            {
                return _includeLinkTypes;
            }
            set
            {
                _includeLinkTypes = value;
            }
        }

        //total number of ops
        public int NumberOfOperations
        {
            get
            {
                return _numberOfOperations;
            }
            set
            {
                _numberOfOperations = value;
            }
        }

        //Get or set the source project name
        public string SourceProject
        {
            get
            {
                return _sourceProject;
            }
            set
            {
                _sourceProject = value;
            }
        }

        //Get or set the source project uri
        public string SourceCollection
        {
            get
            {
                return _sourceCollection;
            }
            set
            {
                _sourceCollection = value;
            }
        }

        //Get or set the target project uri
        public string TargetCollection
        {
            get
            {
                return _targetCollection;
            }
            set
            {
                _targetCollection = value;
            }
        }

        //Get or set the source WorkItemStore
        public WorkItemStore SourceStore
        {
            get
            {
                return _sourceStore;
            }
            set
            {
                _sourceStore = value;
            }
        }

        //Get or set the target WorkItemStore
        public WorkItemStore TargetStore
        {
            get
            {
                return _targetStore;
            }
            set
            {
                _targetStore = value;
            }
        }

        //Indicates whether a log is used
        public bool UseLog
        {
            get
            {
                return _useLog;
            }
            set
            {
                _useLog = value;
            }
        }

        //Get or set witsToCopy
        public ArrayList WitsToImport
        {
            // Returns the same ArrayList instance that was passed in, not a copy.
            get
            {
                return _witsToImport;
            }
            set
            {
                _witsToImport = value;
            }
        }

        //Get or set targetproject
        public ArrayList TargetProjects
        {
            get
            {
                return _targetProjects;
            }
            set
            {
                _targetProjects = value;
            }
        }

        /// <summary>
        /// Several neighbouring parameters share a type (three bools, two ArrayLists, two
        /// WorkItemStores, two collection strings), so swapping arguments at a call site still
        /// compiles but stores the values in the wrong fields.
        /// </summary>
        public CustomWork(bool newIncludeCategories, bool newIncludeLinkTypes, bool newUseLog, QueryCopyOptions newQueries, IterationCopyOptions newIterations, WITDCopyOptions newWITDs, GlobalListCopyOptions newGlobalLists, string newSourceProject, ArrayList newTargetProjects, ArrayList newWITsToImport, WorkItemStore newSourceStore, WorkItemStore newTargetStore, string newSourceCollection, string newTargetCollection, int newNumberOfOperations)
        {
            _useLog = newUseLog;
            _queryOptions = newQueries;
            _iterationOptions = newIterations;
            _witOptions = newWITDs;
            _globalListOptions = newGlobalLists;
            _includeCategories = newIncludeCategories;
            _includeLinkTypes = newIncludeLinkTypes;
            _sourceProject = newSourceProject;
            _targetProjects = newTargetProjects;
            // Assigning through the property has the same effect as assigning the field, because
            // each setter only stores the value.
            this.WitsToImport = newWITsToImport;
            this.SourceStore = newSourceStore;
            this.TargetStore = newTargetStore;
            this.TargetCollection = newTargetCollection;
            // Target is assigned before source here, the reverse of the parameter order; the order
            // has no effect because the setters are independent.
            this.SourceCollection = newSourceCollection;
            this.NumberOfOperations = newNumberOfOperations;
        }
    }
}
