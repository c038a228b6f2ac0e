using System;
using Message = Microsoft.Graph.Message;

namespace IxviVex
{
	/// <summary>
	/// Files messages into Act!, through the SDK (QuavoRaActSDK) or the Web API (QuavoRaActAPI). The syncers find
	/// the matching contacts or companies first, check for a history already recorded, and then record one.
	/// </summary>
	internal interface QuavoRaAct
	{
		QuavoRaSettings s { get; set; }

		object myUser { get; set; }

		void ClearTempFolder();

		void ClearMyUser();

		void GetMyUser(string actUsername);

		void GetActContacts(string[] emailAddresses, string[] searchFieldnames, bool includeUserRecords, string subjectIdentifierStart, string subjectIdentifierEnd, string emailSubject);

		void GetActCompanies(string[] emailAddresses, string[] searchFieldnames, bool includeUserRecords, string subjectIdentifierStart, string subjectIdentifierEnd, string emailSubject);

		int GetContactMatches();

		int GetCompanyMatches();

		bool AlreadyAttached(Message m, bool isReceived, bool linkToCompany, out object existingHistory, out bool hasAttachment);

		bool AlreadyAttached(DateTime date, string subject, string emailBody, bool isReceived, bool linkToCompany, out object existingHistory, out bool hasAttachment);

		bool RecordHistory(Message m, string attachmentFilename, bool isRecieved, bool deleteAttachmentFiles = true);

		bool RecordHistory(DateTime date, string subject, string bodyText, string attachmentFilename, bool isRecieved, bool deleteAttachmentFiles = true);

		bool AttachToHistory(object actHistory, string attachmentFilename, bool deleteAttachmentFiles = false);

		string GetEmailFilename();

		string GetAttachmentFilename(string filename);

		string GetSingleAttachmentFilename(string fileExtension);

		string GetAttachmentZipFilename();
	}
}
