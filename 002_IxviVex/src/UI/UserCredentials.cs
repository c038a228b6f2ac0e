/*
 * Holds one user's account, email, token and registration fields as a bindable row that raises
 * change notifications through BaseViewModel's OnPropertyChanged. Every setter returns early when
 * the value is unchanged, so assigning the same value raises nothing. Read-only properties that
 * are computed from other fields are notified from the setters of the fields they depend on.
 * ToSettings and FromSettings convert between the row and the IxviVex.UserCredentials settings
 * entry, and the row carries the last-run date as text.
 */
using System;

namespace IxviVex.UI
{
    public class UserCredentials : BaseViewModel
    {
        string actUserName;
        string serverUserName;
        string emailUsername;
        string emailPass;
        string dateText;
        DateTime? lastStartTime;
        string authToken;
        string registrationCode;
        bool useDefaultCreds;

        public string actUsername
        {
            get { return actUserName; }
            set
            {
                // Ordinal comparison, so a change only in letter case still counts as a change and
                // is notified.
                if (string.Equals(actUserName, value, StringComparison.Ordinal)) return;
                actUserName = value;
                OnPropertyChanged(nameof(actUsername));
            }
        }

        public string serverUsername
        {
            get { return serverUserName; }
            set
            {
                if (string.Equals(serverUserName, value, StringComparison.Ordinal)) return;
                serverUserName = value;
                OnPropertyChanged(nameof(serverUsername));

            }
        }

        public string emailAddress
        {
            get { return emailUsername; }
            set
            {
                if (string.Equals(emailUsername, value, StringComparison.Ordinal)) return;
                emailUsername = value;

                OnPropertyChanged(nameof(emailAddress));
                OnPropertyChanged(nameof(emailUsername));

            }
        }

        public string emailPassword
        {
            get { return (emailPass); }
            set
            {

                if (string.Equals(emailPass, value, StringComparison.Ordinal)) return;
                emailPass = value;
                OnPropertyChanged(nameof(emailPassword));
            }
        }



        public string date
        {
            get { return dateText; }
            set
            {
                if (string.Equals(dateText, value, StringComparison.Ordinal)) return;
                dateText = value;
                OnPropertyChanged(nameof(date));

            }
        }

        public DateTime? lastStart
        {
            get { return (lastStartTime); }
            set
            {
                // Nullable.Equals treats two nulls as equal and a null against a value as
                // different, so clearing a set time is notified.
                if (Nullable.Equals(lastStart, value)) return;

                 lastStartTime = value;

                OnPropertyChanged(nameof(lastStart));
            }
        }

        public string accessToken
        {
            get { return authToken; }
            set
            {
                if (string.Equals(authToken, value, StringComparison.Ordinal)) return;
                authToken = value;
                OnPropertyChanged(nameof(accessToken));
                // isAuthorised and authoriseLabel have no setters and are computed from the token,
                // so they are announced here; otherwise a bound view would keep the old label.
                OnPropertyChanged(nameof(isAuthorised));
                OnPropertyChanged(nameof(authoriseLabel));

            }
        }
        public bool isAuthorised => !string.IsNullOrEmpty(accessToken);
        /// <summary>
        /// A null or empty token gives "Authorise"; any non-empty token gives "Forget Me".
        /// </summary>
        public string authoriseLabel => isAuthorised == false ? "Authorise" : "Forget Me";

        public string registrationToken
        {
            get { return registrationCode; }
            set
            {
                if (string.Equals(registrationCode, value, StringComparison.Ordinal)) return;
                registrationCode = value;
                // registrationStatus is recomputed from the code on each read, so it is announced
                // whenever the code changes.
                OnPropertyChanged(nameof(registrationStatus));
                OnPropertyChanged(nameof(registrationToken));

            }
        }

        public bool useDefaultCredentials
        {
            get { return useDefaultCreds; }
            set
            {
                if (useDefaultCreds == value) return;
                useDefaultCreds = value;
                OnPropertyChanged(nameof(useDefaultCredentials));

            }
        }
        /// <summary>
        /// The settings file's entry for this row, as SaveSettings stores it. A missing date is
        /// stored as today. If the text does not parse, TryParse sets lastRun to its default value
        /// rather than keeping today.
        /// </summary>
        public IxviVex.UserCredentials ToSettings()
        {
            // DateTime.Today converts with the local offset, so a blank date becomes local
            // midnight of the current day.
            DateTimeOffset lastRun = DateTime.Today;
            if (!string.IsNullOrWhiteSpace(date))
            {
                DateTimeOffset.TryParse(date, out lastRun);
            }

            // serverUsername is stored under emailAccount; FromSettings maps it back the same way,
            // so the two mappings must change together.
            return new IxviVex.UserCredentials()
            {
                actUsername = actUsername,
                emailAccount = serverUsername,
                emailAddress = emailAddress,
                emailPassword = emailPassword,
                lastRun = lastRun,
                accessToken = accessToken,
                registrationToken = registrationToken,
                useDefaultCredendials = useDefaultCredentials
            };
        }

        /// <summary>
        /// The row for a settings file entry, the reverse of ToSettings; the date keeps lastRun exactly.
        /// </summary>
        public static UserCredentials FromSettings(IxviVex.UserCredentials user)
        {
            // A null lastRun leaves date null, which ToSettings turns into today. The "o"
            // round-trip text keeps the offset, so TryParse in ToSettings reads the same instant
            // back.
            return new UserCredentials()
            {
                actUsername = user.actUsername,
                serverUsername = user.emailAccount,
                emailAddress = user.emailAddress,
                emailPassword = user.emailPassword,
                date = user.lastRun?.ToString("o"),
                accessToken = user.accessToken,
                registrationToken = user.registrationToken,
                useDefaultCredentials = user.useDefaultCredendials
            };
        }

        public string registrationStatus
        {
            // Each read decrypts the code again; nothing is cached.
            get { return GetRegistrationStatus(); }
        }

        string GetRegistrationStatus()
        {
            Token theToken = null;
            
            // A blank code shows an empty status and skips decryption.
            if (string.IsNullOrWhiteSpace(registrationCode))
            {
                return "";
            }
            else theToken = Token.DecryptToken(registrationCode);

            // A null result from DecryptToken is reported as a missing code.
            if (theToken == null)
            {
                return "No registration code/email received";
            }

            if (!string.IsNullOrWhiteSpace(theToken.emailAddress) && string.Equals(theToken.emailAddress, emailAddress, StringComparison.CurrentCultureIgnoreCase)==false)
            {
                return "Specified email address does not match the email that this registration code was issued for";
            }

            // A null expiryDate makes this comparison false, so tokens without an expiry fall
            // through to the next check. An expiry earlier than midnight today counts as expired,
            // while an expiry of today at midnight does not.
            if (theToken.expiryDate < DateTime.Today)
            {
                return $"Registration code has expired on {theToken.expiryDate}";
            }

            if (!theToken.expiryDate.HasValue)
            {
                return "";
            }

            if (string.IsNullOrWhiteSpace(theToken.serialNumber))
            {
                return $"Registration code expires on {theToken.expiryDate.Value}";
            }

            // Reached only when the token has an expiry date and a non-blank serial number.
            return $"Registration has no expiry and you can host up to {theToken.expiryDate.Value} instances.";
        }
    }
}
