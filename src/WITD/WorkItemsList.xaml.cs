/*
 * Shows a project's work items in a grid, filtered by work item types picked in a check-box
 * drop-down, and permanently destroys the rows the user selects by running an external command.
 * Long steps run on one BackgroundWorker that is rebuilt for each operation:
 * SetWorkerForRefreshList wires DoRefresh, SetWorkerForDestroy wires BGDeleteWorkItems, and both
 * share the progress and completion handlers. Progress reports disable the buttons and show the
 * wait cursor. Completion rebinds the grid to the rebuilt WorkItems collection, updates the count
 * and enables the buttons again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.ComponentModel;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.Client;
using System.Collections.Generic;
using Galdevel.TeamFoundation.WorkItemQuery.Admin;
using QueryItem = Microsoft.TeamFoundation.WorkItemTracking.Client.QueryItem;
using System.Collections.ObjectModel;
using System.Threading;
using System.Collections;

namespace WITD
{
	/// <summary>
	/// Interaction logic for WorkItemsList.xaml
	/// </summary>
	public partial class WorkItemsList : Window
	{
		Project CurrentProject=null;
		WorkItemTypeDef WIManager;
		ObservableCollection<CheckedListItem<WItem>> WorkItems;
	
		AutoResetEvent WorkerSync = new AutoResetEvent(false);
		/// <summary>
		/// Waited on for at most 250 ms between the destroy command and the cache sync.
		/// </summary>
		AutoResetEvent ProgressWait = new AutoResetEvent(false);
		private BackgroundWorker ProgressWorker;
		
		bool _didRename = false;
		bool _didDestroy = false;
		ArrayList _workItemIds = new ArrayList();
		
		public bool DidRename
		{
			get {return _didRename; }
		}

		public bool DidDestroy
		{
			get {return _didDestroy;}
		}

		
		public WorkItemsList(Project project, Window parent)
		{
			InitializeComponent();
			
			// Must come before PopulateWorkItems, which calls ReportProgress; a worker without
			// WorkerReportsProgress set would throw there.
			SetWorkerForRefreshList();
			Owner = parent;
			
			CurrentProject = project;
			Title += CurrentProject.Name;

			WIManager = new WorkItemTypeDef();

			// "All" is the same value the check handlers produce when every type is checked.
			Filter = "All";
			PopulateWorkItems();
			dgWorkItems.ItemsSource = WorkItems;
			
			lblWICount.Content = "Work item count: " + dgWorkItems.Items.Count.ToString();
			
			lblWITDFilter.Text = Filter;
			PopulateWITDs(new ProjectType(project));
		
			// Populating raised ProgressChanged, which disabled the buttons and set the wait
			// cursor, so both are reset here.
			this.Cursor = Cursors.Arrow;
			Buttons(true);
		}

		private void SetWorkerForDestroy()
		{
			// A fresh worker each time keeps the refresh handler from also running during a
			// destroy.
			ProgressWorker = new BackgroundWorker();
			ProgressWorker.DoWork += BGDeleteWorkItems;
			ProgressWorker.RunWorkerCompleted += ProgressWorker_RunWorkerCompleted;
			ProgressWorker.WorkerReportsProgress = true;
			ProgressWorker.ProgressChanged += ProgressWorker_ProgressChanged;
			ProgressWorker.WorkerSupportsCancellation = true;
		}
		
		private void SetWorkerForRefreshList()
		{
			ProgressWorker = new BackgroundWorker();
			ProgressWorker.DoWork += DoRefresh;
			ProgressWorker.RunWorkerCompleted += ProgressWorker_RunWorkerCompleted;
			ProgressWorker.WorkerReportsProgress = true;
			ProgressWorker.ProgressChanged += ProgressWorker_ProgressChanged;
			ProgressWorker.WorkerSupportsCancellation = true;
		}
		
		/// <summary>
		/// Running count passed as the percent value of each report; each operation restarts it at
		/// zero.
		/// </summary>
		private int Progress = 0;
		
		private void DoRefresh(object sender, DoWorkEventArgs e)
		{
			Progress = 0;
			
			// Runs on the worker thread; the grid is rebound to the new collection only in
			// RunWorkerCompleted.
			PopulateWorkItems();
		}
		
		private void BGDeleteWorkItems(object sender, DoWorkEventArgs e)
		{
			Progress = 0;
			
			ArrayList itemIds = e.Argument as ArrayList;
			
			// Answering No ends the work with nothing destroyed; completion still re-enables the
			// buttons.
			if (MessageBox.Show("Are you certain you want to permanently destroy the selected work items? " + Environment.NewLine 
			                    + "You will not be able to recover them or stop the destruction after it starts.",
			                    "Destroy Work Items", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
			{
				// clean up the id array
				for (int i = 0; i < itemIds.Count; i++)
					if (itemIds[i] == null)
						itemIds.RemoveAt(i);
				
				string ids = "";
				
				// Builds a comma list for the command. For example, ids 12 and 15 give "12,15,",
				// which becomes "12,15" once the trailing comma is trimmed.
				foreach (int id in itemIds)
				{
					ids+= id.ToString().Trim() + ",";
				}
				ids = ids.TrimEnd(new char[]{','});
				ProgressWorker.ReportProgress(Progress=Progress + 1, "Destroying work items " + ids);
				DestroySelected(ids);
				
				ProgressWait.WaitOne(250);
				// The store cache is refreshed before reloading, so the destroyed items drop out
				// of the list.
				Sync();
				PopulateWorkItems();
			}
		}
		
		void ProgressWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// A step that threw in DoWork (the sync, for one) is shown here.
			if (e.Error != null)
				MessageBox.Show("Error: " + e.Error.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			dgWorkItems.ItemsSource = WorkItems;
			lblWICount.Content = "Work item count: " + dgWorkItems.Items.Count.ToString();
			
			// Undoes the Topmost = false that is set when a destroy starts.
			Topmost = true;
			Buttons(true);
			
			this.Cursor = Cursors.Arrow;
			
		}
		
		void ProgressWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			lblStatus.Text = e.UserState as string;
			Buttons(false);
			this.Cursor = Cursors.Wait;
		}	
		
		
		private void PopulateWorkItems()
		{
			try
			{
				ProgressWorker.ReportProgress(Progress=Progress + 1, "Getting work items...");
				// A new collection replaces the old one instead of clearing it. On an error,
				// whatever was added before it stays, and the error is shown.
				WorkItems = new ObservableCollection<CheckedListItem<WItem>>();
				foreach (WorkItem item in WorkItemTypeDef.GetAllWorkItems(CurrentProject, CurrentProject.Store, Filter))
				{
					// Rows start unchecked; destroy acts on the grid selection, not on this flag.
					CheckedListItem<WItem> listItem = new CheckedListItem<WItem>(new WItem(item), false);
					WorkItems.Add(listItem);
				}
				ProgressWorker.ReportProgress(Progress=Progress + 1, "");
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
		
		private void DestroySelectedWorkItems()
		{
			this.Cursor = Cursors.Wait;
			Topmost = false;
			
			ProgressWorker.RunWorkerAsync(GetSelectedIds());
		}
		
		private ArrayList GetSelectedIds()
		{
			ArrayList ids = new ArrayList();
			
			// Reads the grid's selected rows, so check boxes play no part in which items are
			// destroyed.
			foreach (CheckedListItem<WItem> item in dgWorkItems.SelectedItems)
				ids.Add(item.Item.Id);
			
			return ids;
		}
		
		private void DestroySelected(string ids)
		{
			try
			{
				TfsUtility uty = new TfsUtility();
					            	
				// Quotes are stripped from the URI so it stays inside the quoted /collection
				// argument. All ids go in one call, for example " destroywi /collection:"..."
				// /id:12,15 /noprompt".
				string cmds = string.Format(" destroywi /collection:\"{0}\" /id:{1} /noprompt", 
				                             CurrentProject.Store.TeamProjectCollection.Uri.ToString().Replace("\"", ""),
				                             ids);
				// we can't limit this to one work item at a time because relationships block the work items from being deleted
				
				uty.RunProcess(uty.WitCommandName, cmds);
			}
			catch (Exception ex)
			{
				// Percent 0 with the message shows the failure in the status text before the
				// dialog opens.
				ProgressWorker.ReportProgress(0, "Error: " + ex.Message);
				MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}	
		}
		
		/// <summary>
		/// Remove work item links to work items to delete
		/// </summary>
		private void RemoveLinks(ArrayList ids)
		{
			// Loads each item by id from the current store and removes its links one by one.
			foreach (int id in ids)
			{
				WorkItem DestroyWI = CurrentProject.Store.GetWorkItem(id);

				foreach (WorkItemLink link in DestroyWI.WorkItemLinks)
				{
					DestroyWI.WorkItemLinks.Remove(link);
				}
			}
		}
		
		private void UpDateStatus(string status)
		{
			lblStatus.Text = status;
		}

		private void ClearStatus()
		{
			lblStatus.Text = "";
		}
		
		private void PopulateWITDs(ProjectType project)
		{
			cboWITD.Items.Clear();
			
			foreach (WorkItemType wit in project.WitTypeCollection)
			{
				// Every type starts checked, matching the initial "All" filter.
				CheckedListItem<WorkItemType> listItem = new CheckedListItem<WorkItemType>(wit, true);
				cboWITD.Items.Add(listItem);
			}
			// Sorts on the Name of the wrapped type through the property path Item.Name.
			cboWITD.Items.SortDescriptions.Add(new SortDescription("Item.Name", ListSortDirection.Ascending));
		}
		
		private void btnDestroy_Click(object sender, RoutedEventArgs e)
		{
			// With no rows selected the click does nothing.
			if (dgWorkItems.SelectedItems.Count > 0)
			{
				Buttons(false);
				this.Cursor = Cursors.Wait;

				SetWorkerForDestroy();
				// RunWorkerAsync returns at once; the buttons stay disabled until RunWorkerCompleted,
				// so no other click replaces the worker while the confirmation is open.
				DestroySelectedWorkItems();
			}
		}
		
		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
		
		private void WorkItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			lblSelectedCount.Content = dgWorkItems.SelectedItems.Count.ToString() + " selected work items";
		}
		
		private void Buttons(bool enable)
		{
			btnClose.IsEnabled = enable;
			btnDestroy.IsEnabled = enable;
			btnRebuildcache.IsEnabled = enable;
			btnRefresh.IsEnabled = enable;
			btnRefreshFilter.IsEnabled = enable;
		}

		
		private void SyncReconnect()
		{
			AutoResetEvent sync = new AutoResetEvent(false);
			CurrentProject.Store.RefreshCache();
			// The local event is never signalled, so this is a fixed five-second pause after
			// RefreshCache.
			sync.WaitOne(5000);
			// A failed sync rebuilds the connection and replaces CurrentProject with the project
			// from the new store.
			if (!CurrentProject.Store.SyncToCache())
				Reconnect(CurrentProject);
		}
		
		private void Sync()
		{
			AutoResetEvent sync = new AutoResetEvent(false);
			
			CurrentProject.Store.RefreshCache();
			sync.WaitOne(5000);
			
			CurrentProject.Store.SyncToCache();
		}
		
		private void Reconnect(Project project)
		{
			// Opens a new collection connection from the same URI and looks the project up by
			// name, so later calls use the new store.
			TfsTeamProjectCollection tpc = new TfsTeamProjectCollection(project.Store.TeamProjectCollection.Uri);
			tpc.EnsureAuthenticated();
			WorkItemStore wits = (WorkItemStore)tpc.GetService(typeof(WorkItemStore));
			CurrentProject = wits.Projects[project.Name];

		}
			
		private void btnRefresh_Click(object sender, RoutedEventArgs e)
		{	
			// Only syncs the cache; the grid is reloaded by the filter refresh or after a destroy.
			SyncReconnect();
		}
		
		private void btnRebuildcache_Click(object sender, RoutedEventArgs e)
		{
            WIManager.Refresh(CurrentProject.Store.TeamProjectCollection.Uri.ToString());
		}
		
		string Filter = "";
		
		/// <summary>
		/// Rebuilds Filter from the checked types. For example, Bug and Task checked out of three
		/// give "Bug,Task," and the label "Bug,Task". All checked give "All", and none checked give
		/// an empty filter. With no types loaded, Filter is left empty and the label unchanged.
		/// </summary>
		private void Chk_Checked(object sender, RoutedEventArgs e)
		{
			bool AllChecked = true;
			Filter = "";
			if (!cboWITD.HasItems)
				return;
			
			foreach (CheckedListItem<WorkItemType> wit in cboWITD.Items)
			{
				if (wit.IsChecked)
					Filter+= wit.Item.Name + ",";
				else
					AllChecked = false;
			}
			if (AllChecked)
				Filter = "All";
			
			lblWITDFilter.Text = Filter.Trim().TrimEnd(new char[]{','});
		}
		
		/// <summary>
		/// Same rebuild as Chk_Checked, run on a click.
		/// </summary>
		private void chk_Click(object sender, RoutedEventArgs e)
		{
			bool AllChecked = true;
			Filter = "";
			if (!cboWITD.HasItems)
				return;
			
			foreach (CheckedListItem<WorkItemType> wit in cboWITD.Items)
			{
				if (wit.IsChecked)
					Filter+= wit.Item.Name + ",";
				else
					AllChecked = false;
			}
			if (AllChecked)
				Filter = "All";
			
			lblWITDFilter.Text = Filter.Trim().TrimEnd(new char[]{','});
		}
		
		/// <summary>
		/// Same rebuild as Chk_Checked, run when a box is unchecked.
		/// </summary>
		private void Chk_Unchecked(object sender, RoutedEventArgs e)
		{
			bool AllChecked = true;
			Filter = "";
			if (!cboWITD.HasItems)
				return;
			
			foreach (CheckedListItem<WorkItemType> wit in cboWITD.Items)
			{
				if (wit.IsChecked)
					Filter+= wit.Item.Name + ",";
				else
					AllChecked = false;
			}
			if (AllChecked)
				Filter = "All";
			
			lblWITDFilter.Text = Filter.Trim().TrimEnd(new char[]{','});
		}
		
		private void btnRefreshFilter_Click(object sender, RoutedEventArgs e)
		{
			SetWorkerForRefreshList();
			
			// The buttons stay enabled until the worker's first progress report disables them.
			this.Cursor = Cursors.Wait;
			ProgressWorker.RunWorkerAsync();
		}
		
		private void cboWITD_MouseEnter(object sender, MouseEventArgs e)
		{
			// Opens the type list on hover.
			cboWITD.IsDropDownOpen = true;
		}
		
		private void cboWITD_MouseMove(object sender, MouseEventArgs e)
		{
			ComboBox cbo = (ComboBox)sender;
			// The popup part is looked up from the combo box template by name.
			System.Windows.Controls.Primitives.Popup popup = (System.Windows.Controls.Primitives.Popup)cbo.Template.FindName("PART_Popup", cbo);

			// close the drop down when the mouse moves away from it
			if (cbo.IsDropDownOpen && !popup.IsMouseOver && cbo.IsMouseDirectlyOver)
			{
				cbo.IsDropDownOpen = false;
			}

		}
	}

	/// <summary>
	/// Snapshot of a work item's display fields for the grid, taken once at construction; it does
	/// not track later changes.
	/// </summary>
	public class WItem
	{
		string _id;
		int id;
		string _title;
		string _state;
		string _workItemType;
		string _lastUpdate;
		string _assignedTo;

		public WItem(WorkItem wi)
		{
			_id = wi.Id.ToString();
			id = wi.Id;
			_title = wi.Title;
			_state = wi.State;
			// Short date and time in the current culture.
			_lastUpdate = wi.ChangedDate.ToShortDateString() + " " + wi.ChangedDate.ToShortTimeString();
			_workItemType = wi.Type.Name;
			// An unassigned item has no value here, which Convert.ToString reads as "".
			_assignedTo = Convert.ToString(wi.Fields["Assigned To"].Value);

		}

		public string Assigned 
		{
			get { return _assignedTo; }
		}

		public int Id
		{
			get { return id; }
		}

		public string WorkItemType
		{
			get { return _workItemType; }
		}

		/// <summary>
		/// Text form of the same id that Id returns as a number.
		/// </summary>
		public string ID
		{
			get	{return _id;}
		}

		public string Title
		{
			get	{return _title;}
		}

		public string State
		{
			get	{return _state;}
		}

		public string LastUpdate
		{
			get	{return _lastUpdate;}
		}
	}

}
