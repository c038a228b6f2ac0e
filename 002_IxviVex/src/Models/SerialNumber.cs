/*
 * Holds one serial-number record with its domain, creation and expiry dates, optional duration in
 * months, active flag and an error message.
 */
using System;

namespace IxviVex.Models
{
    public class SerialNumber
    {
        public string domain { get; set; }
        public string serialNumber { get; set; }
        public DateTime? expiryDate { get; set; }
        public int? durationMonths { get; set; }
        public DateTime? createDate { get; set; }
        public bool isActive { get; set; }
        public string error { get; set; }
        public SerialNumber()
        {

        }
    }
}
