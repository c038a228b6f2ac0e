/*
 * Holds a large set of user-editable settings as WPF-bindable properties. Each setting is backed
 * by a private field and announced through the inherited OnPropertyChanged only when its setter
 * receives a value different from the stored one. Four read-only properties are computed from
 * other settings: showBasicAuth, showOAuth, masterAccountButtonLabel and ScheduleTaskText. The
 * setters of their inputs also raise the computed names, so bindings re-read them.
 * ScheduleTaskText queries the Windows Task Scheduler for the task state whenever a task name is
 * available, and may first assign a default ScheduledTaskName built from actDatabaseName. Setters
 * store values exactly as given, without validation, and no setter changes another setting's
 * value.
 */
using System;
using System.Collections.ObjectModel;
using Microsoft.Win32.TaskScheduler;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Net.Mail;
using Google.Apis.Gmail.v1.Data;
using Microsoft.Win32;


namespace IxviVex.UI
{
    /// <summary>
    /// Every settable property here has the same shape. The setter compares the incoming value with
    /// the stored one and returns early on a match; otherwise it stores the value and raises the
    /// public property name. Repeated writes of the same value therefore raise nothing.
    /// </summary>
    public class SettingsViewModel : BaseViewModel, IDisposable
    {
        //----------------------------------------------------------------------------------------------Exchange Settings
        #region EwsPageSize

        int? _ewsPageSize;
        /// <summary>
        /// Nullable, so null means no value entered. Comparing two nulls with == is true, so
        /// clearing an already empty value raises nothing. No range is enforced, so zero or
        /// negative numbers are stored as given.
        /// </summary>
        public int? ewsPageSize
        {
            get { return this._ewsPageSize; }
            set { if (this._ewsPageSize == value) { return; }; this._ewsPageSize = value; OnPropertyChanged("ewsPageSize"); }
        }

        #endregion
        
        bool? _testMode;
        /// <summary>
        /// Three-state: null, true and false are distinct values, so a change from null to false
        /// does raise testMode.
        /// </summary>
        public bool? testMode
        {
            get { return this._testMode; }
            set { if (this._testMode == value) { return; }; this._testMode = value; OnPropertyChanged("testMode"); }
        }

        #region UseActSdk

        private bool _useActSdk;
        /// <summary>
        /// Stored independently of useActApi; in this class, setting one flag never changes the
        /// other.
        /// </summary>
        public bool useActSdk
        {
            get
            {
                return this._useActSdk;
            }

            set
            {
                if (_useActSdk == value)
                    return;

                _useActSdk = value;
                OnPropertyChanged("useActSdk");
            }
        }
        #endregion

        #region UseActApi



        private bool _useActApi;
        public bool useActApi
        {
            get
            {
                return this._useActApi;
            }

            set
            {
                if (_useActApi == value)
                    return;

                _useActApi = value;
                OnPropertyChanged("useActApi");
            }
        }
        #endregion

        private string _actWebApiUrl;
        public string actWebApiUrl
        {
            get { return this._actWebApiUrl; }
            // string.Equals(a, b) is an ordinal comparison that tolerates null. Null and an empty
            // string count as different, so switching between them raises a notification.
            set { if (string.Equals(_actWebApiUrl, value)) { return; }; this._actWebApiUrl = value; OnPropertyChanged("actWebApiUrl"); }
        }

        private string _actDatabaseName;
        public string actDatabaseName
        {
            get { return this._actDatabaseName; }
            // ScheduleTaskText is raised first because its getter derives a default task name from
            // this value. The field is assigned before either notification, so a binding that
            // re-reads ScheduleTaskText sees the new database name. Once a default task name
            // exists it stays, because the getter only fills it while ScheduledTaskName is blank.
            set
            {
                if (string.Equals(_actDatabaseName, value)) { return; };

                this._actDatabaseName = value;
                OnPropertyChanged("ScheduleTaskText");
                OnPropertyChanged("actDatabaseName");
            }
        }

        private string _actDatabaseHost;
        public string actDatabaseHost
        {
            get { return this._actDatabaseHost; }
            set
            {
                if (string.Equals(_actDatabaseHost, value)) { return; };

                this._actDatabaseHost = value;
                OnPropertyChanged("actDatabaseHost");
            }
        }

        private string _actUsername;
        public string actUsername
        {
            get { return this._actUsername; }
            set
            {
                // The string == operator compares by value, the same as string.Equals in the
                // neighbouring setters.
                if (_actUsername == value) { return; }; this._actUsername = value; OnPropertyChanged("actUsername");
            }
        }
        private string _actPassword;
        public string actPassword
        {
            get { return this._actPassword; }

            set
            {
                // Compared and stored the same way as actUsername; the value is kept in memory
                // exactly as given.
                if (_actPassword == value) { return; }; this._actPassword = value; OnPropertyChanged("actPassword");
            }
        }

        #region UseBasicAuth

        private bool _useBasicAuth;
        public bool useBasicAuth
        {
            get
            {
                return this._useBasicAuth;
            }

            // Two computed properties depend on this flag. showBasicAuth reads it directly, and
            // masterAccountButtonLabel gives it top priority, so both are raised here before
            // useBasicAuth itself.
            set
            {
                if (_useBasicAuth == value)
                    return;

                _useBasicAuth = value;
                OnPropertyChanged("showBasicAuth");
                OnPropertyChanged("masterAccountButtonLabel");
                OnPropertyChanged("useBasicAuth");
            }
        }
        #endregion

        #region UseOAuth

        private bool _useOAuth;
        public bool useOAuth
        {
            get
            {
                return this._useOAuth;
            }

            // showOAuth is raised too because it reads this flag. The useGmail setter raises the
            // same name, since either flag makes the OAuth section visible.
            set
            {
                if (_useOAuth == value)
                    return;

                _useOAuth = value;
                OnPropertyChanged("showOAuth");
                OnPropertyChanged("useOAuth");
            }
        }
        #endregion

        #region UseGmail

        private bool _useGmail;
        public bool useGmail
        {
            get
            {
                return this._useGmail;
            }

            set
            {
                // Uses an inverted test instead of an early return; the effect is the same, and
                // nothing is raised for an unchanged value.
                if (this._useGmail != value)
                {
                    this._useGmail = value;
                    this.OnPropertyChanged("showOAuth");
                    this.OnPropertyChanged("useGmail");
                }
            }
        }
        #endregion

        #region ShowBasicAuth
        /// <summary>
        /// Computed only, with no field behind it. It refreshes in the UI only because the
        /// useBasicAuth setter raises its name. Collapsed, unlike Hidden, also removes the element
        /// from layout.
        /// </summary>
        public System.Windows.Visibility showBasicAuth
        {
            get
            {
                if (useBasicAuth == true)
                    return System.Windows.Visibility.Visible;

                return System.Windows.Visibility.Collapsed;
            }

            }
        #endregion
        #region ShowOAuth
        /// <summary>
        /// Visible when either flag is true. For example, useOAuth false and useGmail true gives
        /// Visible; both false gives Collapsed.
        /// </summary>
        public System.Windows.Visibility showOAuth
        {
            get
            {
                if (useOAuth == true || useGmail == true)
                    return System.Windows.Visibility.Visible;

                return System.Windows.Visibility.Collapsed;
            }
        }
        #endregion

        private string _ewsUrl;
        public string ewsUrl
        {
            get { return this._ewsUrl; }
            set { if (string.Equals(_ewsUrl, value)) { return; }; this._ewsUrl = value; OnPropertyChanged("ewsUrl"); }
        }

        private string _exchangeVersion;
        public string exchangeVersion
        {
            get { return this._exchangeVersion; }
            set
            {
                if (string.Equals(_exchangeVersion, value)) { return; }; this._exchangeVersion = value; OnPropertyChanged("exchangeVersion");
            }
        }

        UserCredentials _masterAccount;
        public UserCredentials masterAccount
        {
            get { return this._masterAccount; }

            // The static object.Equals is true when both are null or the same reference; otherwise
            // the stored value's Equals decides. The label is re-raised because it reads
            // masterAccount.authoriseLabel. A later change to authoriseLabel on the same instance
            // raises nothing here.
            set 
            {
                if (Equals(_masterAccount, value)) { return; };
                this._masterAccount = value; 
                OnPropertyChanged("masterAccountButtonLabel");
                OnPropertyChanged("masterAccount");
            }
        }

        /// <summary>
        /// Priority order: basic auth wins, then the master account's own label, then fixed text.
        /// For example, useBasicAuth false with masterAccount null gives "Connection string to
        /// Exchange Server". useBasicAuth true gives "Validate credentials" whatever masterAccount
        /// holds. A present account with a null authoriseLabel yields null.
        /// </summary>
        public string masterAccountButtonLabel
        {
            get
            {
                if (useBasicAuth)
                    return "Validate credentials";
                if (masterAccount != null)
                    return masterAccount.authoriseLabel;
                return "Connection string to Exchange Server";
            }
        }

        #region ProcessReceived

        private bool _processReceived;
        public bool processReceived
        {
            get
            {
                return this._processReceived;
            }

            set
            {
                if (_processReceived == value)
                    return;

                _processReceived = value;
                OnPropertyChanged("processReceived");
            }
        }
        #endregion

        #region ProcessSent

        private bool _processSent;
        public bool processSent
        {
            get
            {
                return this._processSent;
            }

            set
            {
                if (_processSent == value)
                    return;

                _processSent = value;
                OnPropertyChanged("processSent");
            }
        }
        #endregion

        #region ProcessArchive

        private bool _processArchive;
        public bool processArchive
        {
            get
            {
                return this._processArchive;
            }

            set
            {
                if (_processArchive == value)
                    return;

                _processArchive = value;
                OnPropertyChanged("processArchive");
            }
        }
        #endregion

        #region ProcessSubfolder

        private bool _processSubFolders;
        /// <summary>
        /// The backing field _processSubFolders differs in case from the property. The notification
        /// must use the property name, processSubfolders, for bindings to react.
        /// </summary>
        public bool processSubfolders
        {
            get
            {
                return this._processSubFolders;
            }

            set
            {
                if (_processSubFolders == value)
                    return;

                _processSubFolders = value;
                OnPropertyChanged("processSubfolders");
            }
        }
        #endregion


        private bool _attachToUsersActivities;
        /// <summary>
        /// The raised name matches the property, attachToActUsers, not the backing field
        /// _attachToUsersActivities. Renaming the property without updating this string would stop
        /// bindings from updating.
        /// </summary>
        public bool attachToActUsers
        {
            get { return this._attachToUsersActivities; }
            set
            {
                 if (_attachToUsersActivities != value) { _attachToUsersActivities = value; this.OnPropertyChanged("attachToActUsers");
                }
            }
        }

        private bool _attachToUsersActivitiesIncoming;
        public bool attachToActUsersIncoming
        {
            get { return this._attachToUsersActivitiesIncoming; }
            set
            {
                if (_attachToUsersActivitiesIncoming != value) { _attachToUsersActivitiesIncoming = value; OnPropertyChanged("attachToActUsersIncoming"); }
            }
        }

        private string _processCustomFolder;
        public string processCustomFolder
        {
            get { return this._processCustomFolder; }
            set { if (string.Equals(_processCustomFolder, value)) { return; }; this._processCustomFolder = value; OnPropertyChanged("processCustomFolder"); }
        }

        private string[] _emailFolders;
        public string[] emailFolders
        {
            get { return this._emailFolders; }
            set
            {
                // object.Equals on arrays compares references. Assigning a new array with the same
                // folder names still raises emailFolders, while changing an element inside the
                // current array raises nothing.
                if (object.Equals(_emailFolders, value)) { return; }; this._emailFolders = value; OnPropertyChanged("emailFolders");
            }
        }

        private bool _attachEmail;
        public bool attachEmail
        {
            get { return this._attachEmail; }
            set { if (_attachEmail != value) { _attachEmail = value; OnPropertyChanged("attachEmail"); } }
        }

        private bool _includeAttachments;
        /// <summary>
        /// Stored independently of noAttachments and attachEmail; no setter clears one of them when
        /// another is set.
        /// </summary>
        public bool includeAttachments
        {
            get { return this._includeAttachments; }
            set
            {
                if (_includeAttachments != value) { _includeAttachments = value; OnPropertyChanged("includeAttachments"); }
            }
        }

        private bool _noAttachments;
        public bool noAttachments
        {
            get { return this._noAttachments; }
            set { if (_noAttachments != value) { _noAttachments = value; OnPropertyChanged("noAttachments"); } }
        }

        #region PlainTextEmail

        private bool _plainTextDetails;
        /// <summary>
        /// plainTextDetails and htmlDetails are separate flags, and both may be true or both false
        /// at once as far as this class is concerned.
        /// </summary>
        public bool plainTextDetails
        {
            get
            {
                return this._plainTextDetails;
            }

            set
            {
                if (_plainTextDetails == value)
                    return;

                _plainTextDetails = value;
                OnPropertyChanged("plainTextDetails");
            }
        }
        #endregion

        #region HtmlDetails

        private bool _htmlDetails;
        public bool htmlDetails
        {
            get
            {
                return this._htmlDetails;
            }

            set
            {
                if (_htmlDetails == value)
                    return;

                _htmlDetails = value;
                OnPropertyChanged("htmlDetails");
            }
        }
        #endregion

        #region SubjectOnly

        private bool _subjectOnly;
        /// <summary>
        /// Like subjectAndBody, this flag is stored on its own; setting it does not reset the
        /// other.
        /// </summary>
        public bool subjectOnly
        {
            get
            {
                return this._subjectOnly;
            }

            set
            {
                if (_subjectOnly == value)
                    return;

                _subjectOnly = value;
                OnPropertyChanged("subjectOnly");
            }
        }
        #endregion

        #region SubjectAndBody

        private bool _subjectAndBody;
        public bool subjectAndBody
        {
            get
            {
                return this._subjectAndBody;
            }

            set
            {
                if (_subjectAndBody == value)
                    return;

                _subjectAndBody = value;
                OnPropertyChanged("subjectAndBody");
            }
        }
        #endregion

        private string _emailSentHistory;
        public string emailSentHistory
        {
            get { return this._emailSentHistory; }
            set {
                if (string.Equals(_emailSentHistory, value)) { return; };
                this._emailSentHistory = value; 
                OnPropertyChanged("emailSentHistory"); }
        }

        private string _emailReceivedHistory;
        public string emailReceivedHistory
        {
            get { return this._emailReceivedHistory; }
            set
            {
                if (string.Equals(_emailReceivedHistory, value)) { return; };
                this._emailReceivedHistory = value; OnPropertyChanged("emailReceivedHistory");
            }
        }


        private bool _checkActCategories;
        /// <summary>
        /// Raised as checkCategories, the public name that bindings listen for, even though the
        /// field is named _checkActCategories.
        /// </summary>
        public bool checkCategories
        {
            get { return this._checkActCategories; }
            set
            {
                if (_checkActCategories != value) { _checkActCategories = value; OnPropertyChanged("checkCategories"); }
            }
        }

        private string _inAct;
        public string inActCategory
        {
            get { return this._inAct; }
            set
            {
                if (string.Equals(_inAct, value)) { return; }; this._inAct = value; OnPropertyChanged("inActCategory");
            }
        }

        private string _notinAct;
        public string notInActCategory
        {
            get { return this._notinAct; }
            set { if (string.Equals(_notinAct, value)) { return; }; this._notinAct = value; OnPropertyChanged("notInActCategory"); }
        }

        private string _emailFields;
        public string emailFields
        {
            get { return this._emailFields; }
            set { if (string.Equals(_emailFields, value)) { return; }; this._emailFields = value; OnPropertyChanged("emailFields"); }
        }

        private string _ignoreDomains;
        public string ignoreDomains
        {
            get { return this._ignoreDomains; }
            set {
                if (string.Equals(_ignoreDomains, value)) { return; };
                this._ignoreDomains = value; OnPropertyChanged("ignoreDomains"); }
        }

        String _sqlConnection;
        /// <summary>
        /// String is the same type as string, so == here is a value comparison, and null differs
        /// from an empty string.
        /// </summary>
        public String sqlConnection
        {
            get { return this._sqlConnection; }
            set
            {
                if (_sqlConnection == value) { return; };
                this._sqlConnection = value; OnPropertyChanged("sqlConnection");
            }
        }

        bool? _attachmentsViaSQL;
        /// <summary>
        /// Three-state like testMode: null, true and false each compare as distinct values.
        /// </summary>
        public bool? attachmentsViaSQL
        {
            get { return this._attachmentsViaSQL; }
            set { if (this._attachmentsViaSQL == value) { return; }; this._attachmentsViaSQL = value; OnPropertyChanged("attachmentsViaSQL"); }
        }

        #region BackDateMinutes

        int? _backDateMinutes;
        /// <summary>
        /// No bounds check is applied: null, zero and negative values are all stored and raised as
        /// given.
        /// </summary>
        public int? backDateMinutes
        {
            get { return this._backDateMinutes; }
            set { if (this._backDateMinutes == value) { return; }; this._backDateMinutes = value; OnPropertyChanged("backDateMinutes"); }
        }

        #endregion

        #region BackDateFirstRunDays

        int? _backDateFirstRunDays;
        /// <summary>
        /// Same rules as backDateMinutes: any int or null is accepted unchanged.
        /// </summary>
        public int? backDateFirstRunDays
        {
            get { return this._backDateFirstRunDays; }
            set { if (this._backDateFirstRunDays == value) { return; }; this._backDateFirstRunDays = value; OnPropertyChanged("backDateFirstRunDays"); }
        }
        #endregion

        private string _subjectStart;
        public string subjectIdentifierStart
        {
            get { return this._subjectStart; }
            set { if (string.Equals(_subjectStart, value)) { return; }; this._subjectStart = value; OnPropertyChanged("subjectIdentifierStart"); }
        }

        private string _subjectEnd;
        public string subjectIdentifierEnd
        {
            get { return this._subjectEnd; }
            set {
                if (string.Equals(_subjectEnd, value)) { return; };
                this._subjectEnd = value; OnPropertyChanged("subjectIdentifierEnd"); }
        }

        private bool _ignoreNotInActMessages;
        public bool ignoreNotInActMessages
        {
            get { return this._ignoreNotInActMessages; }
            set { if (_ignoreNotInActMessages != value) { _ignoreNotInActMessages = value; OnPropertyChanged("ignoreNotInActMessages"); } 
            }
        }

        private bool _inboxAsSentItems;
        public bool inboxAsSentItems
        {
            get { return this._inboxAsSentItems; }
            set
            {
                if (_inboxAsSentItems != value) { _inboxAsSentItems = value; OnPropertyChanged("inboxAsSentItems"); }
            }
        }

        private bool _onlyEmailISent;
        public bool onlyEmailISent
        {
            get { return this._onlyEmailISent; }
            set { if (_onlyEmailISent != value) { _onlyEmailISent = value; OnPropertyChanged("onlyEmailISent"); } }
        }

        private bool _linkToCompanies;
        public bool linkToCompanies
        {
            get { return this._linkToCompanies; }
            set
            {
                if (_linkToCompanies != value) { _linkToCompanies = value; OnPropertyChanged("linkToCompanies"); }
            }
        }

        //------------------------------------------------------------------------------------------Service
        #region SupportMail

        private string _supportEmail;
        public string supportEmail
        {
            get
            {
                return this._supportEmail;
            }

            set
            {
                if (string.Equals(_supportEmail, value))
                    return;

                _supportEmail = value;
                OnPropertyChanged("supportEmail");
            }
        }
        #endregion

        ObservableCollection<UserCredentials> _users;
        /// <summary>
        /// Equals on an ObservableCollection compares references, so users is raised only when a
        /// different collection instance is assigned. Adding or removing items raises the
        /// collection's own CollectionChanged instead.
        /// </summary>
        public ObservableCollection<UserCredentials> users
        {
            get { return this._users; }
            set { if (Equals(this._users, value)) { return; }; this._users = value; OnPropertyChanged("users"); }
        }

        #region ScheduleTask

        string _scheduledTaskName;
        public string ScheduledTaskName
        {
            get { return this._scheduledTaskName; }
            // ScheduleTaskText is raised because its text depends on the task name. This setter is
            // also called from inside the ScheduleTaskText getter, which nests a second
            // ScheduleTaskText notification within that read.
            set
            {
                if (string.Equals(_scheduledTaskName, value)) { return; };

                _scheduledTaskName = value;

                OnPropertyChanged("ScheduleTaskText");
                OnPropertyChanged("ScheduledTaskName");
            }
        }
        #endregion

        bool _includeEmailHeaders;
        public bool includeEmailHeaders { get { return _includeEmailHeaders; }

            set
            {
                if (_includeEmailHeaders != value) { _includeEmailHeaders = value; OnPropertyChanged("includeEmailHeaders"); }
            }
        }

        #region ScheduleTaskText
        /// <summary>
        /// Expose the status of the task
        /// </summary>
        public string ScheduleTaskText
        {
            // This getter has a side effect. When no task name is set but a database name is, it
            // assigns a default name such as "QuavoRa4Act Sales" for database "Sales". That
            // assignment raises ScheduleTaskText again, and the second read finds the name already
            // set, so it does not assign again.
            get
            {
                // Whitespace-only names count as blank. For example, a name of " " with database
                // name "Sales" is replaced by the default built from "Sales".
                if (string.IsNullOrWhiteSpace(ScheduledTaskName) && !string.IsNullOrWhiteSpace(this.actDatabaseName))
                    ScheduledTaskName = "QuavoRa4Act " + actDatabaseName;

                // taskState stays null when no usable name exists, such as when both names are
                // blank, and null falls through to the not-running text.
                TaskState? taskState = null;
                if (!string.IsNullOrWhiteSpace(ScheduledTaskName))
                    taskState = ScheduledTask.GetScheduledTaskState(ScheduledTaskName);
              
                if (taskState != null)
                {
                    // Unknown is grouped with Disabled, and Queued and Ready with Running. A task
                    // that is enabled but idle in the Ready state therefore shows as running, with
                    // the Stop wording.
                    switch ((TaskState)taskState)
                    {
                        case TaskState.Unknown:
                        case TaskState.Disabled:
                            return "QuavoRa4Act is disabled - Start";
                        case TaskState.Queued:
                        case TaskState.Ready:
                        case TaskState.Running:
                            return "QuavoRa4Act running - Stop";
                        // Any other task state falls through to the not-running text below.
                        default:
                            break;
                    }
                }

                return "QuavoRa4Act is not running";

            }
        }
#endregion


        public void Dispose()
        {

        }
    }

}
