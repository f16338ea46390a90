/*
 * Buffers progress and error lines from an import and writes them to a timestamped log file beside
 * the application. Log hands an ImportProgress to a pool thread, where DoLog formats it and adds
 * it to a shared list unless an identical line is already there. CleanupLog later writes the list,
 * closes the file and empties the buffer. CreateLogFile must run first, because DoLog buffers
 * nothing while no file is open. SelectLog lets the user pick a log and shows its text in a
 * viewer.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace WITD
{
	/// <summary>
	/// Logging class
	/// </summary>
	class Logging
	{
		/// <summary>
		/// Pending lines. DoLog, Add and CleanupLog each lock on this list when they use it.
		/// </summary>
		ArrayList _results = new ArrayList();

		public ArrayList Results
		{
			get { return _results; }
		}

		private const string LogName = "WIT_Import_";

		/// <summary>
		/// Placeholders follow the argument order DoLog passes to a format string: {0} time, {1}
		/// status, {2} source project, {3} current project, {4} work item type.
		/// </summary>
		private const string LogEntry = "{0} : {1} WITD [ {4} ] from source project [ {2} ] to target project [ {3} ]";
		
		//  0- exception
		//  1- log entry		
		private const string ErrorEntry = "Exception: {0}\n\n - While performing step: {1}";

		private string _logFileName;

		public void CreateLogFile()
		{
			// Slashes in the date become dashes, and colons and dots in the time become
			// underscores, so the name holds no path separators. An existing file with the same
			// name is overwritten.
			_logFileName = LogName + DateTime.Now.ToShortDateString().Replace("/", "-") + "_" + DateTime.Now.ToLongTimeString().Replace(":", "_").Replace(".", "_") + ".log";
			LogFile = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _logFileName), false);
			LogFile.WriteLine("Log created at " + System.DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + LogFile.NewLine);
		}

		public void CleanupLog()
		{
			if (LogFile != null)
			{
				// Buffered entries are written before closing, so anything queued after this point
				// goes into a fresh buffer.
				// DoLog adds on pool threads, so the buffer is locked while it is written and cleared.
				lock (_results)
				{
					WriteLog(_results);
					LogFile.Flush();
					LogFile.Close();
					// Clearing the writer makes the next WriteLog open a new file.
					LogFile = null;
					_results.Clear();
				}
			}
		}

		public void Add(string entry)
		{
			if (_results != null)
				lock (_results)
					_results.Add(entry);
		}

		StreamWriter LogFile = null;

		public void Log(object state)
		{
			// The cast runs on the calling thread, so a state that is not an ImportProgress throws
			// here rather than on the pool thread.
			ThreadPool.QueueUserWorkItem(DoLog, (ImportProgress)state);
		}

		public void DoLog(object state)
		{
			ImportProgress progress = (ImportProgress)state;

			if (!progress.UseLog)
				return;
		
			DateTime now = DateTime.Now;
			string entry;
			if (LogFile != null)
			{
				if (!progress.HasErrors)
				{
					if (progress.StatusText == "Done")
					{
						entry = progress.StatusText;
					}
					else
					{
						entry = string.Format(progress.FormatString,
						                      now.ToShortTimeString(),
						                      progress.StatusText,
						                      progress.SourceProject,
						                      progress.CurrentProject,
						                      progress.CurrentWIT,
						                      progress.SourceCollection,
						                      progress.TargetCollection);
						
					}

				}
				else
				{
					Exception currentEx;
					// A missing exception is replaced by a generic one, which is also stored back
					// on the progress object.
					if (progress.CurrentError == null)
					{
						progress.CurrentError = currentEx = new Exception("Error");
					}
					else
						currentEx = progress.CurrentError;
					
					entry = string.Format(ErrorEntry,
					                      currentEx.Message,
					                      string.Format(progress.FormatString,
					                                    now.ToShortTimeString(),
					                                    progress.StatusText,
					                                    progress.SourceProject,
					                                    progress.CurrentProject,
					                                    progress.CurrentWIT,
					                                    progress.SourceCollection,
					                                    progress.TargetCollection));
				}
				// An entry identical to one already buffered is dropped, so a repeated step at the
				// same minute is logged once. Pool threads and CleanupLog share the buffer.
				lock (_results)
				{
					if (_results.Count > 0)
					{
						if (!_results.Contains(entry))
							_results.Add(entry);
					}
					else
						_results.Add(entry);
				}
			}

		}

		public void WriteLog(ArrayList results)
		{
			if (results != null && results.Count > 0)
			{
				// Opens a new file when none is open. CleanupLog calls this while holding the
				// buffer lock.
				if (LogFile == null || LogFile.BaseStream == null)
					CreateLogFile();

				foreach (string s in results)
					LogFile.WriteLine(s);
			}
		}

		public void SelectLog()
		{
			OpenFileDialog dialog = new OpenFileDialog();

			dialog.DefaultExt = "log";
			dialog.Filter = "Log files (*.log)|*.log|All files (*.*)|*.*";
			dialog.InitialDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
			dialog.RestoreDirectory = true;
			dialog.Title = "Open log file";

			DialogResult dialogResult = dialog.ShowDialog();

			if (dialogResult == DialogResult.OK)
			{
				if (File.Exists(dialog.FileName))
				{
					LogViewer viewer = new LogViewer();
					StreamReader sr = File.OpenText(dialog.FileName);
					viewer.txtLogContents.Text = sr.ReadToEnd();
					sr.Close();
					// An empty file still opens the viewer, with a notice in place of content.
					if (string.IsNullOrEmpty(viewer.txtLogContents.Text))
						viewer.txtLogContents.Text = "Log file is empty";
					
					viewer.ShowDialog();
				}
			}
		}
	}
}
