/*
 * Edits the stored settings in a form bound to a Settings2 instance created on load. Changes set
 * DataDirty through OnDataChanged. Save validates the From address, copies a newly chosen picture
 * into the TalkMail documents folder, stores the password by hand and saves. Cancel asks before
 * discarding. Test Connection copies the form's values, runs EmailClient.TestConnection on a
 * BackgroundWorker and shows an indeterminate progress bar in a row added to the grid meanwhile.
 * Other buttons preview the picture or open the custom body file, the address book or the help
 * page with the shell's default handler.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.IO;
using Microsoft.Win32;
using System.ComponentModel;
using System.Threading;

namespace TalkMail
{
    /// <summary>
    /// Interaction logic for SettingsWindow2.xaml
    /// </summary>
    public partial class SettingsWindow2 : Window
    {
        private Settings2 settings;
        /// <summary>
        /// Set by any reported change and cleared after loading and after the stale-picture save;
        /// read by Save and CanClose.
        /// </summary>
        private bool DataDirty = false;

        public SettingsWindow2()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            settings = new Settings2();
            this.MyDataGrid.DataContext = settings;

            // PasswordBox.Password cannot be data-bound, so it is copied in here and copied back
            // in btnSave_Click.
            this.tbPassword.Password = settings.Password;

            this.tbYourPicture.Text = settings.YourPicture;
            CheckYourPictureFileExists();

            // At ContextIdle priority this runs after queued binding and layout work, so change
            // events raised while the form fills do not leave DataDirty set.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(delegate()
            {
                DoFinalLoadStuff();
            }));            
        }

        /// <summary>
        /// A stored picture path whose file is gone is cleared and saved at once, and the flag is
        /// reset so this forced save does not trigger the Cancel prompt.
        /// </summary>
        private void CheckYourPictureFileExists()
        {
            if (!String.IsNullOrEmpty(this.tbYourPicture.Text) && !File.Exists(this.tbYourPicture.Text))
            {
                settings.YourPicture = String.Empty;
                this.tbYourPicture.Text = String.Empty;

                settings.Save();
                this.DataDirty = false;
            }
        }

        private void DoFinalLoadStuff()
        {
            this.DataDirty = false;
            
            // Username and password start enabled only when the authentication box is checked.
            SetUsernamePasswordEnabledState(chkAuthenticationRequired.IsChecked);

            if (String.IsNullOrEmpty(tbYourName.Text))
            {
                tbYourName.Focus();
            }
        }

        /// <summary>
        /// Validation runs even without changes, so an invalid From address keeps the window open;
        /// unchanged valid data closes without saving.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {         
            bool saveSucceeded = IsValidData();

            if (this.DataDirty)
            {            
                if (saveSucceeded)
                {
                    CopyPictureFile();

                    settings.Password = tbPassword.Password;
                    settings.Save();
                }
            }
            
            if (saveSucceeded)
            {
                this.Close();
            }
        }

        /// <summary>
        /// Empty text deletes the stored picture file, ignoring errors. Text equal to the stored
        /// path, or shorter than five characters, changes nothing. Otherwise the file is copied
        /// into MyDocumentsTalkMailFolder under its own name. Example: stored "...\TalkMail\a.png"
        /// and chosen "C:\pics\b.jpg" copy b.jpg in and delete a.png; the setting and the text box
        /// then point at the copy.
        /// </summary>
        private void CopyPictureFile()
        {
            if (this.tbYourPicture.Text.Trim() == String.Empty)
            {
                try
                {
                    if (File.Exists(settings.YourPicture))
                    {
                        File.Delete(settings.YourPicture);
                    }
                }
                catch
                {
                }

                // Cleared even when the file can't be deleted, so no mail shows the old picture.
                settings.YourPicture = String.Empty;

                return;
            }

            if ((settings.YourPicture == this.tbYourPicture.Text) || (this.tbYourPicture.Text.Length < 5))
            {
                return;
            }

            try
            {
                string picFileName = System.IO.Path.GetFileName(this.tbYourPicture.Text);
                string picFullPath = this.tbYourPicture.Text;

                if (Directory.Exists(Settings2.MyDocumentsTalkMailFolder))
                {
                    string newPicPath = System.IO.Path.Combine(Settings2.MyDocumentsTalkMailFolder, picFileName);

                    // In this branch a same-named file is overwritten and the previously stored
                    // picture is not deleted.
                    if (File.Exists(newPicPath))
                    {
                        File.Copy(picFullPath, newPicPath, true);     // force overwrite
                        settings.YourPicture = this.tbYourPicture.Text = newPicPath;
                    }
                    else
                    {
                        File.Copy(picFullPath, newPicPath, false);
                        if (File.Exists(settings.YourPicture))
                        {
                            File.Delete(settings.YourPicture);
                        }

                        // save the updated picture path to settings
                        settings.YourPicture = this.tbYourPicture.Text = newPicPath;
                    }                    
                }
                else
                {
                    MessageShowHelper.MessageError(String.Format("{0} does not exists.", Settings2.MyDocumentsTalkMailFolder));
                    return;
                }
            }
            catch (FileNotFoundException fnfEx) 
            {
                MessageShowHelper.MessageError(String.Format("{0} Picture file will not be saved.", fnfEx.Message));
            }
            catch (Exception ex)
            {
                MessageShowHelper.MessageError(ex.Message);
            }
        }

        /// <summary>
        /// Returns true when nothing changed or the user answers Yes.
        /// </summary>
        private bool CanClose()
        {
            if (this.DataDirty && MessageBox.Show("Settings have changed. Are you sure you want close without saving?",
                "TalkMail 2.0", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return false;
            }

            return true;
        }

        private bool IsValidData()
        {
            // An empty From address passes; only a non-empty one is checked.
            if (!String.IsNullOrEmpty(this.tbFromEmail.Text) && !EmailHelper.IsValidSingleEmail(this.tbFromEmail.Text))
            {
                MessageShowHelper.MessageError("Invalid From Email value. Please enter a valid email address.");
                return false;
            }

            return true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (CanClose())
            {
                settings.Reload();
                this.Close();
            }
        }

        private void OnDataChanged(object sender, RoutedEventArgs e)
        {
            this.DataDirty = true;

            // The type must match exactly, so a subclass of CheckBox would not toggle the fields.
            if (typeof(CheckBox) == sender.GetType())
            {
                CheckBox cb = sender as CheckBox;
                if (cb.Name == this.chkAuthenticationRequired.Name)
                {
                    SetUsernamePasswordEnabledState(cb.IsChecked);
                }
            }
        }

        private void SetUsernamePasswordEnabledState(bool? enabled)
        {
            // An indeterminate (null) check state counts as unchecked.
            this.tbUsername.IsEnabled = enabled == true ? true : false;
            this.tbPassword.IsEnabled = enabled == true ? true : false;
        }

        private void btnTestConnection_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button prevents a second test from this button until both completion
            // paths re-enable it.
            this.btnTestConnection.IsEnabled = false;
            string btnContentStr = this.btnTestConnection.Content.ToString();
            this.btnTestConnection.Content = "Testing...";

            int heightIncreasePixels = 16;

            // .. a bit of UI gymnastics
            this.Height = this.Height + heightIncreasePixels;
            this.MyDataGrid.Height = this.MyDataGrid.Height + heightIncreasePixels;

            // The existing content gets a row of the old grid height and the progress bar a
            // 20-pixel row below it; the new column spans the grid's width.
            RowDefinition rd = new RowDefinition();
            this.MyDataGrid.RowDefinitions.Add(rd);
            rd.Height = new GridLength((this.MyDataGrid.Height - heightIncreasePixels), GridUnitType.Pixel);
            rd.MaxHeight = this.MyDataGrid.Height - heightIncreasePixels;

            RowDefinition rdProgressBarEtAl = new RowDefinition();
            this.MyDataGrid.RowDefinitions.Add(rdProgressBarEtAl);
            rdProgressBarEtAl.Height = new GridLength(20, GridUnitType.Pixel);
            rdProgressBarEtAl.MaxHeight = 20;

            ColumnDefinition colProgressBarEtAl = new ColumnDefinition();
            this.MyDataGrid.ColumnDefinitions.Add(colProgressBarEtAl);
            colProgressBarEtAl.Width = new GridLength(this.MyDataGrid.Width, GridUnitType.Pixel);
            colProgressBarEtAl.MaxWidth = this.MyDataGrid.Width;

            ProgressBar pb = new ProgressBar();
            pb.Width = 627;
            pb.Height = 9;
            pb.Margin = new Thickness(20, 0, 0, 0);
            pb.IsIndeterminate = true;
            pb.Orientation = Orientation.Horizontal;
            pb.VerticalAlignment = VerticalAlignment.Center;
            pb.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetRow(pb, 1);
            Grid.SetColumn(pb, 0);
            this.MyDataGrid.Children.Add(pb);

            try
            {
                BackgroundWorker bgWorker = new BackgroundWorker();
                bgWorker.WorkerReportsProgress = true;

                // Values are copied on the UI thread because WPF controls cannot be read from the
                // worker thread.
                string smtpServer = this.tbSmtpServer.Text;
                // An empty or overlong port makes int.Parse throw here. The catch below then
                // hides the bar, shrinks the window back and restores the button.
                int port = int.Parse(this.tbPort.Text);
                string username = this.tbUsername.Text;
                string password = this.tbPassword.Password;
                bool isSsl = this.chkSsl.IsChecked == true ? true : false;
                bool authReq = this.chkAuthenticationRequired.IsChecked == true ? true : false;

                bgWorker.DoWork += (s, args) =>
                {
                    // give it a second to show up in ui
                    Thread.Sleep(1000);                    

                    EmailClient ec = new EmailClient();
                    // The worker's only result is the message string that RunWorkerCompleted
                    // displays.
                    args.Result = ec.TestConnection(smtpServer, port, username, password, isSsl, authReq);
                };

                bgWorker.ProgressChanged += (s, args) =>
                {                
                };

                // BackgroundWorker raises this on the UI thread that started it, so controls are
                // touched directly; it undoes the 16-pixel growth and restores the saved button
                // caption.
                bgWorker.RunWorkerCompleted += (s, args) =>
                {
                    // show message
                    pb.Visibility = System.Windows.Visibility.Hidden;
                    this.Height = this.Height - heightIncreasePixels;
                    this.MyDataGrid.Height = this.MyDataGrid.Height - heightIncreasePixels;

                    this.btnTestConnection.IsEnabled = true;
                    this.btnTestConnection.Content = btnContentStr;

                    MessageShowHelper.MessageInfo(args.Result.ToString());
                };

                bgWorker.RunWorkerAsync();
            }
            catch
            {
                pb.Visibility = System.Windows.Visibility.Hidden;
                this.Height = this.Height - heightIncreasePixels;
                this.MyDataGrid.Height = this.MyDataGrid.Height - heightIncreasePixels;

                this.btnTestConnection.IsEnabled = true;
                this.btnTestConnection.Content = btnContentStr;

                MessageShowHelper.MessageError("Error testing connection. Please check your settings.");
            }
        }

        private void tbPort_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Handling the event drops the typed text, so "5" is accepted and "a" never reaches
            // the box.
            e.Handled = !AreAllValidNumericChars(e.Text);

            base.OnPreviewTextInput(e);
        }

        /// <summary>
        /// An empty string returns true.
        /// </summary>
        private bool AreAllValidNumericChars(string str)
        {
            foreach (char c in str)
            {
                if (!Char.IsNumber(c))
                    return false;
            }

            return true;
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Multiselect = false;
            openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            StringBuilder sb = new StringBuilder();
            sb.Append("Supported Picture Files (PNG, JPG, GIF)|*.png;*.jpg;*.jpeg;*.gif");
            sb.Append('|');
            sb.Append("PNG - Portable Network Graphics|*.png");
            sb.Append('|');
            sb.Append("JPG/JPEG - JPG Files|*.jpg;*.jpeg");
            sb.Append('|');
            sb.Append("GIF - Compuserve GIF|*.gif");
            openFileDialog.Filter = sb.ToString();

            if (openFileDialog.ShowDialog() == true)
            {
                FileInfo fi = new FileInfo(openFileDialog.FileName);
                // MaxPictureFileSize is in kilobytes; if it were 50, any file over 51,200 bytes
                // would be refused, leaving the text box unchanged.
                if (fi.Length > Settings2.MaxPictureFileSize * 1024)
                {
                    MessageShowHelper.MessageInfo(String.Format("Picture file size cannot exceed {0} Kb. Please choose another file.", Settings2.MaxPictureFileSize));
                    return;
                }

                // Only the text box changes; CopyPictureFile copies the file when Save runs.
                this.tbYourPicture.Text = openFileDialog.FileName;
            }
        }

        private void btnMessageBody_Click(object sender, RoutedEventArgs e)
        {
            // Any failure creating or opening the file is ignored.
            try
            {
                if (File.Exists(Settings2.CustomEmailBodyFileName))
                {
                    // let it try to open in the default viewer
                    System.Diagnostics.Process.Start(Settings2.CustomEmailBodyFileName);
                }
                else
                {   // create file with the default content
                    // GetCustomBody treats this default content as unedited, so mail keeps the
                    // default body until the user changes the file.
                    using (StreamWriter sw = File.CreateText(Settings2.CustomEmailBodyFileName))
                    {
                        sw.Write(TalkMail.Properties.Resources.EmailBodyDefaultCreate);
                    }
                    
                    // let it try to open in the default viewer
                    System.Diagnostics.Process.Start(Settings2.CustomEmailBodyFileName);
                }
            }
            catch
            {
            }
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(TalkMail.Properties.Resources.SettingsHelpURL);
        }

        private void btnViewYourPicture_Click(object sender, RoutedEventArgs e)
        {
            if (!File.Exists(this.tbYourPicture.Text))
                return;

            // ShowDialog blocks this window until the preview closes.
            ImageViewWindow ivw = new ImageViewWindow(this.tbYourPicture.Text);
            ivw.ShowDialog();
        }

        private void btnAddressBook_Click(object sender, RoutedEventArgs e)
        {
            if (File.Exists(Settings2.AddressBookFilePath))
            {
                System.Diagnostics.Process.Start(Settings2.AddressBookFilePath);
            }
            else
            {
                // Dispose closes the new empty file's handle before the shell opens it.
                File.Create(Settings2.AddressBookFilePath).Dispose();
                System.Diagnostics.Process.Start(Settings2.AddressBookFilePath);
            }
        }
    }
}
