using Act.Framework;
using Act.Framework.Activities;
using Act.Framework.Associations;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.Groups;
using Act.Framework.Histories;
using Act.Framework.Opportunities;
using Act.Framework.PickLists;
using Act.Framework.Roles;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Gmail = Google.Apis.Gmail.v1.Data;

// ReSharper disable RedundantNameQualifier

namespace IxviVex
{
    /// <summary>
    /// Hackabuild of mostly copied functions from GLOBALS.ACT namespace.  Reason for duplication is to
    /// remove dependancy on the ACT! Global Assembly Cache version of ActFramework component.
    /// </summary>
    public class ActLibrary
    {
        /// <summary>
        /// _instance is for singleton
        /// </summary>
        private static ActLibrary _instance;

        /// <summary>
        /// constructor for ActLibrary object
        /// </summary>
        /// <param name="_PadFilename"></param>
        /// <param name="_Username"></param>
        /// <param name="_Password"></param>
        public ActLibrary(string _PadFilename, string _Username, string _Password)
        {
            // Logging on has to come before initialiseMembers, because ActDatabase and every
            // entity wrapper are built from the logged-on actfwk. A failed LogOn throws before any
            // member is set.
            actfwk = new ActFramework();
            actfwk.LogOn(_PadFilename, _Username, _Password);
            initialiseMembers();
        }

        /// <summary>
        /// constructor for the SDK connection: the database is the PAD file; the host is used by the Web API only
        /// </summary>
        public ActLibrary(string _Database, string _Host, string _Username, string _Password, bool _UseHost)
            : this(_Database, _Username, _Password)
        {
        }

        /// <summary>
        /// constructor for subclasses that log on later
        /// </summary>
        public ActLibrary()
        {
        }

        private void initialiseMembers()
        {
            this.Plugin = new Assembly((System.Reflection.Assembly)null);
            actDB = new ActDatabase(actfwk);

            this.Activities = new Activities(this);
            this.Companies = new Companies(this);
            this.Contacts = new Contacts(this);
            this.Groups = new Groups(this);
            this.Histories = new Histories(this);
            this.MutableEntities = new MutableEntities(this);
            this.Opportunities = new Opportunities(this);
            this.PickLists = new PickLists(this);
            this.Relationships = new Relationships(this);
            this.Teams = new Teams(this);
            this.Users = new Users(this);

            // Setting instance last means the static instance always refers to the most recently
            // constructed, fully initialised library.
            instance = this;
        }

        /// <summary>
        ///     singleton instance of ActLibrary object 
        /// </summary>
        public static ActLibrary instance
        {
            get
            {
                return _instance;
            }
            set
            {
                _instance = value;
            }
        }

        public ActFramework actfwk;

        public Assembly Plugin;
        public ActDatabase actDB;
        public Activities Activities;

        public Companies Companies;
        public Contacts Contacts;
        public Groups Groups;
        public Histories Histories;
        public Users Users;
        public MutableEntities MutableEntities;
        public Opportunities Opportunities;
        public PickLists PickLists;
        public Relationships Relationships;
        public Teams Teams;

        public static int MaximumCharacterFieldLength;

        public static string htmlLineTemplate;

        public static DateTime actMinDate;
        public static DateTime actMaxDate;
        public static DateTime actSmallDateMin;

        static ActLibrary()
        {
            // Character fields are capped at 450. The date bounds set the range that parseDate
            // corrects years against.
            MaximumCharacterFieldLength = 450;
            htmlLineTemplate = "{0}";
            actMinDate = new DateTime(1754, 1, 1, 0, 30, 0);
            actMaxDate = new DateTime(3000, 1, 1, 0, 30, 0);
            actSmallDateMin = new DateTime(1900, 1, 2);
        }

        /// <summary>
        /// Check if this ActLibrary object is logged in
        /// </summary>
        /// <returns>true or exception</returns>
        public bool isLoggedIn()
        {
            // A missing or logged-off framework throws NotLoggedOnException instead of returning
            // false.
            if (actfwk == null || !actfwk.IsLoggedOn)
                throw new NotLoggedOnException();
            return true;
        }

        /// <summary>
        ///     The current working directory of this .net application, with a trailing backslash.
        ///     NOT THE INSTALL PATH!!!
        /// </summary>
        public static string getExecutingPath()
        {
            // This is the process working directory, which can change at run time. A trailing
            // backslash is added when the path is not empty.
            var sPath = Directory.GetCurrentDirectory();
            if (String.IsNullOrEmpty(sPath)) { }
            else
            {
                while (!sPath.EndsWith(@"\"))
                    sPath += "\\";
            }
            return sPath;
        }

        /// <summary>
        ///     The installation path to IxviVex, for example:
        ///     %programfiles%/act!/actGa
        /// </summary>
        public string installpath
        {
            get
            {
                string sPath = new clsRegistry().GetStringValue(Registry.LocalMachine, @"SOFTWARE\ACT!\QuavoRa4Act", "InstallPath");

                // A blank registry value falls back to the relative "lib\" folder.
                if (string.IsNullOrWhiteSpace(sPath))
                    sPath = @"lib\";

                string val = sPath.EndsWith(@"\") ? sPath : sPath + @"\";
                if (!string.IsNullOrEmpty(val))
                    return val;

                sPath = getExecutingPath();

                if (sPath.EndsWith(@"\"))
                    return sPath;
                return sPath + @"\";
            }
        }

        /// <summary>
        ///     The subfolder for IxviVex XML Layout files
        /// </summary>
        public string layoutpath
        {
            get { return databasepath + "Layouts"; }
        }

        /// <summary>
        ///     The subfolder for IxviVex XML Report files
        /// </summary>
        public string reportpath
        {
            get { return databasepath + "Reports"; }
        }

        /// <summary>
        ///     The subfolder for IxviVex report templates
        /// </summary>
        public string templatepath
        {
            get { return databasepath + "Templates"; }
        }

        /// <summary>
        ///     The subfolder for IxviVex dashboard OLE documents
        /// </summary>
        public string dashboardpath
        {
            get { return databasepath + "Dashboards"; }
        }

        /// <summary>
        ///     The subfolder for IxviVex attachments
        /// </summary>
        public string attachmentpath
        {
            get { return databasepath + "Attachments"; }
        }

        /// <summary>
        ///     The workgroup path of the supplemental files of the current database
        /// </summary>
        public string databasepath
        {
            get { return actfwk.SupplementalFileManager.Workgroup.Path; }
        }

        /// <summary>
        ///     gets the full path of a subfolder of the database files folder
        /// </summary>
        /// <param name="SUBFOLDER">the subfolder name</param>
        /// <returns>full path to the subfolder</returns>
        public string GetDatabaseFilesFolder(string SUBFOLDER)
        {
            return string.Format(@"{0}{1}", databasepath, SUBFOLDER);
        }

        /// <summary>
        ///     The subfolder for the IxviVex plugin files
        /// </summary>
        public string PluginsFolder
        {
            get { return string.Format(@"{0}actGA\IxviVex", installpath); }
        }

        public static string getAppDataFileName(string filename)
        {
            string path = string.Format(@"{0}\TJC Consulting\IxviVex", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));

            // The folder is created on first use, so later writes under it do not fail for a
            // missing directory.
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            return string.Format(@"{0}\{1}", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), filename);
        }

        #region DB Files Path Methods

        public string getDBFilesFileName(string filename)
        {
            // "DB Files" is appended straight after databasepath, so this also depends on its
            // trailing separator.
            return string.Format(@"{0}DB Files\{1}", databasepath, filename);
        }

        /// <summary>
        ///     get the full name of any file in the IxviVex templatepath
        /// </summary>
        /// <param name="filename">filename to get the full path for</param>
        /// <returns>fully qualified filename of IxviVex Templates file</returns>
        public string getTemplateFileName(string filename)
        {
            return string.Format(@"{0}\{1}", templatepath, filename);
        }

        /// <summary>
        ///     gets the full path of a report file
        /// </summary>
        /// <param name="filename">report file</param>
        /// <returns>full path to report file</returns>
        public string getReportFileName(string filename)
        {
            return string.Format(@"{0}\{1}", reportpath, filename);
        }

        /// <summary>
        ///     gets the full path of an attachment file
        /// </summary>
        /// <param name="filename">the filename of the attachment file</param>
        /// <returns>the full path to the attachment file</returns>
        public string getAttachmentsFileName(string filename)
        {
            return string.Format(@"{0}\{1}", attachmentpath, filename);
        }
        #endregion

        /// <summary>
        ///     get a file in the temp folder from the passed in simple filename
        /// </summary>
        /// <param name="filename">file to get the full path for</param>
        /// <returns>fully qualified filename of file in Temp Path</returns>
        public static string getTempFileName(string filename)
        {
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
            {
                // Every invalid filename character is removed, not replaced, so "a:b.txt" becomes
                // "ab.txt".
                filename = string.Join("", filename.Split(Path.GetInvalidFileNameChars()));
            }

            return string.Format(@"{0}{1}", Path.GetTempPath(), filename);
        }

        /// <summary>
        ///     returns the path of a file in the IxviVex templatesfolder with the
        ///     latest Last Modified date.  This is to allow for versioned template
        ///     files in people's network.  You keep an old version in the template folder,
        ///     and then GsnAcTT or Generate Document Actions can select the later 
        ///     version.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="checkstartswith"></param>
        /// <returns></returns>
        public string getTemplateFileName(string filename, bool checkstartswith)
        {
            /* if filename already exists in the templates folder,
             * just return the full filename
             * */
            int 
                dotIndex;
            FileInfo[] 
                files;
            string 
                pattern;

            // An exact name match in the templates folder wins before any versioned lookup.
            if (File.Exists(String.Format(@"{0}\{1}", templatepath, filename)))
                return String.Format(@"{0}\{1}", templatepath, filename);

            // A wildcard goes before the extension, so "Quote.docx" searches for "Quote*.docx" and
            // also matches "Quote v2.docx". A name with no dot gets the wildcard appended.
            dotIndex = filename.LastIndexOf('.');

            if (dotIndex > -1 && dotIndex < filename.Length)
                pattern = filename.Insert(dotIndex, "*");
            else
                pattern = filename + "*";

            files = new DirectoryInfo(templatepath).GetFiles(pattern, SearchOption.TopDirectoryOnly);

            if (files.Length != 0)
            {
                List<FileInfo> sorted = new List<FileInfo>(files);
                // After sorting by modified date the last entry is taken as the newest version.
                // null is returned when nothing matches.
                sorted.Sort(new SortFileInfo_ByModifiedDate());
                return sorted[sorted.Count-1].FullName;
            }

            return null;
        }

        /// <summary>
        ///     get the full name of any file in the IxviVex installation "lib" folder
        /// </summary>
        /// <param name="filename">filename to get the full path for</param>
        /// <returns>fully qualified filename of IxviVex installation file</returns>
        public string getPluginsFileName(string filename)
        {
            return string.Format(@"{0}contixvivex\{1}", installpath, filename);
        }

        /// <summary>
        ///     get the full name of any file in the IxviVex installation "tools" folder
        /// </summary>
        /// <param name="filename">filename to get the full path for</param>
        /// <returns>fully qualified filename of IxviVex installation file</returns>
        public string getToolsFileName(string filename)
        {
            return string.Format(@"{0}tools\{1}", installpath, filename);
        }

        /// <summary>
        ///     get the full name of any file in the Desktop folder
        /// </summary>
        /// <param name="filename">filename to get the full path for</param>
        /// <returns>fully qualified filename of Desktop file</returns>
        public string getDesktopFileName(string filename)
        {
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
            {
                filename = string.Join("",filename.Split(Path.GetInvalidFileNameChars()));
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + @"\" + filename;
        }

        /// <summary>
        ///     Format a phone number nicely if it's a 10 or 11 digit phone number
        /// </summary>
        /// <param name="PHONE">Phone Number to format</param>
        /// <returns>formatted phone number</returns>
        public static string Format_Phone(string PHONE)
        {
            StringBuilder
                sb;
            string
                rval = "";
            int
                p;

            if (!string.IsNullOrEmpty(PHONE))
            {
                sb = new StringBuilder();
                for (p = 0; p < PHONE.Length; p++)
                {
                    if (char.IsDigit(PHONE[p]))
                        sb.Append(PHONE[p]);
                }

                rval = sb.ToString();
                // Only the digits are counted. 11 digits such as "61212345678" become "61 212 345
                // 678", and 10 digits such as "0412345678" become "0412.345.678". Any other count
                // returns the input unchanged.
                if (!string.IsNullOrEmpty(rval) && rval.Length == 11)
                    return rval.Substring(0, 2) + " " + rval.Substring(2, 3) + " " + rval.Substring(5, 3) + " " + rval.Substring(8);
                if (!string.IsNullOrEmpty(rval) && rval.Length == 10)
                    return rval.Substring(0, 4) + "." + rval.Substring(4, 3) + "." + rval.Substring(7, 3);
                return PHONE;
            }

            return "";
        }
        /// <summary>
        /// Correctly formats a phone number string
        /// </summary>
        /// <param name="PHONE">Phone Number to Format</param>
        /// <returns>Formatted Phone Number String</returns>
        public string formatPhoneNumberString(Act.Framework.Phones.PhoneNumber PHONE, bool bracketsAroundCountryCode = false)
        {
            if (PHONE != null)
            {
                if (!string.IsNullOrWhiteSpace(PHONE.RawNumber))
                {
                    if (bracketsAroundCountryCode)
                        return String.Format("[{0}]{1}", PHONE.CountryCode, PHONE.FormattedNumber);
                    else
                        return String.Format("{0}{1}", PHONE.CountryCode, PHONE.FormattedNumber);
                }

                else return "";
            }
            else return "";
        }
        /// <summary>
        /// Correctly formats a phone number string
        /// </summary>
        /// <param name="rawNumber">Phone Number to Format</param>
        /// <returns>Formatted Phone Number String</returns>
        public string formatPhoneNumberString(string rawNumber, string countryCodeString, bool bracketsAroundCountryCode = false)
        {
            if (!string.IsNullOrWhiteSpace(rawNumber))
            {
                if (!string.IsNullOrEmpty(countryCodeString))
                {
                    if (bracketsAroundCountryCode)
                        return "[" + countryCodeString + "]" + rawNumber;

                    else
                        return countryCodeString + " " + rawNumber;

                }
                else return rawNumber;

            }
            else return "";
        }
        /// <summary>
        /// Correctly format the phone number
        /// </summary>
        /// <param name="rawNumber">Phone number</param>
        /// <param name="countryName">Country Name</param>
        /// <param name="removeCountryCode">True if country code needs to be removed</param>
        /// <returns>Proper Phone Number</returns>
        public Act.Framework.Phones.PhoneNumber formatPhone(string rawNumber, string countryName, bool removeCountryCode)
        {
            int countryCode;
            Act.Framework.Phones.Mask mask;
            string number;

            // An empty or null country defaults to Australia.
            if (countryName == null || countryName == "")
                countryName = "Australia";

            countryCode = actfwk.PhoneManager.GetCountryCodeFromCountry(countryName);
            mask = actfwk.PhoneManager.GetDefaultMask(countryName, true);

            number = rawNumber.TrimStart(' ');

            // The leading country code is stripped only when it is the first text after leading
            // spaces, so "61412345678" with code 61 becomes "412345678".
            if (removeCountryCode && number.StartsWith(countryCode.ToString()))
                number = number.Substring(countryCode.ToString().Length);

            return new Act.Framework.Phones.PhoneNumber(number, rawNumber, mask, countryCode);
        }

        /// <summary>
        /// Correctly formats the phone number
        /// </summary>
        /// <param name="rawNumber">Phone Number</param>
        /// <param name="countryCodeString">Country Code</param>
        /// <param name="removeCountryCode">removes country code</param>
        /// <returns>formatted phone number</returns>
        public Act.Framework.Phones.PhoneNumber formatPhoneNumber(string rawNumber, string countryCodeString, bool removeCountryCode)
        {
            int countryCode;
            Act.Framework.Phones.Mask mask;
            string countryStr;
            string number;

            // An empty code defaults to 61. A non-numeric code makes Convert.ToInt16 throw.
            countryCode = Convert.ToInt16(string.IsNullOrWhiteSpace(countryCodeString) ? "61" : countryCodeString);
            countryStr = actfwk.PhoneManager.GetCountryFromCountryCode(countryCode);

            mask = actfwk.PhoneManager.GetDefaultMask(countryStr, true);
            number = rawNumber.TrimStart(' ');

            if (removeCountryCode && number.StartsWith(countryCode.ToString()))
                number = number.Substring(countryCode.ToString().Length);

            return new Act.Framework.Phones.PhoneNumber(number, rawNumber, mask, countryCode);
        }
        #region Date/Time Methods

        /// <summary>
        ///     Add a number of "business days" to the STARTDATE, skipping weekends in the generated date.
        /// </summary>
        /// <param name="STARTDATE">DateTime to Add Days To</param>
        /// <param name="ADD_DAYS">Business Days to Add</param>
        /// <returns>returns the resulting date time</returns>
        public static DateTime AddBusinessDays(DateTime STARTDATE, int ADD_DAYS)
        {
            DateTime dt;
            int i, cnt;

            dt = STARTDATE;
            // Going backwards, landing on a weekend jumps on to the Friday before, so Monday minus
            // 1 gives the previous Friday.
            if (ADD_DAYS < 0)
            {
                cnt = 0;
                while (cnt > ADD_DAYS)
                {
                    dt = dt.AddDays(-1);
                    if (dt.DayOfWeek == DayOfWeek.Saturday)
                        dt = dt.AddDays(-1);
                    else if (dt.DayOfWeek == DayOfWeek.Sunday)
                        dt = dt.AddDays(-2);
                    cnt--;
                }
                return dt;
            }

            i = 0;
            // Going forwards, landing on Saturday or Sunday jumps to Monday, so Friday plus 1
            // gives Monday. ADD_DAYS of 0 returns STARTDATE unchanged, even when it falls on a
            // weekend.
            while (i < ADD_DAYS)
            {
                dt = dt.AddDays(1);
                if (dt.DayOfWeek == DayOfWeek.Saturday)
                    dt = dt.AddDays(2);
                else if (dt.DayOfWeek == DayOfWeek.Sunday)
                    dt = dt.AddDays(1);
                i++;
            }
            return dt;
        }

        public static TimeSpan ParseDuration(string DURATION_STRING)
        {
            return ActivityDateTimeUtilities.ParseDurationString(DURATION_STRING);
        }

        public string Time_ToString(TimeSpan DURATION)
        {
            return ActivityDateTimeUtilities.DurationString(DURATION, false);
        }

        public DateTime? parseDate(string dateStr)
        {
            try
            {
                IFormatProvider culture = new CultureInfo("en-US", true);
                // ParseExact tries these formats in order, and "dd" needs two digits. So
                // "03/04/2023" matches dd/M/yyyy as 3 April, while "3/04/2023" falls through to
                // M/dd/yyyy as 4 March.
                string[] formats = new string[] { 
                    "dd/M/yyyy", 
                    "yyyy-M-dd", 
                    "M/dd/yy", 
                    "M/dd/yyyy", 
                    "M/d/yyyy", 
                    "M/d/yy", 
                    "d/MMM/yyyy", 
                    "d/MMM/yy", 
                    "yyyy-MM-dd", 
                    "dd MMMM yyyy",
                    "dd MMM yyyy"
                    };
                // Any parse failure, including a null dateStr, is caught and the method returns
                // null.
                DateTime tmpdate = DateTime.ParseExact(dateStr, formats, culture, DateTimeStyles.AllowWhiteSpaces);

                if (tmpdate.Year < actMinDate.Year)
                { // cannot handle this in millenium - need to behave consistently with email exchange
                    // "20" plus the last two digits of the year: 1023 gives "23", so newyear is
                    // 2023 and AddYears shifts by 1000.
                    int newyear = Convert.ToInt32("20" + tmpdate.Year.ToString().Substring(2));
                    tmpdate = tmpdate.AddYears(newyear-tmpdate.Year);
                }
                return tmpdate;
            }
            catch { }

            return null;
        }
        public DateTime? parseDate(string dateStr, string dateFormat)
        {
            try
            {
                string[] formats = new string[] { dateFormat };
                // With no format given this falls back to DateTime.Parse under the current
                // culture.
                DateTime tmpdate = (!string.IsNullOrEmpty(dateFormat) ? DateTime.ParseExact(dateStr, formats, Thread.CurrentThread.CurrentCulture, DateTimeStyles.AllowWhiteSpaces) : DateTime.Parse(dateStr));

                if (tmpdate.Year < actMinDate.Year)
                { // cannot handle this in millenium - need to behave consistently with email exchange
                    int newyear = Convert.ToInt32("20" + tmpdate.Year.ToString().Substring(2));
                    tmpdate = tmpdate.AddYears(newyear - tmpdate.Year);
                }
            
                return tmpdate; 
            }
            catch { }

            return null;
        }

        public DateTime? parseTime(string dateStr)
        {
            try
            {
                IFormatProvider culture = new CultureInfo("en-US", true);
                // This list has fewer formats than parseDate and no month names, so "3 Apr 2023"
                // returns null here.
                string[] formats = new string[] { 
                    "d/M/yyyy", 
                    "yyyy-M-d", 
                    "M/d/yy", 
                    "M/dd/yyyy"};
                return DateTime.ParseExact(dateStr, formats, culture, DateTimeStyles.AllowWhiteSpaces);
            }
            catch { }

            return null;
        }

        public static double ReturnDiffereceBetweenTwoDatesInMonths(DateTime startDateTime, DateTime endDateTime)
        {
            double transitions = 0.0;
            double remainder = 0.0;
            DateTime dt = startDateTime;

            // This counts whole months stepped from the start date, and the leftover days are then
            // divided by the length of the end month. From 15 Jan to 20 Mar there are 2 steps (to
            // 15 Feb and 15 Mar), plus 5/31, giving about 2.161.
            while (endDateTime > dt.AddMonths(1))
            {
                transitions += 1.0;
                dt = dt.AddMonths(1);
            }

            // When the end is on or before the start there are no transitions and no remainder, so
            // the result is 0.
            if (endDateTime > dt)
            {
                remainder = endDateTime.Subtract(dt).TotalDays;
            }

            // The divisor is the length of the end date's month, not the month being partly
            // covered.
            return transitions + (remainder / DateTime.DaysInMonth(endDateTime.Year, endDateTime.Month));
        }

        public bool isWeekend(DateTime _date)
        {
            if (_date.DayOfWeek == DayOfWeek.Saturday || _date.DayOfWeek == DayOfWeek.Sunday)
                return true;
            return false;
        }

        public bool isWorkDay(DateTime _date)
        {
            return !isWeekend(_date);
        }

        public TimeUnits getTimeUnit(string _tu)
        {
            // Matching ignores case. An unknown unit, or an empty string, falls back to DAYS.
            switch (_tu.ToUpper())
            {
                case "SECONDS":
                    return TimeUnits.SECONDS;
                case "MINUTES":
                    return TimeUnits.MINUTES;
                case "HOURS":
                    return TimeUnits.HOURS;
                case "DAYS":
                    return TimeUnits.DAYS;
                case "WEEKS":
                    return TimeUnits.WEEKS;
                case "MONTHS":
                    return TimeUnits.MONTHS;
                case "YEARS":
                    return TimeUnits.YEARS;
            }

            return TimeUnits.DAYS;
        }

        public static string Plural(int count, string singleSuffix = "", string puralSuffix = "s")
        {
            // Only a count of exactly 1 uses the singular suffix, so 0 and negative counts take
            // the plural.
            return count == 1 ? singleSuffix : puralSuffix;
        }
        #endregion

        #region String Methods
        /// <summary>
        ///     Returns a version of FILENAME stripped of any invalid filename characters. Invalid
        ///     characters are obtained from the GetInvalidPathChars() Microsoft
        ///     static System.IO method, plus I've added in the '/' pathdelimiter as well.
        /// </summary>
        /// <param name="FILENAME">Filename to clean</param>
        /// <returns>string with no invalid filename characters</returns>
        public static string CleanFilename(string FILENAME)
        {
            string
                rval = "";
            List<char>
                invalidChars;
            int
                i;
            char
                c;

            // Invalid path characters are removed, not invalid filename characters, with '/' added
            // to them.
            invalidChars = new List<char>(Path.GetInvalidPathChars());
            invalidChars.Add('/'); // I add FORWARDSLASH manually because path string escape sequences like C:\ in ADO.Net connections

            for (i = 0; i < FILENAME.Length; i++)
            {
                c = FILENAME[i];
                if (!invalidChars.Contains(c))
                    rval += c.ToString();
            }

            return rval;
        }

        /// <summary>
        ///     Returns a version of FILENAME stripped of any invalid filename characters. Invalid
        ///     characters are obtained from the GetInvalidPathChars() Microsoft
        ///     static System.IO method, plus I've added in the '/' pathdelimiter as well.
        /// </summary>
        /// <param name="FILENAME">Filename to clean</param>
        /// <param name="REPLACE_CHAR">character to replace any invalid filename char with</param>
        /// <returns>string with no invalid filename characters</returns>
        public static string CleanFilename(string FILENAME, string REPLACE_CHAR)
        {
            string
                rval = "";
            List<char>
                invalidChars;
            int
                i;
            char
                c;

            // Same character set as CleanFilename. Each removed character is replaced by
            // REPLACE_CHAR when that is not empty.
            invalidChars = new List<char>(Path.GetInvalidPathChars());
            invalidChars.Add('/'); // I add FORWARDSLASH manually because path string escape sequences like C:\ in ADO.Net connections

            for (i = 0; i < FILENAME.Length; i++)
            {
                c = FILENAME[i];
                if (invalidChars.Contains(c))
                {
                    if (!string.IsNullOrEmpty(REPLACE_CHAR))
                        rval += REPLACE_CHAR;
                    continue;
                }
                rval = rval + c;
            }
            return rval;
        }

        /// <summary>
        ///     Convert and string List into one single, semicolon delimited string
        /// </summary>
        /// <param name="OBJECTS">List of Strings to convert</param>
        /// <returns>list of strings, semi-colon delimited</returns>
        public static string ListToString(List<string> OBJECTS)
        {
            StringBuilder
                sb;

            sb = new StringBuilder();

            foreach (string o in OBJECTS)
            {
                try
                {
                    // Every item is followed by "; ", and the trailing separator is trimmed at the
                    // end, so ["a","b"] gives "a; b".
                    sb.AppendFormat("{0}; ", o);
                }
                catch { }
            }

            return sb.ToString().TrimEnd(' ', ';');
        }

        /// <summary>
        ///     Converts single, semicolon delimited String into a String List
        /// </summary>
        /// <param name="STRING">String of semi-colon delimited strings</param>
        /// <returns>List string of strings that were semi-colon delimited</returns>
        public static List<string> StringToList(string STRING)
        {
            List<string> retval = new List<string>();
            // Empty entries are removed before trimming, so "a; ;b" gives "a", "" and "b". A null
            // STRING throws.
            foreach (string c in STRING.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    retval.Add(c.Trim());
                }
                catch { }
            }

            return retval;
        }

        /// <summary>
        ///     trims the length of TEXT to LENGTH
        /// </summary>
        /// <param name="TEXT">text that needs to be trimmed</param>
        /// <param name="LENGTH">length of the trim</param>
        public string TrimToLength(string TEXT, int LENGTH)
        {
            // Null and empty text are returned unchanged.
            if (!string.IsNullOrEmpty(TEXT) && TEXT.Length > LENGTH)
                return TEXT.Substring(0, LENGTH);
            return TEXT;
        }

        /// <summary>
        ///     Format a string Australian Business Number nicely
        /// </summary>
        /// <param name="RAW_ABN">ABN to format</param>
        /// <returns>well formed ABN</returns>
        public static string Format_ABN(string RAW_ABN)
        {
            // Only an 11-character input is grouped as 2-3-3-3, so "51824753556" becomes "51 824
            // 753 556".
            if (!string.IsNullOrEmpty(RAW_ABN) && RAW_ABN.Length == 11)
                return RAW_ABN.Substring(0, 2) + " " + RAW_ABN.Substring(2, 3) + " " + RAW_ABN.Substring(5, 3) + " " + RAW_ABN.Substring(8);
            return RAW_ABN;
        }

        /// <summary>
        ///     Attempt to Abbriveidated the Fully Spelled Out STATE to the two digit abbriveiation
        /// </summary>
        /// <param name="STATE"></param>
        /// <returns></returns>
        public string Get_AbbrieviatedState(string STATE)
        {
            PickList
                pl;

            // Values of three characters or fewer, such as "NSW", are taken as already abbreviated
            // and returned unchanged. When nothing matches, the input comes back as it was.
            if (string.IsNullOrEmpty(STATE) || STATE.Length > 3)
            {
                pl = PickLists.getPickList("Addresses - States", false);
                if (pl != null)
                {
                    foreach (PickListItem item in pl.Items)
                    {
                        if (item.Description == STATE)
                            return item.Value.ToString();
                    }
                }
            }
            return STATE;
        }

        /// <summary>
        ///     Format a well formed address by pass in DataTable "Contacts" row components
        /// </summary>
        /// <param name="ADDRESS1">Address Line 1</param>
        /// <param name="ADDRESS2">Address Line 2</param>
        /// <param name="ADDRESS3">Address Line 3</param>
        /// <param name="SUBURB">Suburb</param>
        /// <param name="STATE">State</param>
        /// <param name="POSTCODE">Postcode</param>
        /// <param name="COUNTRY">Country</param>
        /// <returns></returns>
        public static string Format_Address_SingleLine(
            string ADDRESS1, 
            string ADDRESS2, 
            string ADDRESS3, 
            string SUBURB, 
            string STATE, 
            string POSTCODE, 
            string COUNTRY
            )
        {
            StringBuilder
                rval;

            rval = new StringBuilder();
            if (!string.IsNullOrEmpty(ADDRESS1))
                rval.Append(ADDRESS1);
            if (!string.IsNullOrEmpty(ADDRESS2))
            {
                if (rval.Length > 0)
                    rval.Append(" ");
                rval.Append(ADDRESS2);
            }
            if (!string.IsNullOrEmpty(ADDRESS3))
            {
                if (rval.Length > 0)
                    rval.Append(", ");
                rval.Append(ADDRESS3);
            }
            if (!string.IsNullOrEmpty(SUBURB))
            {
                if (rval.Length > 0)
                    rval.Append(", ");
                rval.Append(SUBURB);
            }
            // STATE follows SUBURB after a single space. Without a suburb it is separated by a
            // comma.
            if (!string.IsNullOrEmpty(STATE))
            {
                if (!string.IsNullOrEmpty(SUBURB))
                    rval.Append(" ");
                else if (rval.Length > 0)
                    rval.Append(", ");
                rval.Append(STATE);
            }
            // POSTCODE follows SUBURB or STATE after a space. So "1 Main St", "Unit 2", "",
            // "Sydney", "NSW", "2000", "Australia" gives "1 Main St Unit 2, Sydney NSW 2000,
            // Australia".
            if (!string.IsNullOrEmpty(POSTCODE))
            {
                if (!string.IsNullOrEmpty(SUBURB) || !string.IsNullOrEmpty(STATE))
                    rval.Append(" ");
                else if (rval.Length > 0)
                    rval.Append(", ");
                rval.Append(POSTCODE);
            }
            if (!string.IsNullOrEmpty(COUNTRY))
            {
                if (rval.Length > 0)
                    rval.Append(", ");
                rval.Append(COUNTRY);
            }

            return rval.ToString();
        }

        /// <summary>
        ///     Format a comma-separated well formed address by pass in DataTable "Contacts" row components
        /// </summary>
        /// <param name="ADDRESS1">Address Line 1</param>
        /// <param name="ADDRESS2">Address Line 2</param>
        /// <param name="ADDRESS3">Address Line 3</param>
        /// <param name="SUBURB">Suburb</param>
        /// <param name="STATE">State</param>
        /// <param name="POSTCODE">Postcode</param>
        /// <param name="COUNTRY">Country</param>
        public static string Format_Address_CommaSeparated(
            string ADDRESS1,
            string ADDRESS2,
            string ADDRESS3,
            string SUBURB,
            string STATE,
            string POSTCODE,
            string COUNTRY
            )
        {
            StringBuilder
                rval;

            rval = new StringBuilder();
            if (!string.IsNullOrEmpty(ADDRESS1))
                rval.Append(ADDRESS1);
            if (!string.IsNullOrEmpty(ADDRESS2))
            {
                if (rval.Length > 0)
                    rval.Append(", ");
                rval.Append(ADDRESS2);
            }
            if (!string.IsNullOrEmpty(ADDRESS3))
            {
                if (rval.Length > 0)
                    rval.Append(", ");
                rval.Append(ADDRESS3);
            }
            if (!string.IsNullOrEmpty(SUBURB))
            {
                if (rval.Length > 0)
                    rval.Append(", ");
                rval.Append(SUBURB);
            }
            if (!string.IsNullOrEmpty(STATE))
            {
                if (rval.Length > 0)
                    rval.Append(", ");
                rval.Append(STATE);
            }
            if (!string.IsNullOrEmpty(POSTCODE))
            {
                if (rval.Length > 0)
                    rval.Append(", ");
                rval.Append(POSTCODE);
            }
            if (!string.IsNullOrEmpty(COUNTRY))
            {
                if (rval.Length > 0)
                    rval.Append(", ");
                rval.Append(COUNTRY);
            }

            return rval.ToString();
        }
        #endregion

        #region Convertor Methods
        /// <summary>
        ///     attempts to parse an integer from the _StringValue,
        ///     but if it fails then returns _DefaultValue
        /// </summary>
        /// <param name="_StringValue">string to parse</param>
        /// <param name="_DefaultValue">value to return if parse fails</param>
        /// <returns></returns>
        public static int convert_StringToInt(string _StringValue, int _DefaultValue)
        {
            int convertedVal;

            if (!int.TryParse(_StringValue, out convertedVal))
                return _DefaultValue;
            return convertedVal;
        }

        /// <summary>
        /// Method to determine $ values in SUBJECT or POSTDATE text
        /// </summary>
        /// <param name="STR"></param>
        /// <returns></returns>
        public static decimal? ExtractDollarValue(string STR)
        {
            string val = string.Empty;
            bool collect = false;
            bool foundDecimalPoint = false;

            // Collecting starts at a '$' and stops at the first character that is not a digit and
            // not the first '.'. "Paid $1,200" gives 1, because the comma ends the number, and
            // "$12.50." gives 12.50.
            foreach (var c in STR)
            {
                if (c == '$')
                    collect = true;
                else
                {
                    if (collect)
                    {
                        if (Char.IsDigit(c))
                            val += c.ToString();

                        else if (c == '.' && !foundDecimalPoint)
                        {
                            val += c.ToString();
                            foundDecimalPoint = true;
                        }
                        else
                            break;
                    }
                }
            }
            
            // The trailing '.' is trimmed so that "$5." still parses as 5. Text with no '$' and no
            // digits after one returns null.
            if (!string.IsNullOrEmpty(val) && decimal.TryParse(val.TrimEnd('.'), out decimal convertedVal))
                return convertedVal;
            return null;
        }

        /// <summary>
        /// Extracts a value after a $ sign and return as a decimal (double) or null if not found
        /// </summary>
        /// <param name="STR"></param>
        /// <returns></returns>
        public static double? ExtractDollarValue_AsDouble(string STR)
        {
            string val = string.Empty;
            bool collect = false;
            bool foundDecimalPoint = false;

            foreach (var c in STR)
            {
                if (c == '$')
                    collect = true;
                else
                {
                    if (collect)
                    {
                        if (Char.IsDigit(c))
                            val += c.ToString();

                        else if (c == '.' && !foundDecimalPoint)
                        {
                            val += c.ToString();
                            foundDecimalPoint = true;
                        }
                        else
                            break;
                    }
                }
            }

            // Same scan as the decimal version. Only the parse target differs.
            if (!string.IsNullOrEmpty(val) && double.TryParse(val.TrimEnd('.'), out double convertedVal))
                return convertedVal;
            return null;
        }

        public static decimal? ExtractDollarValue(string STR, out string STR_WITHOUTDOLLAR)
        {
            STR_WITHOUTDOLLAR = String.Empty;
            string val = string.Empty;
            bool collect = false;
            bool foundDecimalPoint = false;
            bool amountEnded = false;
            // Each '$' clears val, so the last amount in the text wins; an amount ends at the first
            // character that is not a digit and not its first '.'. Every character after the
            // first '$' is kept out of STR_WITHOUTDOLLAR, so "Invoice $250 paid" returns 250 with
            // "Invoice".
            foreach (var c in STR)
            {
                if (c == '$')
                {
                    collect = true;
                    val = "";
                    foundDecimalPoint = false;
                    amountEnded = false;
                }
                else
                {
                    if (collect)
                    {
                        if (Char.IsDigit(c) && !amountEnded)
                            val += c.ToString();

                        else if (c == '.' && !foundDecimalPoint && !amountEnded)
                        {
                            val += c.ToString();
                            foundDecimalPoint = true;
                        }
                        else
                            amountEnded = true;
                    }
                    else
                        STR_WITHOUTDOLLAR += c.ToString();
                }
            }

            if (!string.IsNullOrEmpty(STR_WITHOUTDOLLAR))
                STR_WITHOUTDOLLAR = STR_WITHOUTDOLLAR.Trim();

            if (!string.IsNullOrEmpty(val) && decimal.TryParse(val.TrimEnd('.'), out decimal convertedVal))
                return convertedVal;
            return null;
        }

        /// <summary>
        ///     attempts to parse a decimal from the _StringValue,
        ///     but if it fails then returns _DefaultValue
        /// </summary>
        /// <param name="_StringValue">string to parse</param>
        /// <param name="_DefaultValue">value to return if parse fails</param>
        /// <returns></returns>
        public static decimal convert_StringToDecimal(string _StringValue, decimal _DefaultValue)
        {
            decimal convertedVal;
            // A leading "$" is accepted by removing every "$" first. A null _StringValue throws.
            if (!decimal.TryParse(_StringValue.Replace("$", ""), out convertedVal))
            {
                return _DefaultValue;
            }

            return convertedVal;
        }

        public static object formatDecimalValue(decimal _Value)
        {
            // Zero is shown as an empty string, not as 0.
            if (_Value == 0) { return ""; }
            else return _Value;
        }

        public static object formatDateValue(DateTime _Value)
        {
            // MinValue and MaxValue are treated as "no date" and shown as empty.
            if ((_Value == DateTime.MinValue) || (_Value == DateTime.MaxValue)) { return String.Empty; }
            else return _Value.ToString("yyyy-MM-dd");
        }

        public static object formatDateTimeValue(DateTime _Value)
        {
            if ((_Value == DateTime.MinValue) || (_Value == DateTime.MaxValue)) { return String.Empty; }
            else return _Value.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static object formatTimeValue(DateTime _Value)
        {
            if ((_Value == DateTime.MinValue) || (_Value == DateTime.MaxValue)) { return String.Empty; }
            else return _Value.ToShortTimeString();
        }

        public static string formatTimeValue(TimeSpan _Value)
        {
            var rvalue = "";
            // Only the Hours and Minutes components are used, so whole days and seconds do not
            // appear, and a zero span gives "".
            if (_Value.Hours != 0) 
            {
                rvalue += string.Format("{0:0} Hour{1}", _Value.Hours, _Value.Hours > 1 ? "s" : "");
            }
            if (_Value.Minutes != 0)
            {
                rvalue += string.Format("{0:0} Minute{1}", _Value.Minutes, _Value.Minutes > 1 ? "s" : "");
            }
            return rvalue;
        }

        /// <summary>
        /// Validates an email address using the Microsoft Online v7 non-strict recommendations, 
        /// allows for sub-domains after the @ in the email address. An empty value counts as valid.
        /// </summary>
        /// <param name="_EmailAddress">string or integer to validate</param>
        /// <returns>true if email address is empty or valid</returns>
        public static bool validate_EmailAddress(object _EmailAddress)
        {
            // Null or empty input counts as valid. The pattern is not anchored, so any text that
            // contains word@word somewhere passes.
            if (_EmailAddress == null
                || _EmailAddress.ToString() == string.Empty
                || new Regex(@"[\w\.]+@[\w\.]+").IsMatch(_EmailAddress.ToString()))
            {
                return true;
            }
            return false;
        }
        #endregion

        #region Details Field Methods

        public static string clean_Details(string formattedText)
        {
            if (!string.IsNullOrWhiteSpace(formattedText))
            {
                if (string.IsNullOrEmpty(formattedText))
                    return "";
                // RTF is tested before HTML so that RTF text containing "<html" is still treated
                // as RTF.
                if (formattedText.StartsWith("{\\rtf"))
                    return Converters.RTFToPlainText(formattedText);
                // The HTML test matches "<html" anywhere, in any case, but "<div" only at the very
                // start.
                if (formattedText.IndexOf("<html", StringComparison.OrdinalIgnoreCase) > -1
                    || formattedText.StartsWith("<div"))
                    return Converters.HTMLToPlainText(formattedText);
            }
            return formattedText;
        }

        /// <summary>
        /// The return value is true only when a conversion happened. htmlRemoved is true for HTML,
        /// false for RTF and null when the text was returned as is.
        /// </summary>
        public static bool PlainTextDetails(string formattedText, out string plainText, out bool? htmlRemoved)
        {
            if (!string.IsNullOrWhiteSpace(formattedText))
            {
                if (formattedText.StartsWith(@"{\rtf"))
                {
                    plainText = Converters.RTFToPlainText(formattedText);
                    htmlRemoved = false;
                    return true;
                }
                if (formattedText.IndexOf("<html", StringComparison.OrdinalIgnoreCase) > -1
                    || formattedText.StartsWith("<div"))
                {
                    plainText = Converters.HTMLToPlainText(formattedText);
                    htmlRemoved = true;
                    return true;
                }
            }
            plainText = formattedText;
            htmlRemoved = null;
            return false;
        }
        #endregion

        /// <summary>
        ///     Translates a normal case String that is already All Upper or All Lowercase to Proper Case
        /// </summary>
        /// <param name="s">string to title case</param>
        /// <returns>title-cased string</returns>
        public static string ToProperCase(string s)
        {
            string result;
            char[] delim;
            string[] words;
            int i;
            string w;

            result = "";
            delim = new char[] { ' ' };

            //BEFORE WE BREAKDOWN WORD-BY-WORD, MAKE ENTIRE LINE INTO LOWERCASE WHICH DEFAULTS TO MIXED CASE...
            s = s.ToLower();

            words = s.Split(delim);
            for (i = 0; i < words.Length; i++)
            {
                w = words[i];

                if (w.Length == 0)
                {
                    result = result + " ";
                    continue;
                }

                // Each word, including the last, is followed by a space, and runs of spaces are
                // kept, so "JOHN  SMITH" becomes "John  Smith " with a trailing space.
                result = result + char.ToUpper(w[0]) + w.Substring(1, w.Length - 1) + " ";
            }

            return result;
        }

        /// <summary>
        ///     Translates a normal case String that is already All Upper or All Lowercase to Proper Case
        /// </summary>
        /// <param name="strText">string to title case</param>
        /// <returns>title-cased string</returns>
        public static string ToInitialCaps(string strText)
        {
            // Lowercasing first lets ToTitleCase change all-capital words, which it otherwise
            // leaves untouched.
            return new CultureInfo("en-US").TextInfo.ToTitleCase(strText.ToLower());
        }

        public bool isActForWebInstallation()
        {
            try
            {
                // Any failure while reading the install path counts as not being an ActForWeb
                // installation.
                return installpath.Contains("ActForWeb");
            }
            catch { return false; }
        }

        public bool UseHTMLDetails()
        {
            // HTML details are used only when the database major version is 22 or later.
            return actDB.Version.Major >= 22;
        }

        public string FormatHTMLDetails(string plainText)
        {
            // Blank lines are dropped by the split, the ## markers are removed, and each remaining
            // line is wrapped with htmlLineTemplate.
            string h;
            StringBuilder sb;
            string[] lines;
            int i;

            if (string.IsNullOrWhiteSpace(plainText))
                return "";
            lines = plainText.Split(new char[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            sb = new StringBuilder();
            for (i = 0; i < lines.Length; i++)
            {
                h = lines[i];
                h = h.Replace("##CONTENT##", "").Replace("##CHECKED##", "");
                h = h.Replace("##BOLD##", "").Replace("##ITALIC##", "").Replace("##STRIKEOUT##", "");
                sb.Append(string.Format(htmlLineTemplate, h));
            }
            return sb.ToString();
        }

        public void setCalendarPermissions(Act.Framework.Users.User USER, Act.Framework.CalendarDelegates.CalendarAccessLevel ACCESSLEVEL)
        {
            Act.Framework.CalendarDelegates.UserCalendarDelegate[]
                dela;
            Act.Framework.CalendarDelegates.UserCalendarDelegate
                delc;
            int
                i;

            dela = actfwk.CalendarDelegates.UserDelegateList();

            for (i = 0; i < dela.Length; i++)
            {
                delc = dela[i];
                // Only delegates in the Standard role are changed. The whole array, changed or
                // not, is written back for USER.
                if (delc.RoleID == actfwk.Roles.Role_Standard.RoleID)
                {
                    delc.CalendarAccessLevel = ACCESSLEVEL;
                }

            }

            actfwk.CalendarDelegates.UpdateDelegateAccess(USER.ID, dela);
        }

        /// <summary>
        ///     sets the calendar access level of the standard role delegates for a user
        /// </summary>
        /// <param name="USER"></param>
        /// <param name="ACCESSLEVEL"></param>
        /// <param name="DELEGATEARRAY"></param>
        public void setCalendarPermissions(
            Act.Framework.Users.User USER,
            Act.Framework.CalendarDelegates.CalendarAccessLevel ACCESSLEVEL,
            Act.Framework.CalendarDelegates.UserCalendarDelegate[] DELEGATEARRAY
            )
        {
            Act.Framework.CalendarDelegates.UserCalendarDelegate
                delc;
            int
                i;

            for (i = 0; i < DELEGATEARRAY.Length; i++)
            {
                delc = DELEGATEARRAY[i];
                // This changes the entries of the caller's array in place before writing it for
                // USER.
                if (delc.RoleID == actfwk.Roles.Role_Standard.RoleID)
                {
                    delc.CalendarAccessLevel = ACCESSLEVEL;
                }
            }

            actfwk.CalendarDelegates.UpdateDelegateAccess(USER.ID, DELEGATEARRAY);
        }

        /// <summary>
        ///     grants calendar access to each of the passed in users
        /// </summary>
        /// <param name="USERS"></param>
        public void grantCalendarPermissions(Act.Framework.Users.User[] USERS)
        {
            Act.Framework.CalendarDelegates.UserCalendarDelegate[]
                existingDELEGATES;
            int
                i;
            Act.Framework.Users.User
                user;

            // The delegate list is read once, and the same array is changed and written back for
            // every user in USERS.
            existingDELEGATES = actfwk.CalendarDelegates.UserDelegateList();

            for (i = 0; i < USERS.Length; i++)
            {
                user = USERS[i];
                setCalendarPermissions(user, Act.Framework.CalendarDelegates.CalendarAccessLevel.Free, existingDELEGATES);
            }
        }

        public static CultureInfo getSystemRegionalSettings()
        {
            // This uses the system default locale, not the current user's regional settings.
            return new CultureInfo((int)GetSystemDefaultLCID());
        }

        [DllImport("kernel32.dll")]
        private static extern uint GetSystemDefaultLCID();

        /// <summary>
        /// Rounds to the closest multiple of a step
        /// </summary>
        /// <param name="_Value">Value to round</param>
        /// <param name="_Multiple">Multiple to round multiple_steps by</param>
        /// <returns></returns>
        public static decimal MRound(decimal _Value, decimal _Multiple)
        {
            // decimal.Round uses banker's rounding, so MRound(25, 10) gives 20 while MRound(35,
            // 10) gives 40. A _Multiple of zero throws DivideByZeroException.
            return decimal.Round((_Value / _Multiple), 0) * _Multiple;
        }
    }
}
