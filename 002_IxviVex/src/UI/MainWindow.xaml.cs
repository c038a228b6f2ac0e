/*
 * Edits the importer's settings file through a WPF window. The constructor loads the file into a
 * SettingsViewModel that becomes the DataContext. SaveSettings copies the view model, the password
 * boxes and the user grid rows back into that same settings object and writes it. Passwords are
 * never bound, so they move by hand between the PasswordBox controls and the settings, and their
 * change events set HasChanges, which OnClosing checks before the window closes. The other
 * handlers sign mailboxes in through a shared MSAL client or GmailAPI, change which controls show
 * for each mode, fill defaults, delete grid rows and create or drive a Windows scheduled task.
 */
using IxviVex;
using IxviVex.Properties;
using Microsoft.Identity.Client;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace IxviVex.UI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set from DataContext at the start of each handler that uses it. The DataContext is only
        /// assigned in the constructor, so every handler fetches the same object.
        /// </summary>
        SettingsViewModel viewModel;
        /// <summary>
        /// Kept for the window's whole life, so every save writes into the object read at start-up,
        /// or into the one SaveSettings creates.
        /// </summary>
        QuavoRaSettings loadedSettings;
        /// <summary>
        /// One MSAL client shared by Authorise365 and AuthoriseEmailAccount. GetAccountsAsync reads
        /// the accounts held in its token cache, and RemoveAsync drops one from it.
        /// </summary>
        IPublicClientApplication app;
        /// <summary>
        /// Full path used both for the load here and by every save.
        /// </summary>
        string settingsFilename;

        public MainWindow()
        {
            InitializeComponent();

            // The importer's default settings file, beside the programs; a missing file starts
            // from the defaults and is written on the first save.
            settingsFilename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "QuavoRa.json");
            loadedSettings = File.Exists(settingsFilename) ? QuavoRaSettings.Load(settingsFilename) : new QuavoRaSettings();
            QuavoRaSettings settings = loadedSettings;
            // The null-conditional reads leave each master field null when the file has no
            // masterAccount, yet master itself is never null, which SaveSettings relies on when it
            // reads viewModel.masterAccount.
            UserCredentials master = new UserCredentials() { emailAddress = settings.masterAccount?.emailAccount, accessToken = settings.masterAccount?.accessToken, actUsername = settings.masterAccount?.actUsername };

            // The reverse of SaveSettings; the passwords go to their PasswordBox controls.
            this.DataContext = new SettingsViewModel()
            {
                testMode = settings.testMode, ewsPageSize = settings.ewsPageSize, useOAuth = settings.useOAuth, useGmail = settings.useGmail, useBasicAuth = !settings.useOAuth && !settings.useGmail,
                useActApi = settings.useActWebApi, useActSdk = !settings.useActWebApi, actWebApiUrl = settings.actWebApiUrl, ewsUrl = settings.ewsUrl, exchangeVersion = settings.exchangeVersion,
                includeAttachments = settings.includeEmailAttachments, attachmentsViaSQL = settings.attachmentsViaSQL, subjectOnly = settings.subjectOnly, backDateMinutes = settings.backDateMinutes,
                actDatabaseName = settings.actDatabase, actDatabaseHost = settings.actHost, actUsername = settings.actUsername, attachToActUsers = settings.attachToActUsers, attachToActUsersIncoming = settings.attachToActUsersIncoming,
                processReceived = settings.SearchInbox(), processSent = settings.SearchSentItems(), processArchive = settings.SearchArchive(), emailFolders = settings.emailFolders,
                emailReceivedHistory = settings.emailReceivedHistory, emailSentHistory = settings.emailSentHistory, ignoreDomains = ArrayToString(settings.ignoreDomains, ';'), emailFields = ArrayToString(settings.emailFields, ';'),
                checkCategories = settings.checkCategories, inActCategory = settings.inActCategory, notInActCategory = settings.notInActCategory, plainTextDetails = settings.plainTextDetails,
                processSubfolders = settings.processSubfolders, subjectIdentifierStart = settings.subjectIdentifierStart, subjectIdentifierEnd = settings.subjectIdentifierEnd, supportEmail = settings.supportEmail,
                linkToCompanies = settings.linkToCompanies, includeEmailHeaders = settings.includeEmailHeaders, ignoreNotInActMessages = settings.skipNotInActMessages, inboxAsSentItems = settings.inboxAsSentItems,
                processCustomFolder = settings.processCustomFolder, attachEmail = settings.attachEmailAsFile, ScheduledTaskName = settings.windowsScheduledTaskName, onlyEmailISent = settings.onlyEmailsISent,
                sqlConnection = settings.sqlConnection, backDateFirstRunDays = settings.backDateFirstRunDays, masterAccount = master,
                users = new ObservableCollection<UserCredentials>((settings.userCredentials ?? new List<IxviVex.UserCredentials>()).Select(UserCredentials.FromSettings))
            };
            // The exchange version goes both into the view model and into the combo box text, and
            // SaveSettings reads it back from cmbExVerson.Text rather than from the view model.
            cmbExVerson.Text = settings.exchangeVersion;
            // Setting Password in code raises PasswordChanged, which the handlers below turn into
            // HasChanges = true. MainWindow_Loaded clears the flag afterwards, so these loads
            // don't count as edits.
            pwdActPassword.Password = settings.actPassword;
            pwdMasterPassword.Password = settings.masterAccount?.emailPassword;

            // The Microsoft 365 sign-in of the Authorise buttons, with the importer's client id and
            // its token cache file beside the programs.
            app = PublicClientApplicationBuilder.Create("YOUR_CLIENT_ID").WithDefaultRedirectUri().Build();
            TokenCacheHelper.EnableSerialization(app.UserTokenCache);
        }

        /// <summary>
        /// Runs before the window closes, and setting e.Cancel keeps it open.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Moving focus to the Save button ends any edit in the focused control first, so a
            // text box that updates its binding on lost focus pushes its value before HasChanges
            // is read.
            btnSave.Focus();

            if (((SettingsViewModel)this.DataContext).HasChanges == true)
            {
                // Yes saves without the success message and then closes, No closes and drops the
                // edits, and Cancel keeps the window open with the edits intact.
                MessageBoxResult result = MessageBox.Show("Selected user changes have not been saved.  Save changes?",
                    "Changes not saved", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    this.SaveSettings(false);
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// The password boxes are not bound, so a typed change has to be flagged here by hand.
        /// </summary>
        private void PwdMasterPassword_PasswordChanged(Object sender, RoutedEventArgs e)
        {
            ((SettingsViewModel)this.DataContext).HasChanges = true;
        }

        /// <summary>
        /// Flags a change by hand for the same reason as the master password: pwdActPassword is
        /// unbound.
        /// </summary>
        private void PwdActPassword_PasswordChanged(Object sender, RoutedEventArgs e)
        {
            ((SettingsViewModel)this.DataContext).HasChanges = true;
        }

        private void DgUsers_IsVisibleChanged(Object sender, DependencyPropertyChangedEventArgs e)
        {

        }

        /// <summary>
        /// Constructor assignments can set HasChanges, so clearing it once the window has loaded
        /// makes the flag track only the user's edits from here on.
        /// </summary>
        private void MainWindow_Loaded(Object sender, RoutedEventArgs e)
        {
            ((SettingsViewModel)this.DataContext).HasChanges = false;
        }

        private void MainWindow_Closed(Object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Copies each row's typed mailbox password onto its UserCredentials item, so SaveSettings
        /// has to call it before it turns the items into settings.
        /// </summary>
        private void SaveMailBoxPasswords()
        {
            if (dgUsers.Items.Count > 0)
            {
                // Items can hold objects other than UserCredentials, such as the grid's new-row
                // placeholder when adding rows is allowed, and the type test skips them.
                foreach (object item in dgUsers.Items)
                {
                    if (item is UserCredentials)
                    {
                        UserCredentials user = item as UserCredentials;
                        // The password column is a template, so the typed value lives only in each
                        // row's PasswordBox and not in the bound item. The grid realises every row,
                        // but not before its tab has been shown: a row with no box keeps the stored
                        // password, which is also what its box would show.
                        ContentPresenter mailboxPasswordContentPresenter = colPassword.GetCellContent(item) as ContentPresenter;
                        // FindName looks the box up by its template name inside the presenter. A
                        // cell that isn't realised gives a null presenter and so a null box.
                        PasswordBox pwd = mailboxPasswordContentPresenter?.ContentTemplate.FindName("PART_PasswordBox", mailboxPasswordContentPresenter) as PasswordBox;
                        if (pwd != null)
                            user.emailPassword = pwd.Password;
                    }
                }
            }
        }

        /// <summary>
        /// A row's password box shows the row's stored password, so a save doesn't blank it.
        /// </summary>
        private void PasswordBox_DataContextChanged(Object sender, DependencyPropertyChangedEventArgs e)
        {
            ((PasswordBox)sender).Password = (e.NewValue as UserCredentials)?.emailPassword;
        }

        /// <summary>
        /// Appends the delimiter after every entry, trailing one included: ["a.com","b.com"] with
        /// ';' gives "a.com;b.com;", and null or empty gives "". StringToArray drops the trailing
        /// empty piece, so saving the text back gives the same two entries.
        /// </summary>
        private string ArrayToString(string[] list, char delimiter)
        {
            StringBuilder sb = new StringBuilder();

            if (list != null && list.Length > 0)
            {
                foreach (string s in list)
                {
                    sb.Append(s).Append(delimiter);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Splits on the delimiter, drops empty and whitespace-only pieces and trims the rest. "
        /// a.com ; ;b.com;" splits to [" a.com ", " ", "b.com"], the " " is skipped, and the result
        /// is ["a.com","b.com"]. Null or empty input gives an empty array, never null.
        /// </summary>
        private string[] StringToArray(string s, char delimiter)
        {
            List<string> lst = new List<string>();

            if (!string.IsNullOrEmpty(s))
            {
                string[] list = s.Split(new char[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string value in list)
                {
                    if (string.IsNullOrWhiteSpace(value) == false)
                    {
                        lst.Add(value.Trim());
                    }
                }
            }

            return lst.ToArray();
        }

        private void ConnectToAct_Click(Object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Puts the inbox, sent and archive resource names first, in that order and only for the
        /// ticked boxes, then every other entry of currentFolders in its own order. Entries equal
        /// to one of the three names, ignoring case under the current culture, are dropped, so an
        /// unticked system folder is removed rather than kept from the old list. With received and
        /// archive ticked and currentFolders = [Custom, &lt;inbox name&gt;], the result is
        /// [&lt;inbox name&gt;, &lt;archive name&gt;, Custom].
        /// </summary>
        private string[] GetRootFolders(bool received, bool sent, bool archive, string[] currentFolders)
        {
            List<string> lst = new List<string>();

            if (received)
            {
                lst.Add(IxviVex.Properties.Resources.SystemFolderInbox);
            }

            if (sent)
            {
                lst.Add(IxviVex.Properties.Resources.SystemFolderSent);
            }

            if (archive)
            {
                lst.Add(IxviVex.Properties.Resources.SystemFolderArchive);
            }

            if (currentFolders != null && currentFolders.Length > 0)
            {
                foreach (string folder in currentFolders)
                {
                    if (folder.Equals(IxviVex.Properties.Resources.SystemFolderInbox, StringComparison.CurrentCultureIgnoreCase) == false
                        && folder.Equals(IxviVex.Properties.Resources.SystemFolderSent, StringComparison.CurrentCultureIgnoreCase) == false
                        && folder.Equals(IxviVex.Properties.Resources.SystemFolderArchive, StringComparison.CurrentCultureIgnoreCase) == false)
                    {
                        lst.Add(folder);
                    }
                }
            }

            return lst.ToArray();
        }

        /// <summary>
        /// The Save button shows the success message; a save from OnClosing does not.
        /// </summary>
        private void Save_Click(Object sender, RoutedEventArgs e)
        {
            this.SaveSettings(true);
        }

        /// <summary>
        /// HasChanges is cleared only after Save returns, so a save that throws leaves the window
        /// marked as changed.
        /// </summary>
        private void SaveSettings(bool displayPrompt = true)
        {
            // The settings file object is reused when one was loaded, so any field not copied
            // below keeps its loaded value. A fresh QuavoRaSettings object is made only when
            // nothing was loaded.
            viewModel = this.DataContext as SettingsViewModel;
            if (loadedSettings == null)
            {
                loadedSettings = new QuavoRaSettings();
            }

            loadedSettings.testMode = viewModel.testMode;
            loadedSettings.ewsPageSize = viewModel.ewsPageSize;
            loadedSettings.useOAuth = viewModel.useOAuth;
            loadedSettings.useGmail = viewModel.useGmail;

            loadedSettings.useActWebApi = viewModel.useActApi;
            loadedSettings.actWebApiUrl = viewModel.actWebApiUrl;


            loadedSettings.ewsUrl = viewModel.ewsUrl;
            // Read from the combo box text, matching how the constructor filled it, not from the
            // view model's exchangeVersion.
            loadedSettings.exchangeVersion = cmbExVerson.Text;
            loadedSettings.includeEmailAttachments = viewModel.includeAttachments;
            loadedSettings.attachmentsViaSQL = viewModel.attachmentsViaSQL;
            loadedSettings.subjectOnly = viewModel.subjectOnly;
            loadedSettings.backDateMinutes = viewModel.backDateMinutes;

            loadedSettings.actDatabase = viewModel.actDatabaseName;
            loadedSettings.actHost = viewModel.actDatabaseHost;
            loadedSettings.actUsername = viewModel.actUsername;
            // Both this password and the master password are read from the unbound PasswordBox
            // controls.
            loadedSettings.actPassword = pwdActPassword.Password;
            loadedSettings.attachToActUsers = viewModel.attachToActUsers;
            loadedSettings.attachToActUsersIncoming = viewModel.attachToActUsersIncoming;
            // processReceived, processSent and processArchive are saved only through their effect
            // on emailFolders. The constructor reads them back through settings.SearchInbox() and
            // the other two.
            loadedSettings.emailFolders = GetRootFolders(viewModel.processReceived, viewModel.processSent, viewModel.processArchive, viewModel.emailFolders);
            loadedSettings.emailReceivedHistory = viewModel.emailReceivedHistory;
            loadedSettings.emailSentHistory = viewModel.emailSentHistory;
            // The ';'-joined texts shown in the window become arrays again here, trimmed and
            // without empty entries.
            loadedSettings.ignoreDomains = StringToArray(viewModel.ignoreDomains, ';');
            loadedSettings.emailFields = StringToArray(viewModel.emailFields, ';');
            loadedSettings.inActCategory = viewModel.inActCategory;
            loadedSettings.notInActCategory = viewModel.notInActCategory;
            loadedSettings.plainTextDetails = viewModel.plainTextDetails;
            loadedSettings.processSubfolders = viewModel.processSubfolders;
            loadedSettings.subjectIdentifierStart = viewModel.subjectIdentifierStart;
            loadedSettings.subjectIdentifierEnd = viewModel.subjectIdentifierEnd;
            loadedSettings.supportEmail = viewModel.supportEmail;
            loadedSettings.linkToCompanies = viewModel.linkToCompanies;
            loadedSettings.includeEmailHeaders = viewModel.includeEmailHeaders;
            loadedSettings.skipNotInActMessages = viewModel.ignoreNotInActMessages;
            loadedSettings.inboxAsSentItems = viewModel.inboxAsSentItems;
            loadedSettings.processCustomFolder = viewModel.processCustomFolder;
            loadedSettings.attachEmailAsFile = viewModel.attachEmail;
            loadedSettings.windowsScheduledTaskName = viewModel.ScheduledTaskName;
            loadedSettings.onlyEmailsISent = viewModel.onlyEmailISent;
            loadedSettings.sqlConnection = viewModel.sqlConnection;

            loadedSettings.backDateFirstRunDays = viewModel.backDateFirstRunDays;

            // This has to come before the list is rebuilt, so the items carry the typed passwords
            // when ToSettings converts them.
            SaveMailBoxPasswords();
            // A new list on each save, so rows deleted from the grid disappear from the file and
            // no entry is added twice.
            loadedSettings.userCredentials = new List<IxviVex.UserCredentials>();

            if (dgUsers.Items.Count >
            0)
            {
                foreach (object item in dgUsers.Items)
                {
                    // Skips entries that are not UserCredentials, such as the new-row placeholder.
                    if (item is UserCredentials)
                    {
                        loadedSettings.userCredentials.Add((item as UserCredentials).ToSettings());
                    }
                }
            }

            // The master account is rebuilt on each save from the view model's fields plus the
            // master PasswordBox. Its access token is whatever the last sign-in or forget left on
            // viewModel.masterAccount.
            loadedSettings.masterAccount = new IxviVex.UserCredentials()
            {
                accessToken = viewModel.masterAccount.accessToken,
                emailAccount = viewModel.masterAccount.emailAddress,
                emailPassword = pwdMasterPassword.Password,
                actUsername = viewModel.masterAccount.actUsername
            };

            loadedSettings.Save(this.settingsFilename);

            if (displayPrompt)
            {
                MessageBox.Show("Settings Saved Successfully");
            }

            ((SettingsViewModel)this.DataContext).HasChanges = false;
        }

        /// <summary>
        /// Fills ewsUrl with one fixed address; nothing is looked up from the mailbox.
        /// </summary>
        private void AutoDetect_Click(Object sender, RoutedEventArgs e)
        {
            ((SettingsViewModel)this.DataContext).ewsUrl = @"https://outlook.office365.com/ews/exchange.asmx";
        }

        private void DefaultSQL_Click(Object sender, RoutedEventArgs e)
        {
            viewModel = this.DataContext as SettingsViewModel;
            // Builds a Windows-authentication connection string from the host and database text
            // boxes as typed: host SRV and name CRM give "Data Source=SRV;Initial
            // Catalog=CRM;Integrated Security=True;Packet Size=4096".
            viewModel.sqlConnection = string.Concat("Data Source=", txtDBHost.Text, ";Initial Catalog=", txtDBName.Text, ";Integrated Security=True;Packet Size=4096");
        }

        /// <summary>
        /// Acts only outside basic-auth mode, where chkBasicAuth_Checked also hides this button. An
        /// authorised master account is sent "forget", and any other account is sent its
        /// authoriseLabel, which AuthoriseEmailAccount treats as a sign-in request.
        /// </summary>
        private async void btnTestMasterAccount_Click(Object sender, RoutedEventArgs e)
        {
            SettingsViewModel settings = (SettingsViewModel)this.DataContext;
            if (!settings.useBasicAuth)
            {
                try
                {
                    // A null result means the account was forgotten, so the token is cleared. An
                    // OperationCanceledException means no token was obtained, and the catch below
                    // leaves the stored token and the label unchanged.
                    string accessToken = await AuthoriseEmailAccount(settings.masterAccount.emailAddress, settings.masterAccount.isAuthorised ? "forget" : settings.masterAccount.authoriseLabel);
                    settings.masterAccount.accessToken = accessToken;
                    btnTestMasterAccount.Content = ((SettingsViewModel)this.DataContext).masterAccount.authoriseLabel;
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        /// <summary>
        /// Shows the registration dialog for the selected row with its decrypted current
        /// registration, and stores the new token only when the dialog returns true. An exception
        /// from any step, including having no row selected, ends in the error box.
        /// </summary>
        private async void RegisterAccount_Click(Object sender, RoutedEventArgs e)
        {
            try
            {
                // Commits a pending edit so the item's emailAddress and token are current before
                // they are read.
                this.dgUsers.CommitEdit();
                UserCredentials selectedUser = this.dgUsers.SelectedItem as UserCredentials;

                RegisterViewModel vm = new RegisterViewModel();
                vm.emailAddress = selectedUser.emailAddress;
                vm.currentRegistration = Token.DecryptToken(selectedUser.registrationToken);

                RegisterForm frmRegister = new RegisterForm(vm);
                if (frmRegister.ShowDialog() == true)
                {
                    selectedUser.registrationToken = frmRegister.newRegistrationToken;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Logging.InnerExceptionMessage(ex, true), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Commits any edit, then signs in the selected row through Gmail or Microsoft 365, as
        /// chosen by useGmail in the view model. The bool each method returns is ignored here, and
        /// any exception they let out is shown as a message.
        /// </summary>
        private async void AuthoriseEmail_Click(Object sender, RoutedEventArgs e)
        {
            try
            {
                this.dgUsers.CommitEdit();

                if (((SettingsViewModel)this.DataContext).useGmail)
                {
                    await AuthoriseGmail(sender);
                }
                else
                {
                    await Authorise365(sender);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Forgets or signs in the selected row's Gmail mailbox. It chooses by the button's own
        /// label and by whether a token file exists at the path GmailAPI.GetTokenFile gives for the
        /// address. It returns true only when a forget was confirmed and done; a sign-in stores the
        /// token but returns false and leaves the button label as it was.
        /// </summary>
        private async Task<bool> AuthoriseGmail(object sender)
        {
            // A row-level commit that leaves editing mode, so an address typed into the row is on
            // the item before it is checked.
            this.dgUsers.CommitEdit(DataGridEditingUnit.Row, true);

            UserCredentials selectedUser = this.dgUsers.SelectedItem as UserCredentials;
            if (selectedUser != null)
            {
                string emailAddress = selectedUser.emailAddress;
                if (string.IsNullOrWhiteSpace(emailAddress))
                {
                    // Thrown up to AuthoriseEmail_Click, which shows this text.
                    throw new Exception("Please select an ACT! user before signing in with a GMail account.");
                }

                GmailAPI gmailAPI = new GmailAPI(selectedUser.actUsername, new string[] { Google.Apis.Gmail.v1.GmailService.Scope.GmailModify, Google.Apis.Gmail.v1.GmailService.Scope.GmailLabels });

                string tokenPath = gmailAPI.GetTokenFile(emailAddress, "Token.json");
                bool tokenExists = File.Exists(tokenPath);

                // "Forget Me" with no token file falls through to the sign-in branch. "Forget Me"
                // with a file but a cancelled confirmation does nothing and returns false.
                if (((Button)sender).Content.ToString() == "Forget Me" && tokenExists)
                {
                    if (MessageBox.Show("Forget this GMail user's name & password? \r\nClick OK to forget the user name " + emailAddress + " and delete the local authentication data.", "Confirmation", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK)
                    {
                        selectedUser.accessToken = null;

                        // The item's token is cleared and the file deleted, so the next click
                        // signs in again.
                        File.Delete(tokenPath);

                        ((Button)sender).Content = selectedUser.authoriseLabel;
                        return true;
                    }
                }
                else
                {
                    var credential = await gmailAPI.AuthoriseUser(emailAddress, "user");
                    // Only the access token from the returned credential is kept on the row.
                    selectedUser.accessToken = credential.Token.AccessToken;
                }
            }

            return false;
        }

        /// <summary>
        /// Signs the selected row in to Microsoft 365 through the shared MSAL client, or forgets
        /// its cached account when the button reads "Forget Me" and the cache holds an account with
        /// that username. A silent token from the cache is stored without changing the button or
        /// the result, so true comes back only after a confirmed forget or an interactive sign-in.
        /// Every error is shown in a message box and gives false.
        /// </summary>
        private async Task<bool> Authorise365(object sender)
        {
            bool result = false;

            try
            {
                UserCredentials selectedUser = this.dgUsers.SelectedItem as UserCredentials;
                if (selectedUser != null)
                {
                    string emailAddress = selectedUser.emailAddress;
                    AuthenticationResult authResult = null;

                    IEnumerable<IAccount> accounts = await app.GetAccountsAsync();
                    IAccount firstAccount = null;
                    // With a blank address no account is matched and firstAccount stays null. That
                    // makes the silent call fail with MsalUiRequiredException and sends the user
                    // to the interactive prompt.
                    if (!string.IsNullOrWhiteSpace(emailAddress))
                    {
                        firstAccount = accounts.FirstOrDefault(x => x.Username.Equals(emailAddress, StringComparison.CurrentCultureIgnoreCase));
                    }

                    // Matching is by username ignoring case, so a forget needs the row's address
                    // to equal a cached account name. Otherwise "Forget Me" goes on to a sign-in.
                    if (((Button)sender).Content.ToString() == "Forget Me" && firstAccount != null)
                    {
                        if (MessageBox.Show("Forget the mailbox " + emailAddress + "? \r\nClick OK to forget the mailbox.", "Confirmation",
                            MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK)
                        {
                            // Removes the account and its tokens from the MSAL cache, so a later
                            // silent call for it fails and prompts.
                            await app.RemoveAsync(firstAccount);
                            selectedUser.accessToken = null;

                            ((Button)sender).Content = selectedUser.authoriseLabel;
                            result = true;
                        }
                        else
                        {
                            result = false;
                        }

                        return result;
                    }

                    string[] scopes = new string[]
                    {
                        "User.Read",
                        "Mail.ReadWrite",  // Modify your emails
                        "Mail.ReadBasic",  // Read the subject, body preview, sender, and recipients in any of your emails
                        "Mail.Send",   // Send mail as you
                    };

                    try
                    {
                        // Uses a cached or refreshed token without showing any window. MSAL throws
                        // MsalUiRequiredException when the user has to sign in.
                        authResult = await this.app.AcquireTokenSilent(scopes, firstAccount)
                            .ExecuteAsync();
                        selectedUser.accessToken = authResult.AccessToken;
                    }
                    catch (MsalUiRequiredException)
                    {
                        try
                        {
                            // ForceLogin asks for credentials even when a session is cached, and
                            // the window handle makes this window the parent of the prompt.
                            authResult = await this.app.AcquireTokenInteractive(scopes)
                                .WithAccount(firstAccount)
                                .WithParentActivityOrWindow(new WindowInteropHelper(this).Handle)
                                .WithPrompt(Prompt.ForceLogin)
                                .ExecuteAsync();

                            if (authResult != null)
                            {
                                // The row's address is overwritten with the account actually
                                // signed in, which may differ from the one typed.
                                selectedUser.emailAddress = authResult.Account.Username;
                                selectedUser.accessToken = authResult.AccessToken;
                                ((Button)sender).Content = selectedUser.authoriseLabel;
                                result = true;
                            }
                        }
                        catch (MsalException ex)
                        {
                            MessageBox.Show(string.Format("Error Acquiring Token:{0}{1}", Environment.NewLine, ex));

                            result = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reached by errors from the silent call other than the sign-in-required
                        // case, and gives false.
                        MessageBox.Show(string.Format("Error connecting to mail account:{0}{1}", Environment.NewLine, ex));

                        result = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything else, such as a failure from GetAccountsAsync, so the click
                // handler never sees it.
                MessageBox.Show("An unexpected error occurred while trying to authenticate the email account." + Environment.NewLine + Environment.NewLine + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            return result;
        }

        /// <summary>
        /// Gets a Microsoft 365 access token for a master account address, or, with action
        /// "forget", removes its cached account after confirmation and returns null. Any other
        /// action value means sign in, silently first and then through an interactive prompt. Every
        /// path that yields no token, including a blank address and a cancelled confirmation, ends
        /// in the OperationCanceledException thrown at the end, after any error has been shown.
        /// </summary>
        private async Task<string> AuthoriseEmailAccount(string emailAccount, string action)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(emailAccount))
                {
                    AuthenticationResult authResult = null;

                    IEnumerable<IAccount> accounts = await app.GetAccountsAsync();

                    // No matching cached account leaves firstAccount null, so the silent call
                    // below fails and the interactive prompt is used.
                    IAccount firstAccount = accounts.FirstOrDefault(x => x.Username.Equals(emailAccount, StringComparison.CurrentCultureIgnoreCase));

                    // forget me user
                    if (action.Equals("forget", StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (MessageBox.Show($"Forget email account {emailAccount} from the registered users?  Click OK to remove the user and authentication token.",
                            "Forget User", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK)
                        {
                            await app.RemoveAsync(firstAccount);
                            return null;
                        }
                        else
                        {
                            throw new OperationCanceledException();
                        }
                    }

                    string[] scopes = new string[]
                    {
                        "User.Read",
                        "Mail.ReadWrite",  // Modify your emails
                        "Mail.ReadBasic",  // Read the subject, body preview, sender, and recipients in any of your emails
                        "Mail.Send",   // Send mail as you
                    };

                    try
                    {
                        authResult = await app.AcquireTokenSilent(scopes, firstAccount)
                            .ExecuteAsync();
                        return authResult.AccessToken;
                    }
                    catch (MsalUiRequiredException)
                    {
                        try
                        {
                            authResult = await app.AcquireTokenInteractive(scopes)
                                .WithAccount(firstAccount)
                                .WithParentActivityOrWindow(new WindowInteropHelper(this).Handle)
                                .WithPrompt(Prompt.ForceLogin)
                                .ExecuteAsync();

                            if (authResult != null)
                            {
                                // Success returns the token; a null result falls through to the
                                // final throw.
                                return authResult.AccessToken;
                            }
                        }
                        catch (MsalException ex)
                        {
                            MessageBox.Show(string.Format("Error Acquiring Token:{0}{1}", Environment.NewLine, ex));
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(string.Format("Error connecting to mail account:{0}{1}", Environment.NewLine, ex));
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("An unexpected error occurred while trying to authenticate the email account." + Environment.NewLine + Environment.NewLine + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            // Reached by every path that got no token; btnTestMasterAccount_Click catches it and
            // changes nothing.
            throw new OperationCanceledException();
        }

        /// <summary>
        /// Basic-auth mode uses typed passwords and a chosen Exchange version, so the version box,
        /// the password column, the master password and the server-user column show, while the
        /// Authorise column and the master test button hide.
        /// </summary>
        private void chkBasicAuth_Checked(Object sender, RoutedEventArgs e)
        {
            Nullable<Boolean> check = this.chkBasicAuth.IsChecked;
            // Acts only when the box is ticked, so the layout changes only through a Checked
            // handler whose box is ticked.
            if (check != null && (bool)check)
            {
                cmbExVerson.IsEnabled = true;

                colPassword.Visibility = lblPassword.Visibility = pwdMasterPassword.Visibility = Visibility.Visible;

                colAuthorise.Visibility = Visibility.Collapsed;

                colServerUser.Visibility = Visibility.Visible;

                grdMasterAccount.Visibility = lblMasterAccount.Visibility = Visibility.Visible;
                lblCategories.Content = IxviVex.Properties.Resources.TabLblCategoriesMailboxes;

                // Hidden keeps the button's layout space, unlike the Collapsed used for the other
                // controls.
                btnTestMasterAccount.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// OAuth mode disables the version box and hides the passwords, since sign-in goes through
        /// the Authorise column and the master account's test button.
        /// </summary>
        private void chkOAuth_Checked(Object sender, RoutedEventArgs e)
        {
            Nullable<Boolean> check = this.chkOAuth.IsChecked;
            if (check != null && (Boolean)check)
            {
                cmbExVerson.IsEnabled = false;

                colPassword.Visibility = lblPassword.Visibility = pwdMasterPassword.Visibility = Visibility.Collapsed;
                this.colAuthorise.Visibility = Visibility.Visible;

                colServerUser.Visibility = Visibility.Collapsed;
                grdMasterAccount.Visibility = lblMasterAccount.Visibility = Visibility.Visible;

                lblCategories.Content = IxviVex.Properties.Resources.TabLblCategoriesMailboxes;

                btnTestMasterAccount.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Gmail mode is like OAuth but also collapses the master account area.
        /// btnTestMasterAccount's visibility is not touched, so it keeps whatever the previous mode
        /// set.
        /// </summary>
        private void chkGmail_Checked(Object sender, RoutedEventArgs e)
        {
            Nullable<Boolean> check = this.chkGmail.IsChecked;
            if (check != null && (Boolean)check)
            {
                cmbExVerson.IsEnabled = false;
                colPassword.Visibility = lblPassword.Visibility = pwdMasterPassword.Visibility = Visibility.Collapsed;
                this.colAuthorise.Visibility = Visibility.Visible;
                colServerUser.Visibility = Visibility.Collapsed;
                grdMasterAccount.Visibility = lblMasterAccount.Visibility = Visibility.Collapsed;

                lblCategories.Content = IxviVex.Properties.Resources.TabLblCategoriesMailboxes;
            }
        }

        /// <summary>
        /// SDK mode shows the database host and the SQL attachment and connection controls and
        /// hides the web API URL controls; chkActApi_Checked does the exact reverse.
        /// </summary>
        private void chkActSdk_Checked(Object sender, RoutedEventArgs e)
        {
            Nullable<Boolean> check = this.chkActSDK.IsChecked;
            if (check != null && (bool)check)
            {
                this.lblDBHost.Visibility = this.txtDBHost.Visibility = Visibility.Visible;
                this.lblActWebApiUrl.Visibility = this.txtActWebApiUrl.Visibility = this.gridUrl.Visibility = Visibility.Collapsed;

                this.chkSQLAttach.Visibility = this.lblSQLConnection.Visibility = this.txtSQL.Visibility = this.btnSqlDefault.Visibility = Visibility.Visible;
            }
        }

        private void chkActApi_Checked(Object sender, RoutedEventArgs e)
        {
            Nullable<Boolean> check = this.chkActAPI.IsChecked;
            if (check != null && (bool)check)
            {
                this.lblDBHost.Visibility = this.txtDBHost.Visibility = Visibility.Collapsed;

                this.lblActWebApiUrl.Visibility = this.txtActWebApiUrl.Visibility = this.gridUrl.Visibility = Visibility.Visible;

                this.chkSQLAttach.Visibility = this.lblSQLConnection.Visibility = this.txtSQL.Visibility = this.btnSqlDefault.Visibility = Visibility.Collapsed;
            }
        }

        private void btnTesAPI_Click(Object sender, RoutedEventArgs e)
        {
            viewModel = this.DataContext as SettingsViewModel;
        }

        private void btnOpenScheduler_Click(Object sender, RoutedEventArgs e)
        {
            ScheduledTask.OpenTaskScheduler();
        }

        /// <summary>
        /// Acts on btnTask's current label. The scheduler-start resource text creates the task;
        /// otherwise a label containing Start or Stop starts or stops the task named in
        /// ScheduledTaskName. Afterwards the label is replaced with the view model's
        /// ScheduleTaskText.
        /// </summary>
        private void btnTask_Click(Object sender, RoutedEventArgs e)
        {
            viewModel = this.DataContext as SettingsViewModel;

            // The database name is part of the task name, so nothing is done without it.
            if (string.IsNullOrWhiteSpace(viewModel.actDatabaseName))
            {
                MessageBox.Show("Please enter your database name to schedule the QuavoRa task", "QuavoRa Task Scheduler", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // Checked before the plain Start test, so a label holding the resource text creates
            // the task instead of starting one.
            if (((string)btnTask.Content).Contains(IxviVex.Properties.Resources.btnStartScheduler))
            {
                // A database named "Sales" gives the task name "QuavoRa4Act Sales". That name is
                // saved with the settings and used later to start and stop the task.
                viewModel.ScheduledTaskName = "QuavoRa4Act " + viewModel.actDatabaseName;

                DailyTrigger trigger = new DailyTrigger(1);
                // From 07:00 today and then every day, the task repeats every 10 minutes for 12
                // hours, and running instances are stopped when that span ends, so runs fall
                // between 07:00 and 19:00.
                trigger.SetRepetition(TimeSpan.FromMinutes(10), TimeSpan.FromHours(12), true);
                trigger.StartBoundary = DateTime.Today + TimeSpan.FromHours(7);

                string location = Assembly.GetExecutingAssembly().Location;
                string appFolder = Directory.GetParent(location).FullName;
                // IxviVex.exe is expected in the same folder as this assembly, and that folder is
                // also the working directory.
                ExecAction action = new ExecAction(appFolder + @"\IxviVex.exe", null, appFolder);

                ScheduledTask.CreateScheduledTask(string.Empty, viewModel.ScheduledTaskName, "Automatically check for incoming and outgoing mail using QuavoRa4Act for Autotask PSA.", trigger, action, false);

                ((SettingsViewModel)this.DataContext).ScheduledTaskName = viewModel.ScheduledTaskName;
            }
            else if (((string)btnTask.Content).Contains("Start"))
            {
                ScheduledTask.StartScheduledTask(viewModel.ScheduledTaskName);
            }
            else if (((string)btnTask.Content).Contains("Stop"))
            {
                ScheduledTask.StopScheduledTask(viewModel.ScheduledTaskName);
            }

            btnTask.Content = viewModel.ScheduleTaskText;
        }

        /// <summary>
        /// Deletes the selected row from the view model's users after a confirmation that names its
        /// address, or asks a general question when the address is blank. The file changes only at
        /// the next save, which rebuilds userCredentials from the grid.
        /// </summary>
        private void bntRowDelete_Click(Object sender, RoutedEventArgs e)
        {
            object item = this.dgUsers.SelectedItem;
            if (item is UserCredentials)
            {
                UserCredentials user = item as UserCredentials;

                string message = null;
                if (string.IsNullOrWhiteSpace(user.emailAddress))
                {
                    message = "Are you sure you want to delete the selected user?";
                }
                else
                {
                    message = String.Concat("Are you sure you want to delete ", user.emailAddress, "?");
                }

                if (MessageBox.Show(message, "Deleting User", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                {
                    ((SettingsViewModel)this.DataContext).users.Remove(user);
                }
            }
        }

        /// <summary>
        /// Same confirmation and removal as bntRowDelete_Click, started by a mouse-up on an image.
        /// It acts on the grid's selected row, not on the sender.
        /// </summary>
        private void Image_MouseUp(Object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            object item = this.dgUsers.SelectedItem;
            if (item is UserCredentials)
            {
                UserCredentials user = item as UserCredentials;

                string message = null;
                if (string.IsNullOrWhiteSpace(user.emailAddress))
                {
                    message = "Are you sure you want to delete the selected user?";
                }
                else
                {
                    message = String.Concat("Are you sure you want to delete ", user.emailAddress, "?");
                }

                if (MessageBox.Show(message, "Deleting User", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                {
                    ((SettingsViewModel)this.DataContext).users.Remove(user);
                }
            }
        }
    }
}
