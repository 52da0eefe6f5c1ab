/*
 * Records voice messages to MP3 files, plays them back, lists them in voiceListControl and sends
 * the selected one by email with optional file attachments. The voiceMailItem field is the state
 * the handlers share: record, play and send validation each set it, and pause, resume, window
 * closing and send read its paths. Button labels and enabled states come from
 * RecordPlayButtonRefresh, which runs when capture starts or stops, when playback starts, and when
 * the MM_MCINOTIFY message that ends playback reaches the WndProc hook. Sending runs
 * EmailClient.SendTalkMail on a BackgroundWorker while a temporary grid row shows a progress bar.
 * Each attachment appends a fixed-height row to MyMainGrid and grows the window by the same
 * amount.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using System.Threading;
using System.Windows.Interop;
using TalkMail.SoundLib.Sound;
using TalkMail.SoundLib.Sound.Formats;
using TalkMail;

namespace TalkMail
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created in Window_Loaded by SetupMp3SoundCapture, so it is null until the window has
        /// loaded. Its Capturing and Paused flags drive the record, play and pause buttons.
        /// </summary>
        private TalkMail.SoundLib.Sound.Mp3SoundCapture mp3SoundCapture;
        /// <summary>
        /// Created in Window_Loaded. Its IsPlaying and IsPaused flags decide whether the Play
        /// button starts or stops playback.
        /// </summary>
        private SoundPlayer soundPlayer;
        /// <summary>
        /// Written when Pause pauses something and read when the same button resumes, to choose
        /// between resuming capture and resuming playback. It keeps its last value after the
        /// resume.
        /// </summary>
        private LastActionBeforePause lastActionBeforePause;
        /// <summary>
        /// Assigned by Record, Play and ValidateEmailData, so pause, resume, close and send act on
        /// whichever item the latest of these steps picked.
        /// </summary>
        private VoiceMailItem voiceMailItem;
        private AddressBook addrBook;
        /// <summary>
        /// Created on the first Attach click. Send and RemoveAttachments treat null as meaning no
        /// attachments.
        /// </summary>
        private AttachmentProvider attachmentProvider;

        /// <summary>
        /// Pixel height of one attachment row and of the temporary progress row. The window and the
        /// grid grow and shrink by this amount per row.
        /// </summary>
        const int attachmentRowDefinitionHeight = 22;

        private Mp3BitRate DefaultBitRate = Mp3BitRate.BitRate32;

        /// <summary>
        /// InitializeComponent must run first so that cbTo, cbCc and cbBcc exist before
        /// LoadAddressBook binds them.
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();
            this.SetupDirectories();
            this.LoadAddressBook();
        }

        #region AddressBook

        /// <summary>
        /// All three combos share one AddressList, so when the book changes, refreshing each combo
        /// is enough to show the new entries.
        /// </summary>
        private void LoadAddressBook()
        {
            addrBook = new AddressBook();
            cbTo.ItemsSource = addrBook.AddressList;
            cbCc.ItemsSource = addrBook.AddressList;
            cbBcc.ItemsSource = addrBook.AddressList;
            addrBook.AddressBookChanged += new AddressBook.AddressBookChangeHandler(addrBook_AddressBookChanged);
        }

        /// <summary>
        /// The handler does not touch the combos itself. It queues NotifyUIThreadOfChange on the
        /// window's Dispatcher at Normal priority and passes the event args through, so the refresh
        /// runs on the UI thread.
        /// </summary>
        private void addrBook_AddressBookChanged(FileSystemEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new CallBackToUIThread(NotifyUIThreadOfChange), System.Windows.Threading.DispatcherPriority.Normal, e);
        }

        /// <summary>
        /// Delegate shaped like NotifyUIThreadOfChange so that method can be handed to
        /// Dispatcher.BeginInvoke.
        /// </summary>
        public delegate void CallBackToUIThread(FileSystemEventArgs e);

        /// <summary>
        /// Refresh re-reads the bound AddressList. The event args are not used.
        /// </summary>
        private void NotifyUIThreadOfChange(FileSystemEventArgs e)
        {
            cbTo.Items.Refresh();
            cbCc.Items.Refresh();
            cbBcc.Items.Refresh();
        }

        #endregion

        #region Directory Setup

        /// <summary>
        /// Creates the three Settings2 folders when they are missing. The first failure shows one
        /// error message and skips the remaining folders, and the constructor continues either way.
        /// </summary>
        private void SetupDirectories()
        {
            try
            {
                if (!Directory.Exists(Settings2.VoiceFileDirLong))
                {
                    Directory.CreateDirectory(Settings2.VoiceFileDirLong);
                }

                if (!Directory.Exists(Settings2.SentVoiceFileDirLong))
                {
                    Directory.CreateDirectory(Settings2.SentVoiceFileDirLong);
                }

                if (!Directory.Exists(Settings2.MailingListFolder))
                {
                    Directory.CreateDirectory(Settings2.MailingListFolder);
                }
            }
            catch (Exception e)
            {
                MessageShowHelper.MessageError(string.Format("Error: {0}", e.Message));
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// The capture object and the player are built here rather than in the constructor. Pause
        /// starts disabled because nothing is recording or playing yet. A play request from the
        /// list is routed through voiceListControl_PlayVoiceMailItem.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            mp3SoundCapture = SetupMp3SoundCapture();
            soundPlayer = new SoundPlayer();
            btnPause.IsEnabled = false;
            voiceListControl.PlayVoiceMailItemRequest += new VoiceListControl.PlayVoiceMailItemHandler(voiceListControl_PlayVoiceMailItem);
        }

        /// <summary>
        /// Record toggles between two actions. When nothing is being captured it starts a new item;
        /// otherwise it stops the capture, and the Stopped handler then re-enables Send and unlocks
        /// the list.
        /// </summary>
        private void btnRecord_Click(object sender, RoutedEventArgs e)
        {
            if (!mp3SoundCapture.Capturing)
            {
                try
                {
                    btnPause.IsEnabled = true;
                    voiceMailItem = new VoiceMailItem();
                    // The item is added to the list and its timer is started before capture
                    // begins. The selection is locked only after Start has returned without
                    // throwing.
                    voiceListControl.AddToList(voiceMailItem);
                    voiceListControl.StartRecordTimer();
                    mp3SoundCapture.Start(voiceMailItem.FilePath);
                    voiceListControl.LockSelection();
                }
                catch
                {
                    // The record timer is stopped and the empty item is discarded, as on a stop
                    // under one second.
                    btnPause.IsEnabled = false;
                    voiceListControl.UpdateDurationAndSize();
                    MessageBox.Show("Recording device not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
            else
            {
                // Stop leaves refreshing the buttons and stopping the timer to
                // mp3SoundCapture_Stopped. Here only Pause is disabled and the list's duration and
                // size are updated.
                btnPause.IsEnabled = false;
                mp3SoundCapture.Stop();
                voiceListControl.UpdateDurationAndSize();
            }
        }

        /// <summary>
        /// Play also toggles. While playing it stops the play timer; while paused it uses
        /// StopPlayTimerFromPaused. Either way the player is then stopped. Otherwise the selected
        /// item is played, and only if its file exists on disk; with no selection or a missing file
        /// nothing happens.
        /// </summary>
        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            if (soundPlayer.IsPlaying || soundPlayer.IsPaused)
            {
                if (soundPlayer.IsPlaying)
                    voiceListControl.StopPlayTimer();
                else if (soundPlayer.IsPaused)
                    voiceListControl.StopPlayTimerFromPaused();
                soundPlayer.Stop();
            }
            else
            {
                voiceMailItem = voiceListControl.GetSelectedVoiceMailItem();
                if (voiceMailItem != null && File.Exists(voiceMailItem.FilePath))
                {
                    btnPause.IsEnabled = true;
                    voiceListControl.StartPlayTimer();
                    soundPlayer.Play(voiceMailItem.FilePath, this);
                    // The refresh runs after Play, so IsPlaying is already true: Play is labelled
                    // S_TOP and Record is disabled.
                    RecordPlayButtonRefresh();
                    voiceListControl.LockSelection();
                    voiceListControl.PlayListItem(voiceMailItem);
                }
            }
        }

        /// <summary>
        /// Raises a Play click only when nothing is playing, so a request made during playback does
        /// not stop it. While playback is paused IsPlaying is false, so the raised click takes
        /// btnPlay_Click's stop branch.
        /// </summary>
        private void voiceListControl_PlayVoiceMailItem()
        {
            if (!soundPlayer.IsPlaying)
            {
                btnPlay.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        }

        /// <summary>
        /// When capture or playback is running, the first branch pauses whichever one is active,
        /// records it in lastActionBeforePause and disables the other main button. When neither
        /// flag is set, the button acts as Resume. Resuming a capture passes voiceMailItem.FilePath
        /// again, so voiceMailItem must still be the item being recorded.
        /// </summary>
        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            if (mp3SoundCapture.Capturing || soundPlayer.IsPlaying)
            {
                if (mp3SoundCapture.Capturing)
                {
                    mp3SoundCapture.Pause();
                    btnPlay.IsEnabled = false;
                    lastActionBeforePause = LastActionBeforePause.Record;
                    voiceListControl.StopRecordTimer();
                    voiceListControl.UpdateDurationAndSize();
                }

                if (soundPlayer.IsPlaying)
                {
                    soundPlayer.Pause();
                    btnRecord.IsEnabled = false;
                    lastActionBeforePause = LastActionBeforePause.Play;
                    voiceListControl.StopPlayTimer();
                }
                btnPause.Content = "RESUME";
                voiceListControl.LockSelection();
            }
            else
            {
                btnPause.Content = "PAUSE";
                if (lastActionBeforePause == LastActionBeforePause.Record)
                {
                    voiceListControl.StartRecordTimer();
                    mp3SoundCapture.Resume(voiceMailItem.FilePath);
                }

                if (lastActionBeforePause == LastActionBeforePause.Play)
                {
                    voiceListControl.StartPlayTimer();
                    soundPlayer.Resume();
                }
            }
        }
        
        /// <summary>
        /// The handlers are attached before the object is returned, so the first Start already
        /// reports through mp3SoundCapture_Started and mp3SoundCapture_Stopped. The first entry of
        /// Mp3SoundFormat.AllSourceFormats is used as the wave format.
        /// </summary>
        private Mp3SoundCapture SetupMp3SoundCapture()
        {
            Mp3SoundCapture res = new Mp3SoundCapture
            {
                CaptureDevice = SoundCaptureDevice.Default,
                OutputType = TalkMail.SoundLib.Sound.Mp3SoundCapture.Outputs.File,
                Mp3BitRate = DefaultBitRate,
                WaveFormat = Mp3SoundFormat.AllSourceFormats.First(),
                NormalizeVolume = true,
                WaitOnStop = false
            };
            res.Stopped += new EventHandler<Mp3SoundCapture.StoppedEventArgs>(mp3SoundCapture_Stopped);
            res.Started += new EventHandler(mp3SoundCapture_Started);
            return res;
        }

        /// <summary>
        /// Send stays disabled for as long as a recording is in progress. Any exception from the UI
        /// updates is swallowed.
        /// </summary>
        private void mp3SoundCapture_Started(object sender, EventArgs e)
        {
            try
            {
                btnSend.IsEnabled = false;
                RecordPlayButtonRefresh();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Refreshes the buttons and stops the record timer on every stop. Send is re-enabled and
        /// the list unlocked only when the capture is not merely paused.
        /// </summary>
        private void mp3SoundCapture_Stopped(object sender, Mp3SoundCapture.StoppedEventArgs e)
        {
            try
            {
                RecordPlayButtonRefresh();
                voiceListControl.StopRecordTimer();

                if (!mp3SoundCapture.Paused)
                {
                        btnSend.IsEnabled = true;
                        voiceListControl.UnlockSelection();
                }

                // On failure the output file named in the event args is deleted after the error is
                // shown. Any exception in this handler is swallowed.
                if (!e.Success)
                {
                    MessageShowHelper.MessageError("Could not save sound file successfully.");
                    if (File.Exists(e.OutputFileName))
                    {
                        File.Delete(e.OutputFileName);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The hook needs the window's HWND, which exists only from OnSourceInitialized onward.
        /// That is why it is added here and not in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource source = (HwndSource)HwndSource.FromVisual(this);
            source.AddHook(new HwndSourceHook(this.WndProc));
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // The window is passed to soundPlayer.Play, and this hook resets the play controls and
            // unlocks the list when MM_MCINOTIFY reaches the window. Returning zero without setting
            // handled leaves the message for normal processing.
            if (msg == SoundPlayer.MM_MCINOTIFY)
            {
                // Stop runs before RecordPlayButtonRefresh, which reads soundPlayer.IsPlaying to
                // choose the Play label and whether Record is enabled.
                soundPlayer.Stop();
                btnPause.IsEnabled = false;
                RecordPlayButtonRefresh();
                voiceListControl.UnlockSelection();
                voiceListControl.UpdateDurationAndSize();
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// On close, playback is stopped. A recording still in progress is stopped and its
        /// unfinished file is deleted.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (soundPlayer.IsPlaying)
            {
                soundPlayer.Stop();
            }

            if (mp3SoundCapture.Capturing)
            {
                mp3SoundCapture.Stop();
                if (File.Exists(voiceMailItem.FilePath))
                {
                    FileStream _FileStream = null;
                    try
                    {
                        // Polls every 250 ms on the UI thread, with no time limit, until
                        // Util.TryOpenFile returns a stream. The delete then runs while that
                        // stream is still open, which the FileShare.Delete sharing mode allows.
                        while ((_FileStream = Util.TryOpenFile(voiceMailItem.FilePath, FileAccess.Write, FileShare.Delete)) == null)
                        {
                            System.Threading.Thread.Sleep(250);
                        }
                        File.Delete(voiceMailItem.FilePath);
                    }
                    catch(Exception ex)
                    {
                        MessageShowHelper.MessageError(ex.Message);
                    }
                    finally
                    {
                        _FileStream.Close();
                    }
                }
            }
        }

        #endregion

        #region UI

        /// <summary>
        /// Sets labels and enabled states from the current capture and playback state. The playback
        /// section runs last, so it decides the Pause label and whether Record is enabled. An
        /// underscore marks the WPF access key: S_TOP gives Alt+T, P_AUSE Alt+A, _RECORD Alt+R and
        /// _PLAY Alt+P.
        /// </summary>
        private void RecordPlayButtonRefresh()
        {
            if (mp3SoundCapture.Capturing)
            {
                btnRecord.Content = "S_TOP";
                btnPause.Content = "P_AUSE";

                // While a capture is paused, Play keeps the state btnPause_Click gave it, which is
                // disabled.
                if (!mp3SoundCapture.Paused)
                    btnPlay.IsEnabled = false;
            }
            else
            {
                btnRecord.Content = "_RECORD";
                // Play is re-enabled only when the capture is not paused.
                if (!mp3SoundCapture.Paused)
                    btnPlay.IsEnabled = true;
            }

            if (soundPlayer.IsPlaying)
            {
                btnPlay.Content = "S_TOP";
                btnPause.Content = "P_AUSE";
                btnRecord.IsEnabled = false;
            }
            else
            {
                btnPlay.Content = "_PLAY";
                btnRecord.IsEnabled = true;
            }
        }

        #endregion

        #region Settings

        /// <summary>
        /// ShowDialog is modal, so the main window waits until the settings window closes.
        /// </summary>
        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            SettingsWindow2 sw = new SettingsWindow2();
            sw.ShowDialog();
        }

        #endregion

        #region Send

        /// <summary>
        /// Validation runs first and also sets voiceMailItem to the selected item. The current Send
        /// label is saved so it can be restored after the send, on success or failure.
        /// </summary>
        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateEmailData())
            {
                return;
            }

            btnSend.IsEnabled = false;
            string btnContentStr = btnSend.Content.ToString();
            btnSend.Content = "SENDING...";

            // Adds one pixel row for the progress bar. For example, a grid of 300 px becomes 322
            // px, and the new row gets a Height and MaxHeight of 300.
            int heightIncreasePixels = attachmentRowDefinitionHeight;
            this.Height += heightIncreasePixels;
            MyMainGrid.Height += heightIncreasePixels;
            RowDefinition rowDef1 = new RowDefinition();
            rowDef1.Height = new GridLength(MyMainGrid.Height - heightIncreasePixels, GridUnitType.Pixel);
            rowDef1.MaxHeight = MyMainGrid.Height - heightIncreasePixels;
            MyMainGrid.RowDefinitions.Add(rowDef1);

            ProgressBar pb = new ProgressBar();
            pb.Width = 700;
            pb.Height = 9;
            pb.Margin = new Thickness(0, 0, 0, 0);
            pb.IsIndeterminate = true;
            pb.Orientation = Orientation.Horizontal;
            pb.VerticalAlignment = VerticalAlignment.Top;
            pb.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            // The progress bar goes into the row just added, which is the last one, in column 1.
            Grid.SetRow(pb, MyMainGrid.RowDefinitions.Count - 1);
            Grid.SetColumn(pb, 1);
            MyMainGrid.Children.Add(pb);

            try
            {
                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerReportsProgress = true;

                // All control values are read here on the UI thread, because DoWork runs on a
                // thread-pool thread and must not touch controls. A null IsChecked counts as
                // false.
                EmailClient ec = new EmailClient();
                ec.Subject = tbSubject.Text;
                ec.ToEmail = cbTo.Text;
                ec.Bcc = cbBcc.Text;
                ec.Cc = cbCc.Text;
                if (attachmentProvider != null)
                {
                    ec.AttachmentList = attachmentProvider.AttachmentList;
                }
                ec.ReadReceipt = chkRr.IsChecked == true ? true : false;
                ec.VoiceMailItemPath = voiceMailItem.FilePathConstant;

                voiceListControl.StartEmailSendingTimer();

                // The worker's result is the value returned by SendTalkMail, which the completion
                // handler parses as a bool.
                worker.DoWork += (s, args) =>
                {
                    args.Result = ec.SendTalkMail();
                };

                worker.ProgressChanged += (s, args) =>
                {

                };

                // Runs back on the UI thread. It undoes the row and size changes, restores Send
                // and reports Sent or NotSent to the list. Attachments are cleared only after a
                // successful send; after NotSent they stay listed. The progress row is removed
                // before RemoveAttachments runs.
                worker.RunWorkerCompleted += (s, args) =>
                {
                    pb.Visibility = System.Windows.Visibility.Hidden;
                    MyMainGrid.RowDefinitions.Remove(rowDef1);
                    this.Height -= heightIncreasePixels;
                    MyMainGrid.Height -= heightIncreasePixels;
                    btnSend.IsEnabled = true;
                    btnSend.Content = btnContentStr;
                    SentStatus sentStatus = bool.Parse(args.Result.ToString()) ? SentStatus.Sent : SentStatus.NotSent;
                    voiceListControl.StopEmailSendingTimer(sentStatus);
                    if (sentStatus == SentStatus.Sent)
                    {
                        RemoveAttachments();
                    }
                };

                worker.RunWorkerAsync();
                
            }
            catch
            {
                // Reached only for exceptions thrown before or while starting the worker; errors
                // inside DoWork do not arrive here. It reverses the same layout changes the
                // completion handler does.
                voiceListControl.StopEmailSendingTimer(SentStatus.NotSent);
                pb.Visibility = System.Windows.Visibility.Hidden;
                MyMainGrid.RowDefinitions.Remove(rowDef1);
                this.Height -= heightIncreasePixels;
                MyMainGrid.Height -= heightIncreasePixels;
                btnSend.IsEnabled = true;
                btnSend.Content = btnContentStr;
            }
        }

        /// <summary>
        /// Removes every StackPanel child of the grid. For each one it also removes the last row
        /// definition and shrinks the window and grid by one row. Decrementing i makes up for the
        /// shift after a removal: with children [A, P1, P2], removing P1 at index 1 moves P2 to
        /// index 1, and i returns to 1 to reach it. Exceptions are swallowed.
        /// </summary>
        private void RemoveAttachments()
        {
            if (attachmentProvider == null)
            {
                return;
            }

            try
            {
                UIElement element = null;

                for (int i = 0; i < MyMainGrid.Children.Count; i++)
                {
                    element = MyMainGrid.Children[i];
                    if (element.GetType() == typeof(StackPanel))
                    {
                        MyMainGrid.Children.Remove(element);
                        MyMainGrid.RowDefinitions.RemoveAt(MyMainGrid.RowDefinitions.Count - 1);
                        this.Height -= attachmentRowDefinitionHeight;
                        MyMainGrid.Height -= attachmentRowDefinitionHeight;
                        i--;
                    }
                }

                attachmentProvider.AttachmentList.Clear();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure shows a message and returns false.
        /// The From address from settings must be one valid address. A selected item must have an
        /// existing FilePathConstant file. At least one of To, Cc and Bcc must be filled, and each
        /// filled field must pass IsValidEmail. An empty subject needs the user's confirmation. As
        /// a side effect, voiceMailItem is set to the selection.
        /// </summary>
        private bool ValidateEmailData()
        {
            if (string.IsNullOrEmpty(Settings2.FromEmailStatic) || !EmailHelper.IsValidSingleEmail(Settings2.FromEmailStatic))
            {
                MessageShowHelper.MessageInfo("Please enter From Email address in settings.");
                return false;
            }

            voiceMailItem = voiceListControl.GetSelectedVoiceMailItem();
            if (voiceMailItem == null || !File.Exists(voiceMailItem.FilePathConstant))
            {
                MessageShowHelper.MessageInfo("Please select a voice mail to send.");
                return false;
            }

            if (string.IsNullOrEmpty(cbTo.Text) && string.IsNullOrEmpty(cbCc.Text) && string.IsNullOrEmpty(cbBcc.Text))
            {
                MessageShowHelper.MessageError("Please enter email address to send.");
                return false;
            }

            if (!string.IsNullOrEmpty(cbTo.Text))
            {
                if (!EmailHelper.IsValidEmail(cbTo.Text))
                {
                    MessageShowHelper.MessageError("Invalid email address in TO.");
                    return false;
                }
            }
            if (!string.IsNullOrEmpty(cbCc.Text))
            {
                if (!EmailHelper.IsValidEmail(cbCc.Text))
                {
                    MessageShowHelper.MessageError("Invalid email address in CC.");
                    return false;
                }
            }
            if (!string.IsNullOrEmpty(cbBcc.Text))
            {
                if (!EmailHelper.IsValidEmail(cbBcc.Text))
                {
                    MessageShowHelper.MessageError("Invalid email address in BCC.");
                    return false;
                }
            }

            if (string.IsNullOrEmpty(tbSubject.Text))
            {
                if (!MessageShowHelper.ConfirmAction("Are you sure that you want to send email without Subject?"))
                {
                    return false;
                }
            }

            if (chkRr.IsChecked == true)
            {
                if (string.IsNullOrEmpty(Settings2.FromEmailStatic) || !EmailHelper.IsValidSingleEmail(Settings2.FromEmailStatic))
                {
                    MessageShowHelper.MessageInfo("You have an invalid From Email address in your settings. Read Receipt will not be requested.");
                    chkRr.IsChecked = false;
                }
            }

            return true;
        }

        #endregion

        #region Attachment

        /// <summary>
        /// The provider is created on the first click. CanAddMoreAttachment, AttachmentExist and
        /// AttachmentSizeOk can each reject the file with a message before any layout change is
        /// made.
        /// </summary>
        private void btnAttach_Click(object sender, RoutedEventArgs e)
        {
            if (attachmentProvider == null)
            {
                attachmentProvider = new AttachmentProvider();
            }

            string errorStr;
            if (attachmentProvider.CanAddMoreAttachment(out errorStr))
            {
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.Multiselect = false;
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

                if (dlg.ShowDialog() == true)
                {
                    if (attachmentProvider.AttachmentExist(dlg.FileName))
                    {
                        MessageShowHelper.MessageInfo("This file is already attached.");
                        return;
                    }
                    else if(!attachmentProvider.AttachmentSizeOk(dlg.FileName, out errorStr))
                    {
                        MessageShowHelper.MessageInfo(errorStr);
                        return;
                    }

                    // Each accepted file adds one fixed 22 px row at the end of the grid and grows
                    // the window and the grid by the same amount.
                    this.Height += attachmentRowDefinitionHeight;
                    MyMainGrid.Height += attachmentRowDefinitionHeight;
       
                    StackPanel panel = new StackPanel();
                    panel.Orientation = System.Windows.Controls.Orientation.Horizontal;

                    RowDefinition rowDef = new RowDefinition();
                    MyMainGrid.RowDefinitions.Add(rowDef);

                    rowDef.Height = new GridLength(attachmentRowDefinitionHeight, GridUnitType.Pixel);
                    rowDef.MaxHeight = attachmentRowDefinitionHeight;

                    Label lblTitle = new Label();
                    // CurrentAttachmentCount is read before attachmentProvider.Add, so it is the
                    // zero-based index of this file. With no earlier attachments the label reads
                    // Attachment 1 and the panel Tag is 0.
                    lblTitle.Content = string.Format("Attachment {0}:", attachmentProvider.CurrentAttachmentCount + 1);
                    lblTitle.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                    lblTitle.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    lblTitle.Margin = new Thickness(0, -8, 0, 0);
                    lblTitle.FontSize = 11;

                    Label lblFile = new Label();
                    FileInfo fi = new FileInfo(dlg.FileName);
                    // The path is shortened to 90 characters, and each underscore is doubled
                    // because a WPF Label treats a single underscore as an access-key marker.
                    string file = FileHelper.TruncatePath(dlg.FileName, 90).Replace("_", "__");
                    lblFile.Content = string.Format("{0} [{1}]", file, FileHelper.GetFileSize(fi.Length));
                    lblFile.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                    lblFile.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    lblFile.Margin = new Thickness(0, -8, 0, 0);
                    lblFile.FontSize = 11;

                    Label lblRemove = new Label();
                    lblRemove.Content = "(Remove)";
                    // Holds the full path, which the Remove handler uses to look up the attachment
                    // in the provider.
                    lblRemove.Tag = dlg.FileName;
                    lblRemove.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                    lblRemove.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    lblRemove.Margin = new Thickness(0, -8, 0, 0);
                    lblRemove.FontSize = 11;
                    lblRemove.Foreground = new SolidColorBrush(Colors.Blue);

                    lblRemove.MouseEnter += new System.Windows.Input.MouseEventHandler((o, ea) =>
                    {
                        this.Cursor = Cursors.Hand;
                        lblRemove.Foreground = new SolidColorBrush(Colors.DarkViolet);
                    });

                    lblRemove.MouseLeave += new System.Windows.Input.MouseEventHandler((o, ea) =>
                    {
                        this.Cursor = Cursors.Arrow;
                        lblRemove.Foreground = new SolidColorBrush(Colors.Blue);
                    });

                    // The index is read before the provider drops the path. The loop breaks right
                    // after removing the panel, because changing Children inside a foreach would
                    // throw on the next step. Attachment rows start at grid row 2, which is why
                    // rows are set with 2 + tag - 1 and the row definition removed at 2 + index.
                    lblRemove.MouseUp += new System.Windows.Input.MouseButtonEventHandler((o, ea) =>
                    {
                        int indexOfAttachment = attachmentProvider.GetAttachmentIndex(lblRemove.Tag.ToString());
                        attachmentProvider.Remove(lblRemove.Tag.ToString());

                        foreach (UIElement element in MyMainGrid.Children)
                        {
                            if (element.GetType() == typeof(StackPanel))
                            {
                                StackPanel scPanel = element as StackPanel;
                                if ((int)scPanel.Tag == indexOfAttachment)
                                {
                                    MyMainGrid.Children.Remove(scPanel);
                                    break;
                                }
                            }
                        }

                        // Renumbers only when index 0 or 1 is removed. Example: tags 0, 1 and 2
                        // sit in rows 2, 3 and 4. Removing index 0 moves tags 1 and 2 to rows 2
                        // and 3, sets their tags to 0 and 1, and relabels them Attachment 1 and
                        // Attachment 2.
                        if (indexOfAttachment == 0 || indexOfAttachment == 1)
                        {
                            foreach (UIElement element in MyMainGrid.Children)
                            {
                                if (element.GetType() == typeof(StackPanel))
                                {
                                    StackPanel scPanel = element as StackPanel;

                                    if ((int)scPanel.Tag > 0)
                                    {
                                        Grid.SetRow(scPanel, 2 + (int)scPanel.Tag - 1);
                                        Grid.SetColumn(scPanel, 1);
                                        scPanel.Tag = (int)scPanel.Tag - 1;

                                        foreach (UIElement panelElement in scPanel.Children)
                                        {
                                            if (panelElement.GetType() == typeof(Label))
                                            {
                                                Label lbl = panelElement as Label;
                                                if (lbl.Content.ToString().IndexOf("Attachment") != -1)
                                                {
                                                    lbl.Content = string.Format("Attachment {0}:", ((int)scPanel.Tag + 1));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        MyMainGrid.RowDefinitions.RemoveAt(2 + indexOfAttachment);
                        this.Height -= attachmentRowDefinitionHeight;
                        MyMainGrid.Height -= attachmentRowDefinitionHeight;
                    });

                    panel.Children.Add(lblTitle);
                    panel.Children.Add(lblFile);
                    panel.Children.Add(lblRemove);
                    panel.Tag = attachmentProvider.CurrentAttachmentCount;

                    // The panel goes into the row just appended. The provider is updated last, so
                    // the label and Tag above used the count from before this file.
                    Grid.SetRow(panel, this.MyMainGrid.RowDefinitions.Count - 1);
                    Grid.SetColumn(panel, 1);
                    MyMainGrid.Children.Add(panel);

                    attachmentProvider.Add(dlg.FileName);
                }
            }
            else
            {
                MessageShowHelper.MessageInfo(errorStr);
            }
        }

        #endregion

        #region Contact

        private void btnContact_Click(object sender, RoutedEventArgs e)
        {
            // Process.Start hands the resource string to the shell, which opens it with the
            // default handler.
            System.Diagnostics.Process.Start(Properties.Resources.ContactURL);
        }

        #endregion

        #region Help

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(Properties.Resources.HelpURL);
        }

        #endregion

        #region Address Combo

        private void combo_AppendEmail(object sender, SelectionChangedEventArgs e)
        {
            if (System.Windows.Input.Keyboard.IsKeyDown(Key.Back))
                return;

            if (e.AddedItems.Count < 1)
                return;

            var combo = sender as ComboBox;

            if (null == combo)
                return;

            if (e.AddedItems[0].ToString().ToLower() == "<none>")
            {
                this.Dispatcher.BeginInvoke((ThreadStart)delegate
                {
                    combo.Text = string.Empty;
                });
                return;
            }

            if (string.IsNullOrEmpty(combo.Text))
            {
                // Clearing the selection lets the same entry be picked again later and raise
                // SelectionChanged.
                combo.SelectedIndex = -1;
                this.Dispatcher.BeginInvoke((ThreadStart)delegate
                {
                    combo.Text = e.AddedItems[0].ToString();
                });
                return;
            }

            if (combo.Text.ToLower().Contains("<none>"))
            {
                return;
            }

            // An address already found in the text is not added again. Otherwise ';' is inserted
            // first unless the text already ends with a character listed in
            // Settings2.EmailDelimiters.
            string currentText = combo.Text;
            char lastChar = combo.Text[combo.Text.Length - 1];
            combo.SelectedIndex = -1;
            if (!currentText.Contains(e.AddedItems[0].ToString()))
            {
                if (Settings2.EmailDelimiters.IndexOf(lastChar) == -1)
                {
                    currentText += ";";
                }
                currentText += e.AddedItems[0].ToString();
            }

            this.Dispatcher.BeginInvoke((ThreadStart)delegate
            {
                if (combo.Text != currentText)
                {
                    // Leading delimiter characters are trimmed. The assignment is skipped when the
                    // text is unchanged, which avoids raising TextChanged again.
                    combo.Text = currentText.TrimStart(Settings2.EmailDelimiters.ToCharArray());
                }
            });
        }

        /// <summary>
        /// Checks every Key value and returns while any key is held, so only text changes that
        /// happen with no key down move the caret. It then places the caret at the end of the
        /// template's PART_EditableTextBox with nothing selected.
        /// </summary>
        private void combo_TextChanged(object sender, TextChangedEventArgs e)
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                if (key != Key.None && Keyboard.IsKeyDown(key))
                    return;
            }

            var combo = sender as ComboBox;
            if (null == combo)
                return;

            var textbox = combo.Template.FindName("PART_EditableTextBox", combo) as TextBox;
            if (null != textbox)
                textbox.Select(textbox.Text.Length, 0);
        }

        #endregion
    }
}
