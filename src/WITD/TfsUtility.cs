/*
 * Helpers for Team Foundation tooling. They locate the witadmin executable, run a command line as
 * a hidden child process and return its exit code, connect to a project collection to get its
 * WorkItemStore, and compare two collections. RunProcess and the ErrorDataReceived handler share
 * _errorMessage, which ends up holding the last non-empty line the process wrote to standard
 * error. The constructor runs the file search once and keeps its result in witCommandName, so
 * WitAdminFound reflects whether witadmin.exe was located.
 */
using System;
using System.Linq;
using System.Diagnostics;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation;
using System.Security.Permissions;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace WITD
{
    public class TfsUtility
    {
        Process WitCommand;

        private string witCommandName = "witadmin";
        private string _errorMessage;
        private Logging Logger = new Logging();

        public TfsUtility()
        {
            WitCommand = new Process();
            WitCommand.ErrorDataReceived += new DataReceivedEventHandler(ProcessError);
            // Replaces the default name with a full path, or with an empty string when the file is
            // not found.
            witCommandName = FindFile(witCommandName);
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
        }

        public string WitCommandName
        {
            get { return witCommandName; }
        }

        public bool WitAdminFound
        {
            get { return (! string.IsNullOrEmpty(witCommandName)); }
        }

        /// <summary>
        /// The collection stays open for the returned store, which depends on that connection; it
        /// is disposed only when connecting fails. When noPrompt is true, no credential UI is used.
        /// </summary>
        public static WorkItemStore GetWorkItemStore(string tfsName, bool noPrompt)
        {
            TfsTeamProjectCollection tfs = null;
            try
            {
                ICredentialsProvider cred = null;
                if (!noPrompt)
                {
                    cred = new UICredentialsProvider();
                }
                tfs = new TfsTeamProjectCollection(TfsTeamProjectCollection.GetFullyQualifiedUriForName(tfsName), cred);
                // Forcing authentication here makes connection and credential failures surface
                // inside the try, where the collection is disposed before the exception is
                // rethrown unchanged.
                tfs.EnsureAuthenticated();
                return tfs.GetService<WorkItemStore>();
            }
            catch
            {
                if (tfs != null)
                {
                    tfs.Dispose();
                }
                throw;
            }
        }

       /// <summary>
       /// Each run uses a fresh Process with its own error handler and blocks until the child
       /// exits. ErrorMessage is reset first, so it only reflects this run.
       /// </summary>
       public int RunProcess(string command, string commandLine)
       {
            _errorMessage = "";
            
            WitCommand = new Process();
            WitCommand.ErrorDataReceived += new DataReceivedEventHandler(ProcessError);
            WitCommand.Refresh();

            WitCommand.StartInfo = new ProcessStartInfo(command, commandLine);
            // UseShellExecute must be false for standard error redirection to be allowed.
            WitCommand.StartInfo.UseShellExecute = false;

            WitCommand.StartInfo.RedirectStandardError = true;
            WitCommand.EnableRaisingEvents = true;

            WitCommand.StartInfo.CreateNoWindow = true;


            WitCommand.Start();

            // Starts asynchronous line reads that call ProcessError; WaitForExit with no timeout
            // also waits until the redirected stream has been drained.
            WitCommand.BeginErrorReadLine();

            WitCommand.WaitForExit();

            // ExitCode must be read before Dispose releases the process.
            int exitCode = WitCommand.ExitCode;
            WitCommand.Dispose();
            return exitCode;
       }

        /// <summary>
        /// Keeps only the last non-empty line; for example, lines "a", "" and "b" leave "b".
        /// </summary>
        private void ProcessError(object sendingProcess, DataReceivedEventArgs errLine)
        {
            if (! string.IsNullOrEmpty(errLine.Data))
            {
                _errorMessage = errLine.Data;
            }
        }

        /// <summary>
        /// Scans every fixed drive for witadmin.exe in the Visual Studio 10.0 IDE folder under
        /// Program Files, then under Program Files (x86), and returns the first path found.
        /// DriveInfo.ToString gives a root such as C:\, so the concatenation forms a full path.
        /// </summary>
        public string FindFile(string fileName)
        {
            foreach (DriveInfo di in DriveInfo.GetDrives())
            { 
                if ( (di.DriveType == DriveType.Fixed) && Directory.Exists(di.ToString() + @"Program Files\Microsoft Visual Studio 10.0\Common7\IDE") )
                {
                    string[] files = Directory.GetFiles(di.ToString() + @"Program Files\Microsoft Visual Studio 10.0\Common7\IDE", "witadmin.exe");

                    if (files.Length > 0)
                    {        
                        foreach (string file in files)
                        {
                            if (file.ToUpper().Contains("WITADMIN.EXE"))
                            {
                                return file;
                            }
                        }
                    }
                }
            }  

            // Didn't find it in the 'Program Files' directory, try 'Program Files (x86)'.
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                if ( (di.DriveType == DriveType.Fixed) && Directory.Exists(di.ToString() + @"Program Files (x86)\Microsoft Visual Studio 10.0\Common7\IDE") ) 
                {
                        string[] files = Directory.GetFiles(di.ToString() + @"Program Files (x86)\Microsoft Visual Studio 10.0\Common7\IDE", "witadmin.exe");
                        foreach (string file in files)
                        {
                            if (file.ToUpper().Contains("WITADMIN.EXE"))
                            {
                                return file;
                            }
                        }
                }
            }  

            return string.Empty;
        }     

        public bool CollectionsDifferent(TfsTeamProjectCollection source, TfsTeamProjectCollection target)
        {
            // A missing collection counts as different; otherwise the two URIs are compared as
            // strings.
            return ((source == null) || (target == null) || (source.Uri.ToString() != target.Uri.ToString()));
        }
    }
}
