using System;

namespace IxviVex.UI
{
    /// <summary>
    /// Holds the registration screen's state. registrationStatus and isInTrial are computed from
    /// currentRegistration and emailAddress on every read.
    /// </summary>
    public class RegisterViewModel : BaseViewModel
    {
        private Token _currentRegistration;

        /// <summary>
        /// Current email address that is the subject of the registration token
        /// </summary>
        private string _emailAddress;

        /// <summary>
        /// A serial number used to replace newly generated tokens to support testing and other needs.
        /// </summary>
        private string _serialNumber;

        /// <summary>
        /// The new registration token
        /// </summary>
        private string _newRegistrationToken;

        /// <summary>
        /// Returns & Sets the Current Registration
        /// </summary>
        public Token currentRegistration
        {
            get => _currentRegistration;
            set
            {
                // Token equality decides whether change notifications are raised, so assigning an
                // equal token leaves bindings untouched.
                if (!Equals(_currentRegistration, value))
                {
                    _currentRegistration = value;
                    OnPropertyChanged(nameof(_currentRegistration));
                    // registrationStatus and isInTrial are computed from this token, so bindings
                    // to them are refreshed here too.
                    OnPropertyChanged(nameof(registrationStatus));
                    OnPropertyChanged(nameof(isInTrial));
                }
            }
        }

        /// <summary>
        /// Returns a descriptive string about the current registration status.
        /// </summary>
        public string registrationStatus
        {
            get
            {
                if (currentRegistration != null)
                {
                    // A token with a blank address matches any entered address. Otherwise the
                    // match is ordinal and case-sensitive. A matching token without an expiry date
                    // falls through to "Not Registered".
                    if (string.IsNullOrWhiteSpace(currentRegistration.emailAddress) || currentRegistration.emailAddress.Equals(emailAddress))
                    {
                        if (currentRegistration.expiryDate.HasValue)
                        {
                            // An expiry date equal to today still counts as valid. Expiry is
                            // checked before the serial number, so an expired trial reads "Expired
                            // on" rather than "Trial until".
                            if (currentRegistration.expiryDate.Value < DateTime.Today)
                            {
                                // Only argument 1, the expiry date, appears in the text.
                                return string.Format("Expired on {1:d}", currentRegistration.serialNumber, currentRegistration.expiryDate.Value); // displaying expiry date
                            }

                            if (string.IsNullOrWhiteSpace(currentRegistration.serialNumber))
                            {
                                return string.Format("Trial until {0:d}", currentRegistration.expiryDate.Value);
                            }

                            return string.Format("Registered for {0} until {1:d}", currentRegistration.serialNumber, currentRegistration.expiryDate.Value);
                        }
                    }
                    else
                    {
                        // Reached only when the token names an address different from the one
                        // entered.
                        return "Registered for";
                    }
                }

                return "Not Registered";
            }
        }

        /// <summary>
        /// Returns true if the current registration is a trial, otherwise false.
        /// </summary>
        public bool isInTrial
        {
            get
            {
                // Neither the expiry date against today nor the e-mail address is checked, so an
                // expired trial still returns true.
                if (currentRegistration != null && currentRegistration.expiryDate.HasValue)
                {
                    if (string.IsNullOrWhiteSpace(currentRegistration.serialNumber))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Return and Set the email address for which that is soght to be registered
        /// </summary>
        public string emailAddress
        {
            get => _emailAddress;
            set
            {
                if (!string.Equals(_emailAddress, value, StringComparison.Ordinal))
                {
                    _emailAddress = value;
                    OnPropertyChanged(nameof(_emailAddress));
                    // Only registrationStatus depends on the address. isInTrial does not, so it is
                    // not raised.
                    OnPropertyChanged(nameof(registrationStatus));
                }
            }
        }

        /// <summary>
        /// Returns a serial number for use in new tokens that allows testing but does not impede normal operation
        /// </summary>
        public string newSerialNumber
        {
            get => _serialNumber;
            set
            {
                if (string.Equals(_serialNumber, value, StringComparison.Ordinal))
                {
                    return;
                }
                _serialNumber = value;
                OnPropertyChanged(nameof(_serialNumber));
            }
        }

        /// <summary>
        /// Return and Set the new registration token
        /// </summary>
        public string newRegistrationToken
        {
            get => _newRegistrationToken;
            set
            {
                if (!string.Equals(_newRegistrationToken, value, StringComparison.Ordinal))
                {
                    _newRegistrationToken = value;
                    OnPropertyChanged(nameof(_newRegistrationToken));
                }
            }
        }
    }
}
