/*
 * Records Microsoft Graph email messages as history entries in an Act! database, linking each one
 * to the contacts or companies that match the message's addresses or the identifiers in its
 * subject line. The Act library opens lazily on first use of the al property, which also loads the
 * sent and received history types. A caller then sets the user with GetMyUser and fills the shared
 * match list with GetActContacts or GetActCompanies. It may call AlreadyAttached to skip a
 * duplicate, then calls RecordHistory, which saves the history and attaches a file through the Act
 * framework or by copying it beside the database and updating SQL. The lookup for a message must
 * run before its RecordHistory or AlreadyAttached, because both read the lists that the lookup
 * replaced.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using Act.Framework;
using Act.Framework.ComponentModel;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.Entities;
using Act.Framework.Groups;
using Act.Framework.Histories;
using Act.Framework.Lookups;
using Act.Framework.MutableEntities;
using Act.Framework.SupplementalFiles;
using Act.Framework.Users;
using Act.Shared.Collections;
using Message = Microsoft.Graph.Message;
using Recipient = Microsoft.Graph.Recipient;

namespace IxviVex
{
	/// <summary>
	/// Holds one Act connection plus per-message state: the user, the two history types and the
	/// latest contact and company match lists. Each lookup call overwrites the list that the next
	/// RecordHistory or AlreadyAttached reads.
	/// </summary>
	[Serializable]
	internal class QuavoRaActSDK : QuavoRaAct
	{
		/// <summary>
		/// Kept as object, but RecordHistory casts it to User, so only GetMyUser or null should set
		/// it.
		/// </summary>
		private object currentUser;

		/// <summary>
		/// Set by InitialiseDBObjects. It stays null until the library opens or when the configured
		/// name is not found, and RecordHistory then fails for received mail.
		/// </summary>
		private HistoryType htEmailReceived;

		/// <summary>
		/// Same as the received type, but for sent mail; RecordHistory and AlreadyAttached choose
		/// between the two with their isRecieved or isReceived flag.
		/// </summary>
		private HistoryType htEmailSent;

		/// <summary>
		/// Null until the al getter first succeeds in constructing it; never reset afterwards.
		/// </summary>
		private ActLibrary library;

		private QuavoRaSettings quavoRaSettings;

		/// <summary>
		/// Set once in the constructor. The filename helpers concatenate names directly onto this
		/// text, and an empty value sends them to the Act library's temporary names.
		/// </summary>
		private string tempFolder;

		/// <summary>
		/// Result of the latest GetActContacts. It is null when there was nothing to search for or
		/// when the SQL lookup failed.
		/// </summary>
		private ContactList contactList;

		/// <summary>
		/// Result of the latest GetActCompanies, with the same null cases as the contact list.
		/// </summary>
		private CompanyList companyList;

		public object myUser
		{
			get
			{
				return currentUser;
			}
			set
			{
				currentUser = value;
			}
		}

		/// <summary>
		/// Must be assigned before al is first read, because opening the library uses its host,
		/// database and credential values.
		/// </summary>
		public QuavoRaSettings s
		{
			get
			{
				return quavoRaSettings;
			}
			set
			{
				quavoRaSettings = value;
			}
		}

		/// <summary>
		/// Opens the library on first access and loads the history types. The library is assigned
		/// before InitialiseDBObjects runs. If a history type is missing, that call throws, yet
		/// later reads return the open library without loading the types again, so the type fields
		/// stay null.
		/// </summary>
		private ActLibrary al
		{
			get
			{
				if (library == null)
				{
					try
					{
						Logging.Write(string.Concat(new string[7]
						{
							Strings.Get(27684),
							s.actUsername,
							Strings.Get(27734),
							s.actHost,
							Strings.Get(27744),
							s.actDatabase,
							Strings.Get(27750)
						}), null, false, false);
						library = new ActLibrary(s.actDatabase, s.actHost, s.actUsername, s.actPassword, false);
						Logging.WriteLine(Strings.Get(27758), false, true, false, false, null);
						InitialiseDBObjects();
					}
					catch (Exception exception)
					{
						Logging.WriteLine(Strings.Get(27786), false, true, false, false, null);
						// Rethrows so the caller of al sees the failure; library stays null only
						// if the constructor itself threw.
						throw exception;
					}
				}
				return library;
			}
		}

		private ContactList actContacts
		{
			get
			{
				return contactList;
			}
			set
			{
				contactList = value;
			}
		}

		private CompanyList actCompanies
		{
			get
			{
				return companyList;
			}
			set
			{
				companyList = value;
			}
		}

		/// <summary>
		/// Stores the settings and makes sure the temp folder exists; no database work happens
		/// until al is read.
		/// </summary>
		public QuavoRaActSDK(QuavoRaSettings settings)
		{
			s = settings;
			// The temporary folder is a folder of the program's own under the system's temporary
			// path (ClearTempFolder empties it), created once here. The filename helpers build
			// names inside it.
			tempFolder = Path.Combine(Path.GetTempPath(), Assembly.GetExecutingAssembly().GetName().Name) + Path.DirectorySeparatorChar + Strings.Get(27806);
			if (!Directory.Exists(tempFolder))
			{
				Directory.CreateDirectory(tempFolder);
			}
		}

		/// <summary>
		/// Deletes the files directly inside the temp folder; subfolders are left alone. Each
		/// failure is collected instead of stopping the loop. For example, with three files and one
		/// locked, two are deleted, the count is logged, and one failure line follows.
		/// </summary>
		public void ClearTempFolder()
		{
			if (string.IsNullOrWhiteSpace(tempFolder) || !Directory.Exists(tempFolder))
			{
				return;
			}
			string[] files = Directory.GetFiles(tempFolder);
			if (files == null || files.Length == 0)
			{
				return;
			}
			StringBuilder stringBuilder = new StringBuilder();
			int deleted = 0;
			for (int i = 0; i < files.Length; i++)
			{
				string path = files[i];
				try
				{
					File.Delete(path);
					deleted++;
				}
				catch (Exception exception)
				{
					stringBuilder.AppendLine(Path.GetFileName(path) + Strings.Get(27822) + Logging.InnerExceptionMessage(exception, true));
				}
			}
			if (deleted > 0)
			{
				// The second argument is an empty suffix for exactly one file and a plural suffix
				// otherwise.
				Logging.WriteLine(string.Format(Strings.Get(27832), deleted, (deleted == 1) ? "" : Strings.Get(27940)), null, true, false, false, null);
			}
			if (stringBuilder.Length > 0)
			{
				Logging.WriteLine(Strings.Get(27946), null, true, false, false, null);
				Logging.WriteLine(stringBuilder.ToString(), null, true, false, false, null);
			}
		}

		/// <summary>
		/// Resolves both configured history type names. Both are looked up and logged before any
		/// throw, so one run reports every missing type rather than only the first.
		/// </summary>
		public void InitialiseDBObjects()
		{
			bool historyMissing = false;
			htEmailReceived = al.actfwk.Histories.GetHistoryType(s.emailReceivedHistory);
			if (htEmailReceived != null)
			{
				Logging.WriteLine(Strings.Get(28070) + htEmailReceived.Name + Strings.Get(28146), null, true, false, false, null);
			}
			else
			{
				Logging.WriteLine(Strings.Get(28152) + s.emailReceivedHistory + Strings.Get(28236), null, true, false, false, null);
				historyMissing = true;
			}
			htEmailSent = al.actfwk.Histories.GetHistoryType(s.emailSentHistory);
			if (htEmailSent != null)
			{
				Logging.WriteLine(Strings.Get(28242) + htEmailSent.Name + Strings.Get(28310), null, true, false, false, null);
			}
			else
			{
				Logging.WriteLine(Strings.Get(28316) + s.emailSentHistory + Strings.Get(28392), null, true, false, false, null);
				historyMissing = true;
			}
			if (historyMissing)
			{
				throw new Exception(Strings.Get(28398));
			}
		}

		/// <summary>
		/// An empty or unknown name falls back to the framework's logged-on user. A blank name
		/// skips the lookup, so a user kept from an earlier call is reported as found and kept.
		/// </summary>
		public void GetMyUser(string actUsername)
		{
			if (!string.IsNullOrWhiteSpace(actUsername))
			{
				myUser = al.Users.getUser(actUsername, null, true);
			}
			if (myUser != null)
			{
				Logging.WriteLine(Strings.Get(28578) + actUsername + Strings.Get(28608), null, true, false, false, null);
				return;
			}
			Logging.WriteLine(string.Concat(new string[5]
			{
				Strings.Get(28458),
				actUsername,
				Strings.Get(28488),
				al.actfwk.CurrentUser.UserLogOn,
				Strings.Get(28572)
			}), null, true, false, false, null);
			myUser = al.actfwk.CurrentUser;
		}

		/// <summary>
		/// After this, RecordHistory fails its user check until GetMyUser runs again.
		/// </summary>
		public void ClearMyUser()
		{
			myUser = null;
		}

		/// <summary>
		/// A fresh GUID per call keeps names unique. The fallback path comes from the Act library,
		/// whose directory is created here if absent.
		/// </summary>
		public string GetEmailFilename()
		{
			if (!string.IsNullOrWhiteSpace(tempFolder))
			{
				return string.Format(Strings.Get(28614), tempFolder, Guid.NewGuid());
			}
			string text = ActLibrary.getTempFileName(string.Format(Strings.Get(28666), Guid.NewGuid()));
			if (!Directory.Exists(Path.GetDirectoryName(text)))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(text));
			}
			return text;
		}

		/// <summary>
		/// Unlike the other helpers, this adds no GUID, so two calls with the same name return the
		/// same path.
		/// </summary>
		public string GetAttachmentFilename(string filename)
		{
			if (!string.IsNullOrWhiteSpace(tempFolder))
			{
				return tempFolder + filename;
			}
			return ActLibrary.getTempFileName(filename);
		}

		/// <summary>
		/// Returns a GUID-based name in the temp folder, or an Act temporary name when there is no
		/// temp folder; the file is not created here.
		/// </summary>
		public string GetAttachmentZipFilename()
		{
			if (!string.IsNullOrWhiteSpace(tempFolder))
			{
				return string.Format(Strings.Get(28712), tempFolder, Guid.NewGuid());
			}
			return ActLibrary.getTempFileName(string.Format(Strings.Get(28764), Guid.NewGuid()));
		}

		/// <summary>
		/// The GUID text serves as both part of the base name and the clash suffix passed to
		/// getAttachmentFilename. The fallback path formats a second, fresh GUID rather than this
		/// one.
		/// </summary>
		public string GetSingleAttachmentFilename(string fileExtension)
		{
			Guid guid = Guid.NewGuid();
			string value = guid.ToString(Strings.Get(28810));
			string baseFilename = Strings.Get(28816) + value;
			if (!string.IsNullOrWhiteSpace(tempFolder))
			{
				return getAttachmentFilename(tempFolder, baseFilename, tempFolder + baseFilename + fileExtension, value, 1);
			}
			return ActLibrary.getTempFileName(string.Format(Strings.Get(28844), Guid.NewGuid(), fileExtension));
		}

		public bool RecordHistory(Message m, string attachmentFilename, bool isRecieved, bool deleteAttachmentFiles = true)
		{
			// The time is the one AlreadyAttached looks for; .Value throws InvalidOperationException
			// when it is null. This call sits outside any try, so that exception reaches the caller.
			DateTimeOffset dateTimeOffset = (isRecieved ? m.ReceivedDateTime : m.SentDateTime).Value;
			// Converting to local time and dropping the offset matches what
			// AlreadyAttached(Message) does, so both compare the same wall-clock minute.
			dateTimeOffset = dateTimeOffset.ToLocalTime();
			DateTime dt = dateTimeOffset.DateTime;
			string text = m.Body.Content;
			// Headers are only prepended when details are plain text and headers are enabled,
			// mirroring FormatRecordDetails.
			if (s.plainTextDetails && s.includeEmailHeaders)
			{
				text = GetEmailHeaderText(m) + Environment.NewLine + text;
			}
			return RecordHistory(dt, m.Subject, text, attachmentFilename, isRecieved, deleteAttachmentFiles);
		}

		/// <summary>
		/// Builds the same details text that RecordHistory(Message) stores, so AlreadyAttached
		/// compares like with like.
		/// </summary>
		public string FormatRecordDetails(Message m)
		{
			string text = m.Body.Content;
			if (s.plainTextDetails && s.includeEmailHeaders)
			{
				text = GetEmailHeaderText(m) + Environment.NewLine + text;
			}
			return text;
		}

		/// <summary>
		/// Produces a From line, then one line each for To, Cc and Bcc. Recipients that are null or
		/// have no address are skipped. When nothing was written, the result is an empty string and
		/// the closing line is left out.
		/// </summary>
		public string GetEmailHeaderText(Message m)
		{
			StringBuilder stringBuilder = new StringBuilder();
			if (m.From != null && m.From.EmailAddress != null)
			{
				stringBuilder.AppendLine(string.Concat(new string[5]
				{
					Strings.Get(28888),
					m.From.EmailAddress.Name,
					Strings.Get(28904),
					m.From.EmailAddress.Address,
					Strings.Get(28912)
				}));
			}
			if (m.ToRecipients != null && m.ToRecipients.Count() > 0)
			{
				stringBuilder.Append(Strings.Get(28918));
				// A separator goes before every entry with index above zero, so names are joined
				// on one line, which AppendLine below ends.
				for (int i = 0; i < m.ToRecipients.Count(); i++)
				{
					Recipient recipient = m.ToRecipients.ElementAt(i);
					if (recipient == null || recipient.EmailAddress == null)
					{
						continue;
					}
					if (i > 0)
					{
						stringBuilder.Append(Strings.Get(28930));
					}
					stringBuilder.Append(recipient.EmailAddress.Name + Strings.Get(28938) + recipient.EmailAddress.Address + Strings.Get(28946));
				}
				stringBuilder.AppendLine();
			}
			if (m.CcRecipients != null && m.CcRecipients.Count() > 0)
			{
				stringBuilder.Append(Strings.Get(28952));
				for (int j = 0; j < m.CcRecipients.Count(); j++)
				{
					Recipient recipient = m.CcRecipients.ElementAt(j);
					if (recipient == null || recipient.EmailAddress == null)
					{
						continue;
					}
					if (j > 0)
					{
						stringBuilder.Append(Strings.Get(28964));
					}
					stringBuilder.Append(recipient.EmailAddress.Name + Strings.Get(28972) + recipient.EmailAddress.Address + Strings.Get(28980));
				}
				stringBuilder.AppendLine();
			}
			if (m.BccRecipients != null && m.BccRecipients.Count() > 0)
			{
				stringBuilder.Append(Strings.Get(28986));
				for (int k = 0; k < m.BccRecipients.Count(); k++)
				{
					Recipient recipient = m.BccRecipients.ElementAt(k);
					if (recipient == null || recipient.EmailAddress == null)
					{
						continue;
					}
					if (k > 0)
					{
						stringBuilder.Append(Strings.Get(29000));
					}
					stringBuilder.Append(recipient.EmailAddress.Name + Strings.Get(29008) + recipient.EmailAddress.Address + Strings.Get(29016));
				}
				stringBuilder.AppendLine();
			}
			if (stringBuilder.Length > 0)
			{
				stringBuilder.AppendLine(Strings.Get(29022));
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Every prerequisite failure is thrown inside the try and turned into a logged false, so
		/// callers only see the boolean. A named attachment file that is missing is just logged,
		/// and the history is still created without it.
		/// </summary>
		public bool RecordHistory(DateTime date, string subject, string bodyText, string attachmentFilename, bool isRecieved, bool deleteAttachmentFiles = true)
		{
			try
			{
				if (!string.IsNullOrWhiteSpace(attachmentFilename) && !File.Exists(attachmentFilename))
				{
					Logging.WriteLine(Strings.Get(29050) + attachmentFilename, null, true, false, false, null);
				}
				// Reading al here opens the database if needed; an open failure lands in the catch
				// and returns false.
				if (al == null || al.actfwk == null)
				{
					throw new Exception(Strings.Get(29128));
				}
				if (isRecieved && htEmailReceived == null)
				{
					throw new Exception(Strings.Get(29200));
				}
				if (!isRecieved && htEmailSent == null)
				{
					throw new Exception(Strings.Get(29290));
				}
				if (myUser == null)
				{
					throw new Exception(Strings.Get(29372));
				}
				// The setting only decides which list must be non-null; both current lists are
				// passed to CreateHistory below.
				if (s.linkToCompanies)
				{
					if (this.actCompanies == null)
					{
						throw new Exception(Strings.Get(29442));
					}
				}
				else if (this.actContacts == null)
				{
					throw new Exception(Strings.Get(29502));
				}
				HistoryManager histories = al.actfwk.Histories;
				ContactList actContacts = this.actContacts;
				CompanyList actCompanies = this.actCompanies;
				Guid empty = Guid.Empty;
				HistoryType ht = isRecieved ? htEmailReceived : htEmailSent;
				bool isPrivate = false;
				DateTime regardingDateTime = date;
				DateTime notificationDateTime = date;
				string regarding = subject;
				// With subjectOnly the details are stored empty. AlreadyAttached blanks the body
				// under the same setting, so later comparisons still match.
				string details = !s.subjectOnly ? bodyText : "";
				Guid userId = ((User)myUser).ID;
				History history = histories.CreateHistory(actContacts, (GroupList)null, actCompanies, empty, ht, isPrivate, regardingDateTime, notificationDateTime, regarding, details, (Attachment)null, ((User)myUser).ID, userId);
				Logging.WriteLine(Strings.Get(29558), false, true, false, false, null);
				// The history is saved before any attachment work. An attach failure therefore
				// leaves a history without an attachment, and the method still returns true.
				history.Update();
				if (!string.IsNullOrWhiteSpace(attachmentFilename) && File.Exists(attachmentFilename))
				{
					bool attached = false;
					// An empty SQL connection string selects the framework attach; any value
					// selects the copy-and-update path.
					if (string.IsNullOrWhiteSpace(s.sqlConnection))
					{
						attached = AttachFile(history, attachmentFilename);
					}
					else
					{
						attached = AttachFileSQL(history, attachmentFilename);
					}
					// The temporary file is deleted only on request and after a successful attach. A
					// delete failure is logged and does not change the true result.
					if (attached && deleteAttachmentFiles)
					{
						try
						{
							if (File.Exists(attachmentFilename))
							{
								Logging.Write(Strings.Get(29674) + attachmentFilename + Strings.Get(29718), null, false, false);
								File.Delete(attachmentFilename);
								Logging.Successful();
							}
						}
						catch (Exception exception)
						{
							Logging.Failed(null);
							Logging.WriteLine(exception, true, false);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logging.Write(string.Format(Strings.Get(29724), ex.GetType(), ex.Message), null, false, false);
				Logging.Failed(null);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns true only once the history update that carries the attachment succeeds. If that
		/// update throws, the created attachment is disposed and false is returned.
		/// </summary>
		private bool AttachFile(History h, string attachmentFilename)
		{
			bool result = false;
			try
			{
				if (!File.Exists(attachmentFilename))
				{
					Logging.WriteLine(Strings.Get(29760) + attachmentFilename, null, true, true, false, null);
					result = false;
				}
				else
				{
					Attachment attachment = null;
					Logging.WriteLine(Strings.Get(29838) + attachmentFilename, null, true, false, false, null);
					attachment = al.actfwk.SupplementalFileManager.CreateAttachment(AttachmentMate.History, attachmentFilename, Path.GetFileName(attachmentFilename), false);
					try
					{
						h.Attachment = attachment;
						h.Update();
						Logging.WriteLine(string.Format(Strings.Get(29894), h.ID), null, true, false, false, null);
						result = true;
					}
					catch (Exception ex)
					{
						Logging.WriteLine(Strings.Get(29966) + attachmentFilename, null, true, true, false, null);
						Logging.WriteLine(ex, true, false);
						attachment.Dispose();
						result = false;
					}
				}
			}
			catch (Exception ex)
			{
				Logging.WriteLine(Strings.Get(30014) + attachmentFilename, null, true, true, false, null);
				Logging.WriteLine(ex, true, false);
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Treats the result of a scalar query as a file path. It builds a target name next to it
		/// from that path's directory and its name without extension, copies the file there under a
		/// free name, and records the name against the history with an update statement.
		/// </summary>
		private bool AttachFileSQL(History h, string attachmentFilename)
		{
			bool result = false;
			try
			{
				if (!File.Exists(attachmentFilename))
				{
					Logging.WriteLine(Strings.Get(30062) + attachmentFilename, null, true, true, false, null);
					return false;
				}
				string systemFilename = Path.GetFileName(attachmentFilename);
				string cmdText = Strings.Get(30140);
				SqlConnection sqlConnection = new SqlConnection(s.sqlConnection);
				sqlConnection.Open();
				string text = new SqlCommand(cmdText, sqlConnection).ExecuteScalar() as string;
				try
				{
					string targetPath = string.Concat(new string[5]
					{
						Path.GetDirectoryName(text),
						Strings.Get(30282),
						Path.GetFileNameWithoutExtension(text),
						Strings.Get(30288),
						systemFilename
					});
					// The history ID is the clash suffix, so a taken name gets the ID, then a
					// number, added until a free path is found.
					targetPath = getAttachmentFilename(Path.GetDirectoryName(text) + Strings.Get(30348) + Path.GetFileNameWithoutExtension(text) + Strings.Get(30354), systemFilename, targetPath, h.ID.ToString(Strings.Get(30414)), 1);
					if (File.Exists(attachmentFilename))
					{
						Logging.WriteLine(Strings.Get(30420) + targetPath, null, true, false, false, null);
					}
					// Copy does not overwrite, so this relies on the name found just above still
					// being free.
					File.Copy(attachmentFilename, targetPath);
					// The escaped name is put into the update statement twice, together with the
					// history ID.
					string escapedFilename = ActSQL.escapeValue(Path.GetFileName(targetPath));
					new SqlCommand(string.Format(Strings.Get(30502), escapedFilename, escapedFilename, h.ID), sqlConnection).ExecuteNonQuery();
					sqlConnection.Close();
					Logging.WriteLine(string.Format(Strings.Get(30736), h.ID), null, true, false, false, null);
					result = true;
				}
				catch (Exception ex)
				{
					Logging.WriteLine(Strings.Get(30808) + attachmentFilename, null, true, true, false, null);
					Logging.WriteLine(ex, true, false);
					result = false;
				}
			}
			catch (Exception ex)
			{
				Logging.WriteLine(Strings.Get(30856) + attachmentFilename, null, true, true, false, null);
				Logging.WriteLine(ex, true, false);
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Recursively returns the first candidate that does not exist. For base "report.pdf", path
		/// "C:\a\" and id "42", a taken "C:\a\report.pdf" leads to the path, the base name, a
		/// separator, "42" and ".pdf". If that is also taken, its name contains "42", so a numbered
		/// candidate follows, using 1 and then 2 on each further clash.
		/// </summary>
		public string getAttachmentFilename(string path, string baseFilename, string newFilename, string historyId, int number)
		{
			if (!File.Exists(newFilename))
			{
				return newFilename;
			}
			string text = Path.GetFileNameWithoutExtension(newFilename);
			if (!string.IsNullOrWhiteSpace(historyId) && text.Contains(historyId))
			{
				// number++ passes the current number to the format and the incremented one to the
				// recursive call.
				return getAttachmentFilename(path, baseFilename, string.Format(Strings.Get(30904), path, Path.GetFileNameWithoutExtension(baseFilename), historyId, number++, Path.GetExtension(baseFilename)), historyId, number);
			}
			return getAttachmentFilename(path, baseFilename, string.Concat(new string[5]
			{
				path,
				Path.GetFileNameWithoutExtension(baseFilename),
				Strings.Get(30942),
				historyId,
				Path.GetExtension(baseFilename)
			}), historyId, number);
		}

		/// <summary>
		/// Chooses one of three searches and replaces actContacts with its result. When either
		/// subject marker is given, identifiers from the subject are searched and addresses are
		/// ignored, even if no identifier was found. Otherwise a SQL query runs when useSQL is set,
		/// and Act lookup criteria are used in all other cases.
		/// </summary>
		public void GetActContacts(string[] emailAddresses, string[] searchFieldnames, bool includeUserRecords, string subjectIdentifierStart, string subjectIdentifierEnd, string emailSubject)
		{
			actContacts = null;
			if (!string.IsNullOrWhiteSpace(subjectIdentifierStart) || !string.IsNullOrWhiteSpace(subjectIdentifierEnd))
			{
				List<string> identifiers = QuavoRaMain.GetSubjectLineIdentifiers(subjectIdentifierStart, subjectIdentifierEnd, emailSubject);
				List<Criteria> subjectCriteria = new List<Criteria>();
				Logging.Write(Strings.Get(30948), false, false, false);
				if (identifiers != null && identifiers.Count > 0)
				{
					foreach (string fieldName in searchFieldnames)
					{
						foreach (string item in identifiers)
						{
							// The prefixed variant uses the start marker from settings, not the
							// parameter. With identifier "1234", two fields and a marker set, four
							// criteria result: prefixed and bare for each field.
							if (!string.IsNullOrWhiteSpace(s.subjectIdentifierStart))
							{
								string text = s.subjectIdentifierStart + item;
								subjectCriteria.Add(new Criteria(LogicalOperator.Or, 0, 0, al.actfwk.Lookups.GetCriteriaColumn(al.Contacts.GetContactFieldDescriptor(fieldName)), OperatorEnum.Equals, text));
								Logging.Write(fieldName + Strings.Get(30986) + text + Strings.Get(30996), false, false, false);
							}
							subjectCriteria.Add(new Criteria(LogicalOperator.Or, 0, 0, al.actfwk.Lookups.GetCriteriaColumn(al.Contacts.GetContactFieldDescriptor(fieldName)), OperatorEnum.Equals, item));
							Logging.Write(fieldName + Strings.Get(31008) + item + Strings.Get(31018), false, false, false);
						}
					}
				}
				if (subjectCriteria.Count > 0)
				{
					Logging.Write(string.Format(Strings.Get(31030), subjectCriteria.Count), false, false, false);
					// All criteria are OR-ed; the last one is switched to End to close the chain.
					subjectCriteria[subjectCriteria.Count - 1].LogicalOperator = LogicalOperator.End;
					actContacts = al.actfwk.Lookups.LookupContactsReplace(subjectCriteria.ToArray(), true, includeUserRecords).GetContacts((SortCriteria[])null);
					return;
				}
				Logging.Write(Strings.Get(31044), null, false, false);
				return;
			}
			if (s.useSQL)
			{
				StringBuilder stringBuilder = new StringBuilder();
				// Adds one escaped fragment per non-blank address for each entry in
				// searchFieldnames. A joining separator goes before every fragment except the
				// first.
				foreach (string emailAddress in emailAddresses)
				{
					if (string.IsNullOrWhiteSpace(emailAddress))
					{
						continue;
					}
					for (int i = 0; i < searchFieldnames.Length; i++)
					{
						if (stringBuilder.Length > 0)
						{
							stringBuilder.Append(Strings.Get(31116));
						}
						stringBuilder.Append(Strings.Get(31122) + ActSQL.escapeValue(emailAddress) + Strings.Get(31128));
					}
				}
				// No usable address leaves actContacts null and logs instead of querying.
				if (stringBuilder.Length <= 0)
				{
					Logging.Write(Strings.Get(31606), null, false, false);
					return;
				}
				Logging.Write(string.Format(Strings.Get(31134), stringBuilder), false, false, false);
				string query = string.Format(Strings.Get(31186), stringBuilder);
				// Excluding user records selects a different query template around the same
				// fragments.
				if (!includeUserRecords)
				{
					query = string.Format(Strings.Get(31350), stringBuilder);
				}
				try
				{
					SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(query, s.sqlConnection);
					DataSet dataSet = new DataSet();
					int rows = sqlDataAdapter.Fill(dataSet);
					Logging.Write(string.Format(Strings.Get(31570), rows), false, false, false);
					List<Guid> contactIds = new List<Guid>();
					// The first column of each row is parsed as a GUID. Values that fail to parse,
					// and empty GUIDs, are silently dropped.
					foreach (DataRow row in dataSet.Tables[0].Rows)
					{
						try
						{
							Guid contactId = new Guid(row[0].ToString());
							if (contactId != Guid.Empty)
							{
								contactIds.Add(contactId);
							}
						}
						catch
						{
						}
					}
					actContacts = al.actfwk.Contacts.GetContactsByID(null, contactIds.ToArray());
				}
				catch (Exception exception)
				{
					Logging.Write(Strings.Get(31588) + exception.Message, false, false, false);
				}
				return;
			}
			// One Equals criterion for each non-blank address and field. For example, two
			// addresses and three fields give six criteria, with the sixth marked End.
			List<Criteria> addressCriteria = new List<Criteria>();
			Logging.Write(Strings.Get(31674), false, false, false);
			foreach (string emailAddress in emailAddresses)
			{
				if (string.IsNullOrWhiteSpace(emailAddress))
				{
					continue;
				}
				foreach (string fieldName in searchFieldnames)
				{
					addressCriteria.Add(new Criteria(LogicalOperator.Or, 0, 0, al.actfwk.Lookups.GetCriteriaColumn(al.Contacts.GetContactFieldDescriptor(fieldName)), OperatorEnum.Equals, emailAddress));
					Logging.Write(fieldName + Strings.Get(31712) + emailAddress + Strings.Get(31722), false, false, false);
				}
			}
			if (addressCriteria.Count > 0)
			{
				Logging.Write(string.Format(Strings.Get(31734), addressCriteria.Count), false, false, false);
				addressCriteria[addressCriteria.Count - 1].LogicalOperator = LogicalOperator.End;
				actContacts = al.actfwk.Lookups.LookupContactsReplace(addressCriteria.ToArray(), true, includeUserRecords).GetContacts((SortCriteria[])null);
				return;
			}
			Logging.Write(Strings.Get(31748), null, false, false);
		}

		public int GetContactMatches()
		{
			if (actContacts != null && actContacts.Count > 0)
			{
				return actContacts.Count;
			}
			return 0;
		}

		/// <summary>
		/// Builds the same local time and details as RecordHistory(Message). .Value throws when the
		/// chosen time is null.
		/// </summary>
		public bool AlreadyAttached(Message m, bool isReceived, bool linkToCompany, out object existingHistory, out bool hasAttachment)
		{
			DateTimeOffset? dateTimeOffset = isReceived ? m.ReceivedDateTime : m.SentDateTime;
			DateTimeOffset localTime = dateTimeOffset.Value.ToLocalTime();
			DateTime messageTime = localTime.DateTime;
			return AlreadyAttached(messageTime, m.Subject, FormatRecordDetails(m), isReceived, linkToCompany, out existingHistory, out hasAttachment);
		}

		/// <summary>
		/// Looks for an existing history of the chosen type in the same minute and with the same
		/// subject. With linked records, every record must have a history whose details equal the
		/// body; any record without one gives false. Without linked records, the first history
		/// matching the filters is taken without comparing details.
		/// </summary>
		public bool AlreadyAttached(DateTime date, string subject, string emailBody, bool isReceived, bool linkToCompany, out object existingHistory, out bool hasAttachment)
		{
			if (s.subjectOnly) emailBody = "";
			existingHistory = null;
			HistorySortCriteria[] sort = new HistorySortCriteria[0];
			IFilterCriteria[] filters = null;
			bool noSubject = false;
			int historyTypeId = isReceived ? htEmailReceived.HistoryTypeId : htEmailSent.HistoryTypeId;
			// Seconds are dropped and both date bounds use the same minute, e.g. 14:05:37 and
			// 14:05:12 both become 14:05:00.
			DateTime minuteStart = new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, 0);
			if (!string.IsNullOrWhiteSpace(subject))
			{
				filters = new IFilterCriteria[3]
				{
					new DateFilterCriteria(new HistoryFieldDescriptor((HistoryField)14), minuteStart, minuteStart),
					new ComparisonFilterCriteria(new HistoryFieldDescriptor((HistoryField)5), ComparisonFilterCriteria.Operation.Equal, subject),
					new ComparisonFilterCriteria(new HistoryFieldDescriptor((HistoryField)2), ComparisonFilterCriteria.Operation.Equal, (object)historyTypeId)
				};
			}
			else
			{
				filters = new IFilterCriteria[2]
				{
					new DateFilterCriteria(new HistoryFieldDescriptor((HistoryField)14), minuteStart, minuteStart),
					new ComparisonFilterCriteria(new HistoryFieldDescriptor((HistoryField)2), ComparisonFilterCriteria.Operation.Equal, (object)historyTypeId)
				};
				// With no subject only date and type filter. In the per-record branches below,
				// existingHistory is then never set, so those branches return false.
				noSubject = true;
			}
			HistoryList histories = null;
			if (linkToCompany)
			{
				if (actCompanies != null && actCompanies.Count > 0)
				{
					List<Guid> unmatchedIds = new List<Guid>();
					foreach (Company company in actCompanies)
					{
						// Company histories are fetched with Union aggregation; the contact branch
						// uses the overload without it.
						histories = al.actfwk.Histories.GetHistories(sort, company, AggregationType.Union, filters, false);
						if (noSubject)
						{
							if (histories != null && histories.Count > 0)
							{
								bool found = false;
								foreach (History history in histories)
								{
									if (string.IsNullOrEmpty(history.Regarding))
									{
										found = true;
										break;
									}
								}
								if (!found)
								{
									unmatchedIds.Add(((Entity)company).ID);
								}
							}
						}
						else if (histories == null || histories.Count == 0)
						{
							unmatchedIds.Add(((Entity)company).ID);
						}
						else
						{
							bool matched = false;
							foreach (History history in histories)
							{
								if (Converters.isEqualHTML(history.Details, emailBody))
								{
									// A later record's match overwrites this, so the history
									// returned belongs to the last record checked.
									existingHistory = history;
									matched = true;
									break;
								}
							}
							if (!matched)
							{
								unmatchedIds.Add(((Entity)company).ID);
							}
						}
					}
					if (unmatchedIds.Count > 0)
					{
						existingHistory = null;
						hasAttachment = false;
						return false;
					}
					if (existingHistory == null)
					{
						hasAttachment = false;
						return false;
					}
					hasAttachment = ((History)existingHistory).Attachment != null;
					return true;
				}
				// Reached when company linking is requested but no companies matched; it searches
				// all histories with the same filters.
				histories = al.actfwk.Histories.GetHistories(sort, filters);
				if (histories != null && histories.Count > 0)
				{
					existingHistory = histories[0];
					hasAttachment = histories[0].Attachment != null;
					return true;
				}
				existingHistory = null;
				hasAttachment = false;
				return false;
			}
			// The linkToCompany argument, not the setting, chooses between companies and contacts
			// here.
			if (actContacts != null && actContacts.Count > 0)
			{
				List<Guid> unmatchedIds = new List<Guid>();
				foreach (Contact contact in actContacts)
				{
					histories = al.actfwk.Histories.GetHistories(sort, contact, filters);
					if (noSubject)
					{
						if (histories != null && histories.Count > 0)
						{
							bool found = false;
							foreach (History history in histories)
							{
								if (string.IsNullOrEmpty(history.Regarding))
								{
									found = true;
									break;
								}
							}
							if (!found)
							{
								unmatchedIds.Add(contact.ID);
							}
						}
					}
					else if (histories == null || histories.Count == 0)
					{
						unmatchedIds.Add(contact.ID);
					}
					else
					{
						bool matched = false;
						foreach (History history in histories)
						{
							if (Converters.isEqualHTML(history.Details, emailBody))
							{
								existingHistory = history;
								matched = true;
								break;
							}
						}
						if (!matched)
						{
							unmatchedIds.Add(contact.ID);
						}
					}
				}
				if (unmatchedIds.Count > 0)
				{
					existingHistory = null;
					hasAttachment = false;
					return false;
				}
				if (existingHistory == null)
				{
					hasAttachment = false;
					return false;
				}
				hasAttachment = ((History)existingHistory).Attachment != null;
				return true;
			}
			histories = al.actfwk.Histories.GetHistories(sort, filters);
			if (histories != null && histories.Count > 0)
			{
				existingHistory = histories[0];
				hasAttachment = histories[0].Attachment != null;
				return true;
			}
			existingHistory = null;
			hasAttachment = false;
			return false;
		}

		/// <summary>
		/// Reading al forces the lazy open; a failure to open or to find the history types
		/// propagates to the caller.
		/// </summary>
		public void OpenActDatabase()
		{
			_ = al;
		}

		/// <summary>
		/// Returns false without trying when the object is not a History or the file is absent. An
		/// exception anywhere in the attach steps retries them, and the third failure returns
		/// false. A failed delete also returns false, though the attachment was already saved.
		/// </summary>
		public bool AttachToHistory(object actHistory, string attachmentFilename, bool deleteAttachmentFiles = false)
		{
			if (actHistory == null || !(actHistory is History) || string.IsNullOrWhiteSpace(attachmentFilename) || !File.Exists(attachmentFilename))
			{
				return false;
			}
			int failedAttempts = 0;
			while (true)
			{
				try
				{
					Logging.Write(Strings.Get(31816) + attachmentFilename + Strings.Get(31858), false, false, false);
					Attachment attachment = al.actfwk.SupplementalFileManager.CreateAttachment(AttachmentMate.History, attachmentFilename, Path.GetFileName(attachmentFilename), false);
					// The attachment is linked by history ID before the history itself is saved.
					al.actfwk.SupplementalFileManager.AddAttachment(attachment, ((History)actHistory).ID);
					((History)actHistory).Update();
					Logging.Successful();
					try
					{
						if (deleteAttachmentFiles)
						{
							File.Delete(attachmentFilename);
						}
					}
					catch (Exception ex)
					{
						Logging.Write(Strings.Get(31864) + attachmentFilename + Strings.Get(31908), null, false, false);
						Logging.Failed(null);
						Logging.WriteLine(ex, true, false);
						return false;
					}
					return true;
				}
				catch (Exception ex)
				{
					failedAttempts++;
					if (failedAttempts > 2)
					{
						Logging.WriteLine(Strings.Get(31914) + Logging.InnerExceptionMessage(ex, true), null, true, false, false, null);
						return false;
					}
					Logging.WriteLine(Strings.Get(31924), null, true, false, false, null);
				}
			}
		}

		/// <summary>
		/// Same flow as GetActContacts using company field descriptors, but with no SQL branch; an
		/// empty result leaves actCompanies null.
		/// </summary>
		public void GetActCompanies(string[] emailAddresses, string[] searchFieldnames, bool includeUserRecords, string subjectIdentifierStart, string subjectIdentifierEnd, string emailSubject)
		{
			actCompanies = null;
			if (!string.IsNullOrWhiteSpace(subjectIdentifierStart) || !string.IsNullOrWhiteSpace(subjectIdentifierEnd))
			{
				List<string> identifiers = QuavoRaMain.GetSubjectLineIdentifiers(subjectIdentifierStart, subjectIdentifierEnd, emailSubject);
				List<Criteria> subjectCriteria = new List<Criteria>();
				Logging.Write(Strings.Get(31950), false, false, false);
				if (identifiers != null && identifiers.Count > 0)
				{
					foreach (string fieldName in searchFieldnames)
					{
						foreach (string item in identifiers)
						{
							// This branch checks with IsNullOrEmpty, so a whitespace-only marker
							// from settings still adds prefixed criteria here.
							if (!string.IsNullOrEmpty(s.subjectIdentifierStart))
							{
								string text = s.subjectIdentifierStart + item;
								subjectCriteria.Add(new Criteria(LogicalOperator.Or, 0, 0, al.actfwk.Lookups.GetCriteriaColumn(al.Companies.getFieldDescriptor(fieldName)), OperatorEnum.Equals, text));
								Logging.Write(fieldName + Strings.Get(31988) + text + Strings.Get(31998), false, false, false);
							}
							subjectCriteria.Add(new Criteria(LogicalOperator.Or, 0, 0, al.actfwk.Lookups.GetCriteriaColumn(al.Companies.getFieldDescriptor(fieldName)), OperatorEnum.Equals, item));
							Logging.Write(fieldName + Strings.Get(32010) + item + Strings.Get(32020), false, false, false);
						}
					}
				}
				if (subjectCriteria.Count <= 0)
				{
					Logging.Write(Strings.Get(32032), null, false, false);
					return;
				}
				subjectCriteria[subjectCriteria.Count - 1].LogicalOperator = LogicalOperator.End;
				// Replaces any earlier match list with the result of an OR lookup whose last
				// criterion closes the chain.
				actCompanies = al.actfwk.Lookups.LookupCompaniesReplace(subjectCriteria.ToArray()).GetCompanies(null);
				return;
			}
			List<Criteria> addressCriteria = new List<Criteria>();
			Logging.Write(Strings.Get(32104), false, false, false);
			foreach (string emailAddress in emailAddresses)
			{
				if (string.IsNullOrWhiteSpace(emailAddress))
				{
					continue;
				}
				foreach (string fieldName in searchFieldnames)
				{
					addressCriteria.Add(new Criteria(LogicalOperator.Or, 0, 0, al.actfwk.Lookups.GetCriteriaColumn(al.Companies.getFieldDescriptor(fieldName)), OperatorEnum.Equals, emailAddress));
					Logging.Write(fieldName + Strings.Get(32142) + emailAddress + Strings.Get(32152), false, false, false);
				}
			}
			if (addressCriteria.Count <= 0)
			{
				Logging.Write(Strings.Get(32178), null, false, false);
				return;
			}
			Logging.Write(string.Format(Strings.Get(32164), addressCriteria.Count), false, false, false);
			addressCriteria[addressCriteria.Count - 1].LogicalOperator = LogicalOperator.End;
			actCompanies = al.actfwk.Lookups.LookupCompaniesReplace(addressCriteria.ToArray()).GetCompanies(null);
		}

		/// <summary>
		/// Returns zero both for no lookup result and for an empty one.
		/// </summary>
		public int GetCompanyMatches()
		{
			if (actCompanies != null && actCompanies.Count > 0)
			{
				return actCompanies.Count;
			}
			return 0;
		}
	}
}
