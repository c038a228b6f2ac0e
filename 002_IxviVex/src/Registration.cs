/*
 * Holds one registration's fields as a plain settable property bag, which the request methods fill
 * and serialize as a JSON body; most fields start null, but the two flags start false.
 */
using System;


namespace IxviVex
{
    public class Registration
    {

        public string emailAddress { get; set; }

        public string serialNumber { get; set; }

        /// <summary>
        /// Defaults to false rather than null, so serializers that skip null values still emit it.
        /// </summary>
        public bool? hadTrial { get; set; } = false;

        public DateTime? expiryDate { get; set; } = null;

        public string supportContact { get; set; } = null;

        public string supportCompany { get; set; } = null;

        public string supportEmail { get; set; }

        public bool? isActive { get; set; } = false;

        public DateTime? lastNotificationSentDate { get; set; } = null;

        public string token { get; set; }

        public string error { get; set; }


        public Registration()
        {
        }
    }

}
