// Stand-in for the TFS client API: the file store behind the stand-in server. Each team project
// collection is one XML file, <name>.xml, in the folder named by TFS_STANDIN_DATA. Both the client
// stand-in and the witadmin stand-in change a file only through Change, a read-modify-write under
// an exclusive lock on the file, so neither writes an older copy over the other's change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.StandIn
{
    /// <summary>
    /// The collection files of the stand-in server. File format (see README):
    /// Collection(name, nextId = the id the next new work item gets) / GLOBALLISTS / GLOBALLIST(name) / LISTITEM(value);
    /// Collection / LinkTypes / LinkType(ReferenceName, ForwardName, ReverseName, Topology);
    /// Collection / Project(name, id = GUID, templateName) holding
    /// WORKITEMTYPES / WORKITEMTYPE (a type definition as witd:WITD holds it: FIELDS / FIELD(name,
    /// refname, type) with REQUIRED and ALLOWEDVALUES (LISTITEM value, GLOBALLIST name) rules,
    /// WORKFLOW / STATES / STATE(value) and TRANSITIONS, where the TRANSITION from "" gives a new
    /// item's state and DEFAULTREASON; the system fields ID, Rev, Work Item Type, Team Project,
    /// Changed Date, Title, State, Reason, Assigned To, Area Path, Iteration Path, Description and
    /// History belong to every type),
    /// CATEGORIES / CATEGORY(refname, name) / DEFAULTWORKITEMTYPE(name), WORKITEMTYPE(name),
    /// Queries / Folder(name) (Team Queries, My Queries; folders nest) / Query(name, text = WIQL),
    /// Areas / Node(name) and Iterations / Node(name), nested for child nodes (paths such as
    /// Alpha\Iteration 1\Sprint 1; node URIs derive from the project id and the path), and
    /// WorkItems / WorkItem(id, type, changed, rev) / Field(refname, text = value),
    /// Link(type = link type reference name, target = work item id).
    /// </summary>
    public static class CollectionFiles
    {
        public const string DataFolderVariable = "TFS_STANDIN_DATA";

        public static string DataFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable(DataFolderVariable);
                if (string.IsNullOrEmpty(folder))
                    throw new InvalidOperationException("The environment variable " + DataFolderVariable + " does not name the stand-in server's data folder.");
                return folder;
            }
        }

        /// <summary>The collection name is the last segment of its URI.</summary>
        public static string NameFromUri(Uri uri)
        {
            return uri.AbsolutePath.TrimEnd('/').Split('/').Last();
        }

        public static string PathFor(string collectionName)
        {
            return Path.Combine(DataFolder, collectionName + ".xml");
        }

        public static bool Exists(string collectionName)
        {
            return !string.IsNullOrEmpty(collectionName) && File.Exists(PathFor(collectionName));
        }

        public static IEnumerable<string> Names()
        {
            if (!Directory.Exists(DataFolder))
                throw new DirectoryNotFoundException("The folder " + DataFolder + " that the environment variable " + DataFolderVariable + " names does not exist.");
            return Directory.GetFiles(DataFolder, "*.xml").Select(f => Path.GetFileNameWithoutExtension(f)).OrderBy(n => n);
        }

        /// <summary>Reads the current state of the collection.</summary>
        public static XDocument Load(string collectionName)
        {
            if (!Exists(collectionName))
                throw new InvalidOperationException("TF31002: Unable to connect to team project collection " + collectionName + ".");
            using (FileStream stream = Open(collectionName))
                return XDocument.Load(stream);
        }

        /// <summary>
        /// Reads the current file, applies change and writes the result back while holding the file
        /// exclusively. When change throws, the file is left as it was. Returns the new state.
        /// </summary>
        public static XDocument Change(string collectionName, Action<XDocument> change)
        {
            if (!Exists(collectionName))
                throw new InvalidOperationException("TF31002: Unable to connect to team project collection " + collectionName + ".");
            using (FileStream stream = Open(collectionName))
            {
                XDocument doc = XDocument.Load(stream);
                change(doc);
                stream.SetLength(0);
                doc.Save(stream);
                return doc;
            }
        }

        private static FileStream Open(string collectionName)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return new FileStream(PathFor(collectionName), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (attempt < 200)
                {
                    // Another process holds the file; wait for its change to finish.
                    Thread.Sleep(25);
                }
            }
        }
    }
}
