/*
 * Files Graph messages as Act! histories by blocking on the Web API client's async calls. The Api
 * property signs in lazily and caches both email history types. The lookups store matched contacts
 * or companies in fields that AlreadyAttached and RecordHistory then read. Each message's body,
 * optionally prefixed with address headers, becomes the history details. Temporary files for
 * emails and attachments go in one folder beside the executing path, named by GUID or as given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IxviVex.WebApi;
using Message = Microsoft.Graph.Message;
using Recipient = Microsoft.Graph.Recipient;

namespace IxviVex
{
	/// <summary>
	/// Files messages as Act! histories through the Act! Web API (ActWebApi), as QuavoRaActSDK does through the SDK.
	/// GetActContacts or GetActCompanies and GetMyUser run before RecordHistory; matches are kept until the next lookup,
	/// so one instance handles one message at a time.
	/// </summary>
	internal class QuavoRaActAPI : QuavoRaAct
	{
		/// <summary>
		/// Stays null until a sign-in passes every check in Api, so each use before then signs in
		/// again.
		/// </summary>
		private ActWebApi api;

		/// <summary>
		/// Both history types are set by Api before the client is cached, and are read only after
		/// Api has been touched.
		/// </summary>
		private HistoryType htEmailReceived;

		private HistoryType htEmailSent;

		/// <summary>
		/// Null means no lookup ran or the lookup had no filter; RecordHistory refuses to run when
		/// the list it links to is null.
		/// </summary>
		private List<Contact> actContacts;

		private List<Contact> actCompanies;

		private readonly string tempFolder;

		public QuavoRaSettings s { get; set; }

		public object myUser { get; set; }

		public QuavoRaActAPI(QuavoRaSettings settings)
		{
			s = settings;
			// The trailing separator lets the Get*Filename methods append a name by plain
			// concatenation.
			tempFolder = Path.Combine(Assembly.GetExecutingPath(), "ActWebApiTemp") + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(tempFolder);
		}

		/// <summary>
		/// The Web API client, signed in on first use, when the history types named in the settings are looked up.
		/// A refused sign-in or a missing history type throws, and the next use tries again.
		/// </summary>
		private ActWebApi Api
		{
			get
			{
				if (api != null)
					return api;
				Logging.WriteLine("Connecting to the Act! Web API " + s.actWebApiUrl + " (" + s.actDatabase + ") as " + s.actUsername, null, true, false, false, null);
				// Task.Run keeps the blocking construction off the caller's synchronisation
				// context, as Run does for later calls.
				ActWebApi client = Task.Run(() => new ActWebApi(s.actWebApiUrl, s.actDatabase, s.actUsername, s.actPassword)).GetAwaiter().GetResult();
				// A blank bearer token is treated as a refused sign-in before any history type is
				// requested.
				if (string.IsNullOrWhiteSpace(client.BearerToken))
					throw new Exception("The Act! Web API refused the sign-in of " + s.actUsername);
				htEmailReceived = Run(() => client.GetHistoryTypeAsync(s.emailReceivedHistory));
				htEmailSent = Run(() => client.GetHistoryTypeAsync(s.emailSentHistory));
				// Each missing history type name is logged on its own before the single exception
				// below, so both show when both are absent.
				foreach (string missing in new[] { htEmailReceived == null ? s.emailReceivedHistory : null, htEmailSent == null ? s.emailSentHistory : null }.Where(x => x != null))
					Logging.WriteLine("History type '" + missing + "' not found in Act!", null, true, true, false, null);
				if (htEmailReceived == null || htEmailSent == null)
					throw new Exception("The history types in the settings are not all in Act!");
				// The client is cached only here, after every check has passed.
				return api = client;
			}
		}

		/// <summary>
		/// Runs a Web API call away from the caller's synchronisation context and waits for it.
		/// </summary>
		private static T Run<T>(Func<Task<T>> call) => Task.Run(call).GetAwaiter().GetResult();

		public void ClearTempFolder()
		{
			int deleted = 0;
			// A missing folder yields an empty array, so nothing is deleted and nothing is logged.
			foreach (string file in Directory.Exists(tempFolder) ? Directory.GetFiles(tempFolder) : new string[0])
			{
				// A file that cannot be deleted is logged and skipped; only successful deletions
				// are counted.
				try
				{
					File.Delete(file);
					deleted++;
				}
				catch (Exception ex)
				{
					Logging.WriteLine(Path.GetFileName(file) + " not deleted: " + Logging.InnerExceptionMessage(ex, true), null, true, false, false, null);
				}
			}
			if (deleted > 0)
				Logging.WriteLine(deleted + " temporary file" + (deleted == 1 ? "" : "s") + " deleted", null, true, false, false, null);
		}

		public void ClearMyUser()
		{
			myUser = null;
		}

		/// <summary>
		/// The mailbox's Act! user, or the signed-in user when that name is blank or not found.
		/// </summary>
		public void GetMyUser(string actUsername)
		{
			ActWebApi client = Api;
			// A blank name skips the lookup. Then, as with a name that is not found, the settings'
			// username is used. If that also fails, myUser stays null and RecordHistory throws.
			myUser = string.IsNullOrWhiteSpace(actUsername) ? null : Run(() => client.GetUserByLogonNameAsync(actUsername));
			if (myUser == null)
			{
				Logging.WriteLine("Act! user '" + actUsername + "' not found, using " + s.actUsername, null, true, false, false, null);
				myUser = Run(() => client.GetUserByLogonNameAsync(s.actUsername));
			}
		}

		public void GetActContacts(string[] emailAddresses, string[] searchFieldnames, bool includeUserRecords, string subjectIdentifierStart, string subjectIdentifierEnd, string emailSubject)
		{
			// Cleared first so that, when the filter is null, matches from the previous message
			// are not reused.
			actContacts = null;
			string filter = LookupFilter(emailAddresses, searchFieldnames, subjectIdentifierStart, subjectIdentifierEnd, emailSubject);
			if (filter != null)
				actContacts = Run(() => Api.GetRecordsAsync(50, 0, filter, false)).Where(c => includeUserRecords || !c.IsUser).ToList();
		}

		public void GetActCompanies(string[] emailAddresses, string[] searchFieldnames, bool includeUserRecords, string subjectIdentifierStart, string subjectIdentifierEnd, string emailSubject)
		{
			actCompanies = null;
			string filter = LookupFilter(emailAddresses, searchFieldnames, subjectIdentifierStart, subjectIdentifierEnd, emailSubject);
			// Companies are not filtered by includeUserRecords.
			if (filter != null)
				actCompanies = Run(() => Api.GetCustomEntities<Contact>("companies", filter));
		}

		/// <summary>
		/// "$filter=" with each field equal to each address, or, when subject markers are set, to each identifier in
		/// the subject (also with the start marker before it), joined by "or"; null when there is nothing to look for.
		/// </summary>
		private string LookupFilter(string[] emailAddresses, string[] searchFieldnames, string subjectIdentifierStart, string subjectIdentifierEnd, string emailSubject)
		{
			// Null addresses count as none, and blank entries are removed.
			IEnumerable<string> values = (emailAddresses ?? new string[0]).Where(a => !string.IsNullOrWhiteSpace(a));
			// When either marker is set, the subject's identifiers replace the addresses entirely.
			// With a settings start marker "#" and identifier "123", both "#123" and "123" are
			// searched.
			if (!string.IsNullOrWhiteSpace(subjectIdentifierStart) || !string.IsNullOrWhiteSpace(subjectIdentifierEnd))
				values = (QuavoRaMain.GetSubjectLineIdentifiers(subjectIdentifierStart, subjectIdentifierEnd, emailSubject) ?? new List<string>())
					.SelectMany(id => string.IsNullOrWhiteSpace(s.subjectIdentifierStart) ? new[] { id } : new[] { s.subjectIdentifierStart + id, id });
			// Every field is paired with every value. Fields Email and Email2 with value a@x give
			// "Email eq 'a@x'" and "Email2 eq 'a@x'", later joined by "or".
			List<string> conditions = (searchFieldnames ?? new string[0]).SelectMany(field => values.Select(v => field + " eq " + Quote(v))).ToList();
			Logging.Write("Looking up " + string.Join(" or ", conditions) + " ", false, false, false);
			// The whole condition string is URI-escaped, so quotes and spaces survive in the
			// query.
			return conditions.Count == 0 ? null : "$filter=" + Uri.EscapeDataString(string.Join(" or ", conditions));
		}

		/// <summary>
		/// Single quotes are doubled for the filter literal, e.g. O'Neil becomes 'O''Neil'; null
		/// becomes ''.
		/// </summary>
		private static string Quote(string value) => "'" + (value ?? "").Replace("'", "''") + "'";

		public int GetContactMatches()
		{
			return actContacts?.Count ?? 0;
		}

		public int GetCompanyMatches()
		{
			return actCompanies?.Count ?? 0;
		}

		public bool AlreadyAttached(Message m, bool isReceived, bool linkToCompany, out object existingHistory, out bool hasAttachment)
		{
			// Received messages use their received time and sent ones their sent time, converted
			// to local time.
			DateTime date = (isReceived ? m.ReceivedDateTime : m.SentDateTime).Value.ToLocalTime().DateTime;
			return AlreadyAttached(date, m.Subject, FormatRecordDetails(m), isReceived, linkToCompany, out existingHistory, out hasAttachment);
		}

		/// <summary>
		/// True when every matched record (or, with none matched, any record) has a history of the message's type on
		/// the same minute with the same regarding and details.
		/// </summary>
		public bool AlreadyAttached(DateTime date, string subject, string emailBody, bool isReceived, bool linkToCompany, out object existingHistory, out bool hasAttachment)
		{
			existingHistory = null;
			hasAttachment = false;
			ActWebApi client = Api;
			// Seconds are dropped, so the filter window covers the whole minute, from the minute
			// up to the next one.
			DateTime minute = new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, 0);
			// Times are written in the "s" sortable form (yyyy-MM-ddTHH:mm:ss), and the subject is
			// quoted like lookup values.
			string filter = "HistoryTypeID eq " + (isReceived ? htEmailReceived : htEmailSent).id + " and StartTime ge " + minute.ToString("s") + " and StartTime lt " + minute.AddMinutes(1).ToString("s") + " and Regarding eq " + Quote(subject);
			// With subjectOnly, histories are stored with empty details, so empty details are what
			// is compared.
			string details = s.subjectOnly ? "" : emailBody;
			List<Contact> records = linkToCompany ? actCompanies : actContacts;
			// With no matches, a single null id is checked; any history passing the filter then
			// counts, without comparing details.
			foreach (string id in records != null && records.Count > 0 ? records.Select(r => r.id) : new string[] { null })
			{
				History found = (Run(() => client.GetHistoryAsync(id, 50, "$filter=" + Uri.EscapeDataString(filter))) ?? new List<History>())
					.FirstOrDefault(h => id == null || Converters.isEqualHTML(h.Details, details));
				// One matched record without such a history makes the whole check false.
				if (found == null)
					return false;
				// The first history found is the one returned, and it decides hasAttachment.
				existingHistory = existingHistory ?? found;
			}
			hasAttachment = ((History)existingHistory).Attachment != null;
			return true;
		}

		public bool RecordHistory(Message m, string attachmentFilename, bool isRecieved, bool deleteAttachmentFiles = true)
		{
			DateTime date = (isRecieved ? m.ReceivedDateTime : m.SentDateTime).Value.ToLocalTime().DateTime;
			return RecordHistory(date, m.Subject, FormatRecordDetails(m), attachmentFilename, isRecieved, deleteAttachmentFiles);
		}

		private string FormatRecordDetails(Message m)
		{
			string text = m.Body.Content;
			// Headers are prepended only when plain-text details and email headers are both
			// enabled.
			if (s.plainTextDetails && s.includeEmailHeaders)
				text = EmailHeaderText(m) + Environment.NewLine + text;
			return text;
		}

		private static string EmailHeaderText(Message m)
		{
			// From is wrapped in an array so it is handled like the recipient lists. Null lists
			// and entries without an address are skipped, and a header with no one left is left
			// out, giving lines like "To: Name <address>; ...".
			var lines = new[] { ("From", new[] { m.From }), ("To", m.ToRecipients), ("Cc", m.CcRecipients), ("Bcc", m.BccRecipients) }
				.Select(x => (x.Item1, (x.Item2 ?? new Recipient[0]).Where(r => r?.EmailAddress != null).ToList()))
				.Where(x => x.Item2.Count > 0)
				.Select(x => x.Item1 + ": " + string.Join("; ", x.Item2.Select(r => r.EmailAddress.Name + " <" + r.EmailAddress.Address + ">")));
			return string.Join(Environment.NewLine, lines);
		}

		/// <summary>
		/// Creates one history of the received or sent type, linked to the matched contacts and companies, for myUser,
		/// and uploads the file to it. False (logged) on any failure.
		/// </summary>
		public bool RecordHistory(DateTime date, string subject, string bodyText, string attachmentFilename, bool isRecieved, bool deleteAttachmentFiles = true)
		{
			try
			{
				// A missing attachment is only logged; the history is still created without it.
				if (!string.IsNullOrWhiteSpace(attachmentFilename) && !File.Exists(attachmentFilename))
					Logging.WriteLine("Attachment file not found: " + attachmentFilename, null, true, false, false, null);
				ActWebApi client = Api;
				if (myUser == null)
					throw new Exception("No Act! user to record the history for");
				// Only the list for the configured link kind must exist; the other may be null,
				// and then the history omits it.
				if (s.linkToCompanies ? actCompanies == null : actContacts == null)
					throw new Exception("No Act! " + (s.linkToCompanies ? "companies" : "contacts") + " looked up for the message");
				History history = new History
				{
					HistoryTypeID = (isRecieved ? htEmailReceived : htEmailSent).id,
					StartTime = date,
					Regarding = subject,
					Details = s.subjectOnly ? "" : bodyText,
					UserID = ((User)myUser).id,
					Contacts = actContacts?.Select(c => c.id).ToList(),
					AssociatedCompany = actCompanies?.Select(c => c.id).ToList(),
				};
				History created = Run(() => client.CreateHistoryAsync(history, false));
				Logging.WriteLine("History " + created.id + " created", false, true, false, false, null);
				// Failed attachment uploads are logged by AttachToHistory but do not make this
				// method return false.
				if (!string.IsNullOrWhiteSpace(attachmentFilename) && File.Exists(attachmentFilename))
					AttachToHistory(created, attachmentFilename, deleteAttachmentFiles);
			}
			catch (Exception ex)
			{
				Logging.Write(string.Format("Recording the history failed: {0}: {1} ", ex.GetType(), ex.Message), null, false, false);
				Logging.Failed(null);
				return false;
			}
			return true;
		}

		public bool AttachToHistory(object actHistory, string attachmentFilename, bool deleteAttachmentFiles = false)
		{
			// Any non-History object, blank name or missing file returns false without logging.
			if (!(actHistory is History history) || string.IsNullOrWhiteSpace(attachmentFilename) || !File.Exists(attachmentFilename))
				return false;
			try
			{
				Logging.Write("Attaching " + attachmentFilename + " ... ", false, false, false);
				Run(() => Api.CreateHistoryAttachmentAsync(history, attachmentFilename));
				Logging.Successful();
				// The file is deleted only after a successful upload; a failed delete is caught
				// below and reported as a failure.
				if (deleteAttachmentFiles)
					File.Delete(attachmentFilename);
				return true;
			}
			catch (Exception ex)
			{
				Logging.Failed(ex);
				return false;
			}
		}

		public string GetEmailFilename()
		{
			// A fresh GUID per call keeps concurrent email files from colliding.
			return tempFolder + Guid.NewGuid() + ".eml";
		}

		public string GetAttachmentFilename(string filename)
		{
			// The name is used as given, so two attachments with the same name share one path.
			return tempFolder + filename;
		}

		public string GetAttachmentZipFilename()
		{
			return tempFolder + Guid.NewGuid() + ".zip";
		}

		public string GetSingleAttachmentFilename(string fileExtension)
		{
			// The "N" format gives 32 hex digits without hyphens; fileExtension is appended as
			// given, so it must include its dot.
			return tempFolder + Guid.NewGuid().ToString("N") + fileExtension;
		}
	}
}
