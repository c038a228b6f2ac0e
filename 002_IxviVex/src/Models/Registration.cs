/*
 * Holds one registration record: contact email, serial number, trial and expiry state, support
 * contact details, a token string and an error message.
 */
using System;

namespace IxviVex.Models
{
    public class Registration
    {
        public string emailAddress { get; set; }
        public string serialNumber { get; set; }
        /// <summary>
        /// Nullable, so an unknown trial state stays distinct from false.
        /// </summary>
        public bool? hadTrial { get; set; }
        public DateTime? expiryDate { get; set; }
        public string supportContact { get; set; }
        public string supportCompany { get; set; }
        public string supportEmail { get; set; }
        public bool isActive { get; set; }
        public DateTime? lastNotificationSentDate { get; set; }
        public string token { get; set; }
        public string error { get; set; }
        public Registration()
        {
            // New instances start inactive; this restates the bool default explicitly.
            isActive = false;
        }
    }
}
