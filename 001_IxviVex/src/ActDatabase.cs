using Act.Framework;
using System;
using System.Text;

namespace IxviVex
{
    /// <summary>
    /// Wrapper class for a few actDatabase features that ActWF doesn't have.
    /// </summary>
    public class ActDatabase
    {
        /// <summary>
        /// Holds the schema version of the open database.
        /// </summary>
        public Assembly Version { get; private set; }

        /// <summary>
        /// determine details about the database
        /// </summary>
        public bool isRemoteDatabase
        {
            get
            {
                Boolean blnRemote = false;
                // IsSubscriber marks the database as a remote copy. IsRemoteDB below gives the
                // same result.
                if (actfwk.ActDatabase.IsSubscriber == true) blnRemote = true;
                return blnRemote;
            }
        }

        /// <summary>
        /// minimum date for date time picker
        /// </summary>
        public static DateTime actMinDate
        {
            get
            {
                // find min date
                return new DateTime(1900, 01, 01);
            }
        }
        private ActFramework actfwk;

        public ActDatabase(ActFramework actFwk)
        {
            // store framework first
            actfwk = actFwk;
            // set version number from the database schema
            Version = new Assembly(actfwk.ActDatabase.SchemaVersion);
        }

        #region Users & Locking

        /// <summary>
        /// findout if remote or local
        /// </summary>
        public Boolean IsRemoteDB
        {
            get
            {
                Boolean blnRemote = false;
                if (actfwk.ActDatabase.IsSubscriber == true) blnRemote = true;
                return blnRemote;
            }
        }

        /// <summary>
        /// determine whether database can be locked right now
        /// </summary>
        public Boolean CanLockImmediately
        {
            get
            {
                return actfwk.Database.CanILockImmediately();
            }
        }

        /// <summary>
        /// returns logged in users
        /// </summary>
        public int NumberOfLoggedInUsers
        {
            get
            {
                return actfwk.ActDatabase.GetActiveUsersCount();
            }
        }

        /// <summary>
        /// returns logged in users
        /// </summary>
        public string LoggedInUserNames
        {
            get
            {
                string sLoggedInUsers;
                // The property fetches a fresh array from the database on each read, so the names
                // reflect the sessions at the time of the call.
                var allUsers = GetLoggedInUsers;
                if (allUsers != null)
                {
                    var userNames = new StringBuilder();
                    foreach (Act.Framework.ActDatabase.SessionUser user in allUsers)
                    {
                        // AppendLine ends every name with a newline, including the last one. Two
                        // users give "a\r\nb\r\n" on Windows.
                        userNames.AppendLine(user.UserName);
                    }
                    sLoggedInUsers = userNames.ToString();
                }
                else
                {
                    // A null session array gives an empty string rather than null, so callers can
                    // append or compare the result without checking.
                    sLoggedInUsers = "";
                }
                return sLoggedInUsers;
            }
        }

        /// <summary>
        /// returns logged in users
        /// </summary> 
        public string OtherLoggedInUserNames
        {
            get
            {
                StringBuilder otherUsers;

                var allUsers = GetLoggedInUsers;
                if (allUsers != null)
                {
                    otherUsers = new StringBuilder();
                    foreach (Act.Framework.ActDatabase.SessionUser User in allUsers)
                    {
                        // Users whose UserId matches the current user's ID are left out, so the
                        // string lists only the other sessions. It is empty when no other session
                        // is open.
                        if (User.UserId != actfwk.CurrentUser.ID)
                        {
                            otherUsers.AppendLine(User.UserName);
                        }
                    }
                }
                else
                {
                    otherUsers = new StringBuilder();
                }
                return otherUsers.ToString();
            }
        }

        /// <summary>
        /// Retrieves logged in users array
        /// </summary>
        public Act.Framework.ActDatabase.SessionUser[] GetLoggedInUsers
        {
            get
            {
                return actfwk.ActDatabase.GetSessionUsers();
            }
        }

        /// <summary>
        /// retrieve database lock info
        /// </summary>
        public Act.Framework.ActDatabase.DatabaseLockInformation GetDBLockInfo
        {
            get
            {
                return actfwk.ActDatabase.RetrieveDatabaseLockInfo();
            }
        }

        /// <summary>
        /// returns the lock type of the database
        /// </summary>
        public DatabaseLockType GetDBLockStatus
        {
            get
            {
                return GetDBLockInfo.LockType;
            }
        }

        /// <summary>
        /// quickie check if database is locked
        /// </summary>
        public Boolean isDBLocked
        {
            get
            {
                // Each lock check calls RetrieveDatabaseLockInfo again, so two checks in a row can
                // disagree if the lock state changes between them.
                return GetDBLockStatus == DatabaseLockType.DB_LOCKED;
            }
        }

        /// <summary>
        /// quickie check if database is unlocked
        /// </summary>
        public Boolean isDBUnlocked
        {
            get
            {
                // DB_LOCKABLE counts as unlocked here. Any other lock type makes this false, so a
                // false result does not mean the database is locked.
                return GetDBLockStatus == DatabaseLockType.DB_LOCKABLE;
            }
        }

        /// <summary>
        /// quickie check if lock is pending
        /// </summary>
        public Boolean isDBLockPending
        {
            get
            {
                return GetDBLockStatus == DatabaseLockType.DB_LOCK_IN_PROGRESS;
            }
        }

        #endregion

    }
}
