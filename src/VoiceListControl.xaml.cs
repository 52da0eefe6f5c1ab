/*
 * Shows voice-mail items in a ListView, sorted newest first, and animates them with three
 * DispatcherTimers: counting duration up while recording, down while playing, and blinking a sent
 * status while emailing. A FileSystemWatcher reports renames and deletions of voice files, which
 * are passed to the UI thread to reload the list; userTriggeredDeleteAction makes the reload after
 * the control's own delete or rename be skipped once. The host drives the Start and Stop timer
 * pairs, can lock the selection, and receives PlayVoiceMailItemRequest on Enter or a double-click.
 * File names are renamed in place through each row's text box.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TalkMail;

namespace TalkMail
{
	/// <summary>
	/// Interaction logic for VoiceListControl.xaml
	/// </summary>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
	public partial class VoiceListControl : UserControl
	{
		/// <summary>
		/// Raised on Enter over a row or a double-click outside a text box, asking the host to play
		/// the selected item.
		/// </summary>
		public delegate void PlayVoiceMailItemHandler();
		public event PlayVoiceMailItemHandler PlayVoiceMailItemRequest;

		public delegate void CallBackToUIThread(FileSystemEventArgs e);

		ObservableCollection<VoiceMailItem> voiceList;

		DispatcherTimer recordTimer;
		DispatcherTimer playTimer;
		DispatcherTimer emailSendingTimer;

		/// <summary>
		/// The item the timers and delete act on; it follows the list selection unless the
		/// selection is locked or a recording runs.
		/// </summary>
		VoiceMailItem selectedVoiceMailItem;
		bool userTriggeredDeleteAction;
		/// <summary>
		/// Set after a KeyDown delete so the matching KeyUp does not delete a second item.
		/// </summary>
		bool alreadyDeleted;
		bool isEditingTextbox;
		/// <summary>
		/// The active item's real FilePath while blinking blanks it; empty means nothing is
		/// buffered.
		/// </summary>
		string filePathBuffer = String.Empty;
		/// <summary>
		/// Name of the selected item when it was selected, compared and passed to RenameFile on
		/// rename.
		/// </summary>
		string FileNameOld = String.Empty;
		/// <summary>
		/// Row captured when sending starts, so the status blink stays on that row even if the
		/// selection moves.
		/// </summary>
		int constantVoiceMailIndex;
		bool SelectionLocked { get; set; }
		bool FileNameChanged { get; set; }

		public VoiceListControl()
		{
			this.InitializeComponent();

			// One-second ticks, so each record or play tick changes Duration by exactly one
			// second.
			TimeSpan tsx = new TimeSpan(0, 0, 1); //Hour,Minute,Seccond
			recordTimer = new DispatcherTimer();
			recordTimer.Tick += new EventHandler(recordTimer_Tick);
			recordTimer.Interval = tsx;

			playTimer = new DispatcherTimer();
			playTimer.Tick += new EventHandler(playTimer_Tick);
			playTimer.Interval = tsx;

			emailSendingTimer = new DispatcherTimer();
			emailSendingTimer.Tick += new EventHandler(emailSendingTimer_Tick);
			emailSendingTimer.Interval = new TimeSpan(0, 0, 0, 0, 300);
		}

		private void listView1_Loaded(object sender, RoutedEventArgs e)
		{
			//if the application is not in design mode
			if (!DesignerProperties.GetIsInDesignMode(this))
			{
				PopulateVmis();

				listView1.SelectionChanged += new SelectionChangedEventHandler(listView1_SelectionChanged);

				this.SelectionLocked = false;

				// We want to be notified of any change so that we can update our UI
				SetupFileSystemWatcher();
			}
		}

		private void SetupFileSystemWatcher()
		{
			FileSystemWatcher watcher = new FileSystemWatcher();
			watcher.Path = Settings2.VoiceFileDirLong;
			// Only file-name changes are watched, so renames and deletions of files with the voice
			// extension reach watcher_Action.
			watcher.NotifyFilter = NotifyFilters.FileName;
			watcher.Filter = "*." + Settings2.VoiceFileExtension;

			watcher.Changed += new FileSystemEventHandler(watcher_Action);
			watcher.Deleted += new FileSystemEventHandler(watcher_Action);
			watcher.Renamed += new RenamedEventHandler(watcher_Action);

			watcher.EnableRaisingEvents = true;
		}

		// FileSystemWatcher uses another thread to deliver changed events,
		// so hand them over to the UI thread.
		void watcher_Action(object sender, FileSystemEventArgs e)
		{
			// BeginInvoke queues the call, so the watcher thread never touches the ListView
			// itself.
			this.Dispatcher.BeginInvoke(new CallBackToUIThread(NotifyUIThreadOfChange), DispatcherPriority.Normal, new object[] { e });
		}

		void NotifyUIThreadOfChange(FileSystemEventArgs e)
		{
			try
			{
				if (!userTriggeredDeleteAction)
				{
					PopulateVmis();
				}

				// Cleared on every event, so only the first event after the control's own action
				// is skipped.
				userTriggeredDeleteAction = false;
			}
			catch { }
		}

		private void PopulateVmis()
		{
			voiceList = VoiceMailItem.GetAllVoiceMailItems();
			Sort("RecordDateTime", ListSortDirection.Descending);
			listView1.ItemsSource = voiceList;
		}

		public void LockSelection()
		{
			this.SelectionLocked = true;
		}

		public void UnlockSelection()
		{
			this.SelectionLocked = false;
		}

		private void listView1_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Puts the selection back, keeping the recorded or locked item selected.
			if (this.SelectionLocked || recordTimer.IsEnabled)
			{
				listView1.SelectedItem = selectedVoiceMailItem;
			}
			else
			{
				selectedVoiceMailItem = listView1.SelectedItem as VoiceMailItem;
				if (selectedVoiceMailItem != null)
				{
					FileNameOld = selectedVoiceMailItem.FileName;
				}
			}
		}

		public void AddToList(VoiceMailItem item)
		{
			voiceList.Add(item);
			selectedVoiceMailItem = item;
			listView1.SelectedItem = selectedVoiceMailItem;
			listView1.Items.Refresh();
		}

		private void recordTimer_Tick(object sender, EventArgs e)
		{
			// Size is estimated from elapsed seconds, e.g. after 5 ticks it is GetFileSize(5 times
			// FileSizeFactor).
			selectedVoiceMailItem.Duration++;
			selectedVoiceMailItem.DurationString = VoiceMailItem.GetDurationString(selectedVoiceMailItem.Duration);
			selectedVoiceMailItem.Size = FileHelper.GetFileSize(selectedVoiceMailItem.Duration * Settings2.FileSizeFactor);

			BlinkVoiceMailName();

			listView1.Items.Refresh();
		}

		public void PlayListItem(VoiceMailItem item)
		{
			selectedVoiceMailItem = item;
			// The item's own path, so blinking restores this item and no other.
			filePathBuffer = item.FilePath;
			playTimer.Start();
		}

		public void StopPlayTimer()
		{
			// Restores the path in case the last blink left it blank.
			playTimer.Stop();

			if (filePathBuffer != String.Empty)
			{
				selectedVoiceMailItem.FilePath = filePathBuffer;
			}
			filePathBuffer = String.Empty;

			listView1.Items.Refresh();
		}

		public void StopRecordTimer()
		{
			recordTimer.Stop();

			if (filePathBuffer != String.Empty)
			{
				selectedVoiceMailItem.FilePath = filePathBuffer;
			}
			filePathBuffer = String.Empty;

			listView1.Items.Refresh();
		}

		/// <summary>
		/// The buffer is kept, so a later StartPlayTimer resumes blinking with the original path.
		/// </summary>
		public void StopPlayTimerFromPaused()
		{
			playTimer.Stop();
			listView1.Items.Refresh();
		}

		public void StartPlayTimer()
		{
			// Captured only when empty, because once a blink has blanked FilePath a second capture
			// would store an empty path.
			if (filePathBuffer == String.Empty)
			{
				filePathBuffer = selectedVoiceMailItem.FilePath;
			}

			playTimer.Start();
		}

		public void StartRecordTimer()
		{
			if (filePathBuffer == String.Empty)
			{
				filePathBuffer = selectedVoiceMailItem.FilePath;
			}

			recordTimer.Start();
			listView1.Items.Refresh();
		}

		private void playTimer_Tick(object sender, EventArgs e)
		{
			selectedVoiceMailItem.Duration--;
			selectedVoiceMailItem.DurationString = VoiceMailItem.GetDurationString(selectedVoiceMailItem.Duration);

			BlinkVoiceMailName();

			listView1.Items.Refresh();
		}

		/// <summary>
		/// Alternates each tick between a blank FilePath and the buffered one, so the row's name
		/// flashes once every two seconds.
		/// </summary>
		private void BlinkVoiceMailName()
		{
			if (selectedVoiceMailItem.FilePath != String.Empty)
			{
				selectedVoiceMailItem.FilePath = String.Empty;
			}
			else
			{
				selectedVoiceMailItem.FilePath = filePathBuffer;
			}
		}

		public void StartEmailSendingTimer()
		{
			constantVoiceMailIndex = listView1.SelectedIndex;
			emailSendingTimer.Start();
		}

		public void StopEmailSendingTimer(SentStatus sentStatus)
		{
			emailSendingTimer.Stop();
			// The index refers to the sorted Items view captured at StartEmailSendingTimer.
			VoiceMailItem vmi = listView1.Items[constantVoiceMailIndex] as VoiceMailItem;
			vmi.IsSent = sentStatus;

			listView1.Items.Refresh();
		}

		private void emailSendingTimer_Tick(object sender, EventArgs e)
		{
			VoiceMailItem vmi = listView1.Items[constantVoiceMailIndex] as VoiceMailItem;

			// Toggles between Sending and Blank every 300 ms; StopEmailSendingTimer sets the final
			// status.
			if (vmi.IsSent != SentStatus.Sending)
			{
				// start sending
				vmi.IsSent = SentStatus.Sending;
			}
			else
			{
				// "stop" sending, not really actually
				vmi.IsSent = SentStatus.Blank;
			}

			listView1.Items.Refresh();
		}

		public VoiceMailItem GetSelectedVoiceMailItem()
		{
			if (listView1.SelectedItem != null)
			{
				return listView1.SelectedItem as VoiceMailItem;
			}
			else
			{
				return null;
			}
		}

		private void Sort(string sortBy, ListSortDirection direction)
		{
			listView1.Items.SortDescriptions.Clear();

			SortDescription sd = new SortDescription(sortBy, direction);
			listView1.Items.SortDescriptions.Add(sd);

			listView1.Items.Refresh();
		}

		private void FileNameTextBox_GotFocus(object sender, RoutedEventArgs e)
		{
			TextBox theTextBox = e.Source as TextBox;

			// This will select the row. 
			// Had to do it this way because using 'IsSelected="true"' on the row 
			// doesn't work when clicking in the text box.
			listView1.SelectedItem = theTextBox.DataContext;
		}

		private void TextBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (this.SelectionLocked == false)
			{
				try
				{
					TextBox theTextBox = e.Source as TextBox;

					theTextBox.IsReadOnly = false;
					// Selects the name before the last dot, e.g. "note.wav" selects "note"; with
					// no dot the index is -1, Select throws, and the catch leaves the box as it
					// was.
					theTextBox.Select(0, theTextBox.Text.LastIndexOf('.'));
					theTextBox.FontWeight = FontWeights.Bold;
					this.isEditingTextbox = true;
					theTextBox.Background = new SolidColorBrush(Colors.Wheat);
					theTextBox.Foreground = new SolidColorBrush(Colors.Black);
				}
				catch { }
			}
		}

		private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			this.FileNameChanged = true;
		}

		private void TextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				TextBox tBox = sender as TextBox;
				EditedTextBox(tBox);
			}
		}

		private void TextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			TextBox theTextBox = e.Source as TextBox;
			EditedTextBox(theTextBox);

			this.FileNameChanged = false;
		}

		private void EditedTextBox(TextBox tb)
		{
			// If the user changed the text and pressed enter, 
			// tell the VMI to change it's name to whatever 
			// the user typed in the text box

			tb.IsReadOnly = true;
			tb.FontWeight = FontWeights.Normal;
			this.isEditingTextbox = false;
			tb.Background = Brushes.Transparent;
			tb.Foreground = Brushes.GreenYellow;

			if (tb.SelectedText != String.Empty)
			{
				// Drops any leftover selection in the now read-only box.
				tb.Select(0, 0);
			}

			// Case-insensitive, so changing only letter case does not rename. Only the selected
			// item's own box renames it, since FileNameOld is that item's name.
			if (tb.DataContext == listView1.SelectedItem && tb.Text.ToLower() != FileNameOld.ToLower())
			{
				VoiceMailItem vmi = listView1.SelectedItem as VoiceMailItem;
				// Set so the watcher reload caused by this rename is skipped.
				this.userTriggeredDeleteAction = true;
				// RenameFile returns the name it used, which is shown and becomes the new
				// FileNameOld.
				tb.Text = vmi.RenameFile(tb.Text, FileNameOld);
				FileNameOld = tb.Text;
			}
		}

		private void listView1_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				// there are two types of Return key:
				// 1. TextBox
				// 2. ListViewItem
				DependencyObject dependencyObject = e.OriginalSource as DependencyObject;

				if (IsWithinTextBox(dependencyObject))
				{
					// Enter inside a text box is committed by TextBox_KeyDown; here only the
					// change flag is reset.
					this.FileNameChanged = false;
				}
				else
				{
					PlayVoiceMailItemRequest();
				}
			}
			else if (e.Key == Key.Delete)
			{
				if (!this.SelectionLocked && !isEditingTextbox)
				{
					this.userTriggeredDeleteAction = true;
					DeleteSelectedVmi();
					// Set after the call, since DeleteSelectedVmi clears this flag at its start.
					this.alreadyDeleted = true;
				}
			}
		}

		private void listView1_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
			{
				// Deletes on KeyUp only when KeyDown has not already done so.
				if ((!this.SelectionLocked) && (!this.alreadyDeleted) && (!isEditingTextbox))
				{
					this.userTriggeredDeleteAction = true;
					DeleteSelectedVmi();
				}
			}
			// Reset after every key release, ready for the next Delete press.
			this.alreadyDeleted = false;
		}

		private void DeleteSelectedVmi()
		{
			try
			{
				this.alreadyDeleted = false;

				if (selectedVoiceMailItem != null)
				{
					// save the index
					int itemToDel = listView1.Items.IndexOf(selectedVoiceMailItem);

					//delete the voice file
					if (File.Exists(selectedVoiceMailItem.FilePath))
					{
						File.Delete(selectedVoiceMailItem.FilePath);
					}

					// delete the sent file, if it exists
					string sentFilePath = Path.Combine(Settings2.SentVoiceFileDirLong, selectedVoiceMailItem.FileName.Replace(Settings2.VoiceFileExtension, Settings2.VoiceFileSentExtension));
					if (File.Exists(sentFilePath))
					{
						FileHelper.DeleteReadOnly(sentFilePath);
					}

					PopulateVmis();
					SelectItemAfterDelete(itemToDel);
				}
			}
			catch (Exception ex)
			{
				// A file that has already vanished is ignored silently; other errors are shown to
				// the user.
				if (!ex.GetType().Equals(typeof(FileNotFoundException)))
				{
					MessageShowHelper.MessageError(ex.Message);
				}
			}
		}

		private void SelectItemAfterDelete(int indexToDel)
		{
			int indexToSel;
			// select the next item after the deleted one (same index #)
			if (indexToDel == 0)
			{
				indexToSel = 0;
			}
			else if (indexToDel == listView1.Items.Count)
			{
				indexToSel = listView1.Items.Count - 1;
			}
			else
			{
				indexToSel = indexToDel;
			}

			// An empty list gets no selection.
			if (listView1.Items.Count > 0)
			{
				listView1.SelectedIndex = indexToSel;
			}
		}

		protected void VoiceMailItemDoubleClicked(object sender, MouseButtonEventArgs e)
		{
			if (this.SelectionLocked == false)
			{
				// The ListView could contain TextBoxes, ignore double clicks on them
				DependencyObject dependencyObject = e.OriginalSource as DependencyObject;
				if (IsWithinTextBox(dependencyObject))
				{
					return;
				}
				else
				{
					PlayVoiceMailItemRequest();
				}
			}
		}

		private bool IsWithinTextBox(DependencyObject obj)
		{
			// Walks up the visual tree, so a click on any part of a text box counts as being
			// within it.
			while (obj != null)
			{
				if (obj is TextBox)
				{
					return true;
				}
				obj = VisualTreeHelper.GetParent(obj);
			}
			return false;
		}

		public void UpdateDurationAndSize()
		{
			// Stopping the running timer first restores FilePath before the item reloads its
			// values from the file.
			if (playTimer.IsEnabled)
			{
				StopPlayTimer();
			}
			if (recordTimer.IsEnabled)
			{
				StopRecordTimer();
			}

			VoiceMailItem vmi = listView1.SelectedItem as VoiceMailItem;

			if (vmi != null)
			{
				vmi.RefreshDurationAndSize();

				// A recording under one second, e.g. stopped at once, is deleted rather than kept.
				if (vmi.Duration < 1)
				{
					DeleteSelectedVmi();
				}

				listView1.Items.Refresh();
			}
		}

		/// <summary>
		/// While recording, marks the text box of the item being recorded
		/// when it renders
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void FileNameTextBox_Loaded(object sender, RoutedEventArgs e)
		{
			if (selectedVoiceMailItem != null && !String.IsNullOrEmpty(selectedVoiceMailItem.FileName) &&
				recordTimer.IsEnabled)
			{
				TextBox textBoxChanged = sender as TextBox;
				// Matches by text, so the box showing the recorded item's file name is the one
				// relabelled.
				if (textBoxChanged != null && textBoxChanged.Text == selectedVoiceMailItem.FileName)
				{
					textBoxChanged.Foreground = Brushes.LightPink;
					textBoxChanged.FontWeight = FontWeights.Bold;
					textBoxChanged.Text = "Recording...";
				}
			}
		}
	}
}
