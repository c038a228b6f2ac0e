/*
 * Wraps the framework's history manager (actfwk.Histories) to create history records and to query
 * and classify them. Both NewHistory overloads check and attach an optional file, fill in default
 * times and record manager, then create and Update the history; the daily-limit and
 * library-document helpers all create through them. The Get...Histories methods share one pattern:
 * newest history date first, history types joined with Or, plus optional Regarding and date
 * criteria. The GetLibraryDocument(s) helpers build on those queries, the is... checks compare
 * HistoryTypeID against IDs set in the static constructor, and two static helpers split quoted
 * values out of field-change text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

using Act.Framework;
using Act.Framework.Activities;
using Act.Framework.ComponentModel;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.Groups;
using Act.Framework.Histories;
using Act.Framework.MutableEntities;
using Act.Framework.Opportunities;
using Act.Framework.SupplementalFiles;


namespace IxviVex
{
	/// <summary>
	/// Each instance holds the library it was built with; the type IDs and the two parsing helpers
	/// are static and need no instance.
	/// </summary>
	public class Histories
	{
		/// <summary>
		/// These five IDs are public, mutable and assigned in the static constructor, so the is...
		/// checks use whatever values they hold when called.
		/// </summary>
		public static int TypeId_OpportunityInactive;
		public static int TypeId_OpportunityOpened;
		public static int TypeId_OpportunityLost;
		public static int TypeId_OpportunityStageUpdate;
		public static int TypeId_OpportunityWon;

		/// <summary>
		/// Unlike the static fields above, these three IDs are compile-time constants and cannot be
		/// reassigned.
		/// </summary>
		const int TypeId_OpportunityFieldsChanged = 3;
		const int TypeId_OpportunityCreated = 59;
		const int TypeId_AccessChange = 18;

		ActLibrary _act;
		ActFramework actfwk;

		public ActLibrary act
		{
			get { return _act; }
			private set { _act = value; }
		}
		public Histories(ActLibrary _ActLibrary)
		{
			act = _ActLibrary;
			// actfwk is captured once here; every method except getHistory_ByID uses this cached
			// copy rather than reading act.actfwk again.
			actfwk = act.actfwk;
		}

		/// <summary>
		/// The end time is the start plus _DurationMinutes; for example a start of 10:00 with 90
		/// minutes gives 11:30. Passing 0 as the third argument, as the other helpers here do,
		/// selects this overload over the DateTime? one.
		/// </summary>
		public History NewHistory(HistoryType _HistoryType, DateTime? _StartTime = null, double _DurationMinutes= 0, string _Regarding = "", string _Details = "", bool _IsPrivate = false, string _AttachmentFilename = null, bool _AttachAsShortcut = false, ContactList _Contacts = null, CompanyList _Companies = null, GroupList _Groups = null, OpportunityList _Opportunities = null, Guid? _RecordManagerID = null)
		{
			//Check file
			if (!string.IsNullOrEmpty(_AttachmentFilename) && !System.IO.File.Exists(_AttachmentFilename))
				throw new System.IO.FileNotFoundException(_AttachmentFilename);
			// A missing start time becomes DateTime.Now, captured once, so start and end share the
			// same base.
			if (!_StartTime.HasValue)
				_StartTime = DateTime.Now;

			// The file check above runs before any attachment is created, so a missing file throws
			// FileNotFoundException and nothing is created.
			Attachment attachment = null;
			if (!string.IsNullOrEmpty(_AttachmentFilename))
			{
				var finfo = new FileInfo(_AttachmentFilename);
				if (_AttachAsShortcut)
				{
					// Both branches take the attachment's display name from the file name alone,
					// without its directory.
					attachment = actfwk.SupplementalFileManager.CreateShortcutAttachment(AttachmentMate.History, _AttachmentFilename, finfo.Name, false);
				}
				else
					attachment = actfwk.SupplementalFileManager.CreateAttachment(AttachmentMate.History, _AttachmentFilename, finfo.Name, false);
			}

			// Each list may be null. Without _RecordManagerID the current user becomes the record
			// manager as well as the creator.
			var history = actfwk.Histories.CreateHistory(_Contacts, _Groups, _Companies, _Opportunities, System.Guid.Empty, _HistoryType, _IsPrivate, _StartTime.Value, _StartTime.Value.AddMinutes(_DurationMinutes),	_Regarding, _Details, attachment,	actfwk.CurrentUser.ID, (_RecordManagerID != null ? (Guid)_RecordManagerID : actfwk.CurrentUser.ID));
			history.Update();
			return history;
		}

		/// <summary>
		/// Same flow as the duration overload, but the caller gives an explicit end time; the end
		/// is not checked against the start.
		/// </summary>
		public History NewHistory(HistoryType _HistoryType, DateTime? _StartTime = null, DateTime? _EndTime = null, string _Regarding = "", string _Details = "", bool _IsPrivate = false, string _AttachmentFilename = null, bool _AttachAsShortcut = false, ContactList _Contacts = null, CompanyList _Companies = null, GroupList _Groups = null, OpportunityList _Opportunities = null, Guid? _RecordManagerID = null)
		{
			//Check file
			if (!string.IsNullOrEmpty(_AttachmentFilename) && !System.IO.File.Exists(_AttachmentFilename))
				throw new FileNotFoundException(_AttachmentFilename);

			if (!_StartTime.HasValue)
				_StartTime = DateTime.Now;

			// With no end time the history has zero length: end equals start.
			if (!_EndTime.HasValue)
				_EndTime = _StartTime;

			Attachment attachment = null;
			if (!string.IsNullOrEmpty(_AttachmentFilename))
			{
				var finfo = new FileInfo(_AttachmentFilename);

				if (_AttachAsShortcut)
				{
					attachment = actfwk.SupplementalFileManager.CreateShortcutAttachment(AttachmentMate.History, _AttachmentFilename, finfo.Name, false);
				}
				else
				attachment = actfwk.SupplementalFileManager.CreateAttachment(AttachmentMate.History, _AttachmentFilename, finfo.Name, false);
			}

			var history = actfwk.Histories.CreateHistory(_Contacts, _Groups, _Companies, _Opportunities, System.Guid.Empty, _HistoryType, _IsPrivate, _StartTime.Value, _EndTime.Value, _Regarding, _Details, attachment, actfwk.CurrentUser.ID, (_RecordManagerID != null ? (Guid)_RecordManagerID : actfwk.CurrentUser.ID));
			history.Update();
			return history;
		}
		/// <summary>
		/// Writes the history only if the contact has fewer than _DailyLimit histories of this type
		/// whose Regarding matches on that calendar day. Otherwise it returns null and writes nothing. The day
		/// runs from _StartTime.Date to the next midnight. The match uses the Like comparison, so
		/// wildcard characters in _Regarding widen it.
		/// </summary>
		public History NewHistory_DailyLimit(int _DailyLimit, HistoryType _HistoryType, DateTime _StartTime, double _DurationMinutes = 0, string _Regarding = "", string _Details = "", bool _IsPrivate = false, string _AttachmentFilename = null, bool _AttachAsShortcut = false, Contact _Contact = null, Guid? _RecordManagerID = null)
		{
			//Check daily limit
			var hists = GetContactHistories(_Contact, new List<HistoryType> { _HistoryType }, _Regarding, _StartTime.Date, _StartTime.Date.AddDays(1));
			// A null result from the query counts as zero matches, so the history is still
			// written.
			if (hists != null && hists.Count >= _DailyLimit)
				return null;

			// The history is linked to the one contact only; no company, group or opportunity
			// lists are passed.
			return NewHistory(_HistoryType, _StartTime, _DurationMinutes, _Regarding, _Details, _IsPrivate, _AttachmentFilename, _AttachAsShortcut, actfwk.Contacts.GetContactAsContactList(_Contact), null, null, null, _RecordManagerID);
		}
		/// <summary>
		/// Passes straight through to the framework, returning whatever histories it reports for
		/// the activity.
		/// </summary>
		public HistoryList GetHistory(Activity _Activity)
		{
			return actfwk.Histories.GetHistories(_Activity);
		}

		/// <summary>
		/// Every filter is optional; with none given, the contact's histories of all types are
		/// returned, newest first.
		/// </summary>
		public HistoryList GetContactHistories(Contact _Contact, List<HistoryType> _Historytypes = null, string _Regarding = null, DateTime? _FromDate = null, DateTime? _ToDate = null)
		{
			var hsorting = new HistorySortCriteria[] { new HistorySortCriteria(new HistoryFieldDescriptor(HistoryField.HistoryDate), ListSortDirection.Descending) };
			List<IFilterCriteria> criteriaLst = new List<IFilterCriteria>();
			var hCriteriaLst = new List<IFilterCriteria>();
			// Each type becomes its own In criterion on HistoryTypeID; these are joined with Or so
			// a history of any listed type matches.
			if (_Historytypes != null)
			{
				if (_Historytypes.Count > 0)
				{
					foreach (var hitype in _Historytypes)
						hCriteriaLst.Add(new InFilterCriteria(new HistoryFieldDescriptor(HistoryField.HistoryTypeID), new int[] { hitype.HistoryTypeId }));
				}
			}
			// The Or clause is added only when at least one type was given, so an empty list means
			// no type filter.
			if (hCriteriaLst.Count > 0)
			{
				criteriaLst.Add(new FilterClause(hCriteriaLst.ToArray(), FilterClause.LogicalConnector.Or));
			}
			if (_Regarding != null)
			{
				criteriaLst.Add(new ComparisonFilterCriteria(new HistoryFieldDescriptor(HistoryField.Regarding), ComparisonFilterCriteria.Operation.Like, _Regarding));
			}
			// The date range is applied only when both bounds are set; a single bound on its own
			// is ignored.
			if (_FromDate != null && _ToDate != null)
			{
				criteriaLst.Add(new DateFilterCriteria(new HistoryFieldDescriptor(HistoryField.HistoryDate), _FromDate.Value, _ToDate.Value));
			}
			// Unlike the company, group and opportunity queries, this overload takes no
			// aggregation type.
			return actfwk.Histories.GetHistories(hsorting, _Contact, criteriaLst.ToArray(), false);
		}

		/// <summary>
		/// The history type list is required here: when it is null or empty the method returns null
		/// without querying, and Regarding and dates are then ignored.
		/// </summary>
		public HistoryList GetCompanyHistories(Company _Company, AggregationType _AggregationsType, List<HistoryType> _Historytypes = null, string _Regarding = null, DateTime? _FromDate = null, DateTime? _ToDate = null)
		{
			var hsorting = new HistorySortCriteria[] { new HistorySortCriteria(new HistoryFieldDescriptor(HistoryField.HistoryDate), ListSortDirection.Descending) };
			
			// Everything below matches GetContactHistories, except that the company and
			// _AggregationsType are passed to the framework.
			if ((_Historytypes != null && _Historytypes.Count > 0))
			{
				List<IFilterCriteria> criteriaLst = new List<IFilterCriteria>();
				var hCriteriaLst = new List<IFilterCriteria>();
				foreach (var hitype in _Historytypes)
					hCriteriaLst.Add(new InFilterCriteria(new HistoryFieldDescriptor(HistoryField.HistoryTypeID), new int[] { hitype.HistoryTypeId }));
				if (hCriteriaLst.Count > 0)
				{
					criteriaLst.Add(new FilterClause(hCriteriaLst.ToArray(), FilterClause.LogicalConnector.Or));
				}
				if (_Regarding != null)
				{
					criteriaLst.Add(new ComparisonFilterCriteria(new HistoryFieldDescriptor(HistoryField.Regarding), ComparisonFilterCriteria.Operation.Like, _Regarding));
				}
				if (_FromDate != null && _ToDate != null)
				{
					criteriaLst.Add(new DateFilterCriteria(new HistoryFieldDescriptor(HistoryField.HistoryDate), _FromDate.Value, _ToDate.Value));
				}
				return actfwk.Histories.GetHistories(hsorting, _Company, _AggregationsType, criteriaLst.ToArray(), false);
			}
			return null;
		}
		/// <summary>
		/// Same rules as GetCompanyHistories: without at least one history type it returns null and
		/// does not query.
		/// </summary>
		public HistoryList GetGroupHistories(Group _Group, AggregationType _AggregationsType, List<HistoryType> _Historytypes = null, string _Regarding = null, DateTime? _FromDate = null, DateTime? _ToDate = null)
		{
			var hsorting = new HistorySortCriteria[] { new HistorySortCriteria(new HistoryFieldDescriptor(HistoryField.HistoryDate), ListSortDirection.Descending) };

			if ((_Historytypes != null && _Historytypes.Count > 0))
			{
				List<IFilterCriteria> criteriaLst = new List<IFilterCriteria>();
				var hCriteriaLst = new List<IFilterCriteria>();
				foreach (var hitype in _Historytypes)
					hCriteriaLst.Add(new InFilterCriteria(new HistoryFieldDescriptor(HistoryField.HistoryTypeID), new int[] { hitype.HistoryTypeId }));
				if (hCriteriaLst.Count > 0)
				{
					criteriaLst.Add(new FilterClause(hCriteriaLst.ToArray(), FilterClause.LogicalConnector.Or));
				}
				if (_Regarding != null)
				{
					criteriaLst.Add(new ComparisonFilterCriteria(new HistoryFieldDescriptor(HistoryField.Regarding), ComparisonFilterCriteria.Operation.Like, _Regarding));
				}
				if (_FromDate != null && _ToDate != null)
				{
					criteriaLst.Add(new DateFilterCriteria(new HistoryFieldDescriptor(HistoryField.HistoryDate), _FromDate.Value, _ToDate.Value));
				}
				return actfwk.Histories.GetHistories(hsorting, _Group, _AggregationsType, criteriaLst.ToArray(), false);
			}
			return null;
		}
		/// <summary>
		/// Unlike the company and group versions, Regarding and date filters still apply when no
		/// history types are given, and it never returns null on its own.
		/// </summary>
		public HistoryList GetOpportunityHistories(Opportunity _Opportunity, AggregationType _AggregationsType, List<HistoryType> _Historytypes = null, string _Regarding = null, DateTime? _FromDate = null, DateTime? _ToDate = null)
		{
			var hsorting = new HistorySortCriteria[] { new HistorySortCriteria(new HistoryFieldDescriptor(HistoryField.HistoryDate), ListSortDirection.Descending) };
			List<IFilterCriteria> criteriaLst = new List<IFilterCriteria>();
			if ((_Historytypes != null && _Historytypes.Count > 0))
			{
				var hCriteriaLst = new List<IFilterCriteria>();
				foreach (var hitype in _Historytypes)
					hCriteriaLst.Add(new InFilterCriteria(new HistoryFieldDescriptor(HistoryField.HistoryTypeID), new int[] { hitype.HistoryTypeId }));
				if (hCriteriaLst.Count > 0)
				{
					criteriaLst.Add(new FilterClause(hCriteriaLst.ToArray(), FilterClause.LogicalConnector.Or));
				}

			}
			// Regarding uses the Like comparison in all four queries, so wildcard characters in
			// the value widen the match.
			if (_Regarding != null)
			{
				criteriaLst.Add(new ComparisonFilterCriteria(new HistoryFieldDescriptor(HistoryField.Regarding), ComparisonFilterCriteria.Operation.Like, _Regarding));
			}
			if (_FromDate != null && _ToDate != null)
			{
				criteriaLst.Add(new DateFilterCriteria(new HistoryFieldDescriptor(HistoryField.HistoryDate), _FromDate.Value, _ToDate.Value));
			}
			return actfwk.Histories.GetHistories(hsorting, _Opportunity, criteriaLst.ToArray(), false);
		}
		/// <summary>
		/// Calls the history manager's GetHistory by name through the Reflection helper; the as
		/// cast yields null when the result is not a History.
		/// </summary>
		public History getHistory_ByID(System.Guid _HistoryID)
		{
			return Reflection.invokeMethod(act.actfwk.Histories, "GetHistory", new object[] { _HistoryID }) as Act.Framework.Histories.History;
		}

		/// <summary>
		/// The type is looked up by name on every read; nothing is cached.
		/// </summary>
		public HistoryType libraryDocumentHistoryType
		{
			get
			{
				return GetHistoryType("Library Document");
			}
		}

		/// <summary>
		/// Is created when an opportunity status, stage or fields change, or when the opportunity is created.
		/// </summary>
		public bool isStandardOpportunityHistory(History history)
		{
			// Any one of the three checks is enough; the field-change check alone also requires at
			// least one linked opportunity.
			return isOpportunityStatusChange(history) || isOpportunityStageChangeOrNewOpportunity(history) || isOpportunityFieldChange(history);
		}

		/// <summary>
		/// Is created when one or several opportunity fields have changed
		/// </summary>
		public bool isOpportunityFieldChange(History _History)
		{
			// The type ID alone is not enough here: a history with the matching ID but a null or
			// empty OpportunityList returns false.
			return _History.OpportunityList != null && _History.OpportunityList.Count > 0 &&
				_History.HistoryTypeID == TypeId_OpportunityFieldsChanged;
		}

		/// <summary>
		/// Is created when an opportunity stage is changed through the Opportunity stage change dialog or when the opportunity is created.
		/// </summary>
		public bool isOpportunityStageChangeOrNewOpportunity(History _History)
		{
			// Unlike isOpportunityStageChange, this also accepts the creation type ID (59).
			return (_History.HistoryTypeID == TypeId_OpportunityStageUpdate ||
				_History.HistoryTypeID == TypeId_OpportunityCreated);
		}
		
		/// <summary>
		/// Is created when an opportunity stage is changed through the Opportunity stage change dialog.
		/// </summary>
		public bool isOpportunityStageChange(History _History)
		{
			return (_History.HistoryTypeID == TypeId_OpportunityStageUpdate);
        }

		/// <summary>
		/// Is created when an opportunity is won, lost, set inactive or opened through the Opportunity status change dialog.
		/// </summary>
		public bool isOpportunityStatusChange(History _History)
		{
			return _History.HistoryTypeID == TypeId_OpportunityLost ||
				_History.HistoryTypeID == TypeId_OpportunityWon ||
				_History.HistoryTypeID == TypeId_OpportunityInactive ||
				_History.HistoryTypeID == TypeId_OpportunityOpened;
		}

		/// <summary>
		/// Is created when an opportunity status is changed through the Opportunity status change dialog or a new opportunity has been created.
		/// </summary>
		public bool isOpportunityStatusChangeOrNewOpportunity(History _History)
		{
			return _History.HistoryTypeID == TypeId_OpportunityLost ||
				_History.HistoryTypeID == TypeId_OpportunityWon ||
				_History.HistoryTypeID == TypeId_OpportunityOpened ||
				_History.HistoryTypeID == TypeId_OpportunityCreated ||
				_History.HistoryTypeID == TypeId_OpportunityInactive;
        }

        /// <summary>
		/// Is created when a opportunity is created.
        /// </summary>
        public bool isNewOpportunity(History _History)
		{
			return _History.HistoryTypeID == TypeId_OpportunityCreated;
		}

		/// <summary>
		/// Is created when grant/removed access to a contact
		/// </summary>
		public bool isAccessChanged(History _History)
		{
			return _History.HistoryTypeID == TypeId_AccessChange;
		}
		/// <summary>
		/// Finds a history type by its name through the framework.
		/// </summary>
		public HistoryType GetHistoryType(string _HistoryResult)
		{
			return actfwk.Histories.GetHistoryType(_HistoryResult);
		}

		/// <summary>
		/// Compares names case-insensitively and returns the first match in framework order, or
		/// null when none matches; _Result must not be null because ToLower is called on it.
		/// </summary>
		public HistoryType GetHistoryType(ActivityType _ActivityType, string _Result)
        {
			var hitypes = actfwk.Histories.GetHistoryTypes(_ActivityType, true, false);
			for (int i = 0; i < hitypes.Length; i++)
			{
				var hi = hitypes[i];
				if (hi.Name.ToLower() == _Result.ToLower())
					return hi;
				else continue;
			}
			return null;
		}
		/// <summary>
		/// Resolves the standard activity type to an ActivityType and defers to the overload below.
		/// </summary>
		public HistoryType GetDefaultHistoryType(StandardActivityType _StandardType)
		{
			return GetDefaultHistoryType(actfwk.Activities.GetActivityType(_StandardType)); 
		}
		/// <summary>
		/// Returns the first history type flagged IsDefault for the activity type, or null when
		/// there is none or the activity type is null.
		/// </summary>
		public HistoryType GetDefaultHistoryType(ActivityType _ActivityType)
        {
			if (_ActivityType != null)
			{
				var hitypes = actfwk.Histories.GetHistoryTypes(_ActivityType, true);
				for (int i = 0; i < hitypes.Length; i++)
				{
					var hi = hitypes[i];
					if (hi.IsDefault)
						return hi;
				}
				return null;
			}
			return null;
		}
		/// <summary>
		/// Returns the first history type whose ClearType is Complete, or null when none exists or
		/// the activity type is null.
		/// </summary>
		public HistoryType GetCompletedHistoryType(Act.Framework.Activities.ActivityType _ActivityType)
		{
			if (_ActivityType != null)
			{
				var hitypes = actfwk.Histories.GetHistoryTypes(_ActivityType, true);
				for (int i = 0; i < hitypes.Length; i++)
				{
					var hi = hitypes[i];
					if (hi.ClearType == HistoryClearType.Complete)
						return hi;
				}
				return null;
			}

			return null;
		}
		/// <summary>
		/// Same search as GetCompletedHistoryType, but for ClearType NotComplete.
		/// </summary>
		public HistoryType GetNotCompletedHistoryType(Act.Framework.Activities.ActivityType _ActivityType)
		{
			if (_ActivityType != null)
			{
				var hitypes = actfwk.Histories.GetHistoryTypes(_ActivityType, true);
				for (int i = 0; i < hitypes.Length; i++)
				{
					var hi = hitypes[i];
					if (hi.ClearType == HistoryClearType.NotComplete)
						return hi;					
				}
				return null;
			}
			return null;
		}

		/// <summary>
		/// Get contact libary document
		/// </summary>
		public History GetLibraryDocument(Contact _Contact, string _Filename, bool endsWith =false, bool contains = false, bool startsWith = false)
		{
			// Results come newest first, so when several attachments match, the most recent
			// history wins.
			var hListLib = GetContactHistories(_Contact, new List<HistoryType> { GetHistoryType("Library Document") });
			if (hListLib != null)
			{
				if (hListLib.Count > 0)
				{
					// Only the base name is matched by the flags; the extension is compared
					// separately. When _Filename has no extension, any attachment extension is
					// accepted.
					string fileBaseName = Path.GetFileNameWithoutExtension(_Filename);
					string fileExt = Path.GetExtension(_Filename);
					foreach (History hi in hListLib)
					{
						// Histories without an attachment, or with a blank attachment file name,
						// are skipped.
						if (!hi.HasAttachment || string.IsNullOrWhiteSpace(hi.AttachmentFileName))
							continue;

						var attachmentBaseName = Path.GetFileNameWithoutExtension(hi.AttachmentFileName);
						var attachmentExt = Path.GetExtension(hi.AttachmentFileName);
						// Contains ignores case on the base name. For example, _Filename
						// "report.pdf" matches "Q1 Report.PDF": "Q1 REPORT" contains "REPORT", and
						// ".PDF" equals ".pdf" ignoring case.
						if (contains && attachmentBaseName.ToUpper().Contains(fileBaseName.ToUpper()))
						{
							if (string.IsNullOrWhiteSpace(fileExt))
								return hi;
							if (attachmentExt.Equals(fileExt, StringComparison.OrdinalIgnoreCase))
								return hi;
						}
						// EndsWith and StartsWith are called without a StringComparison, so unlike
						// the contains test they are case-sensitive.
						if (endsWith && attachmentBaseName.EndsWith(fileBaseName))
						{
							if (string.IsNullOrWhiteSpace(fileExt))
								return hi;
							if (attachmentExt.Equals(fileExt, StringComparison.OrdinalIgnoreCase))
								return hi;
						}
						if (startsWith && attachmentBaseName.StartsWith(fileBaseName))
						{
							if (string.IsNullOrWhiteSpace(fileExt))
								return hi;
							if (attachmentExt.Equals(fileExt, StringComparison.OrdinalIgnoreCase))
								return hi;
						}
						// Once any flag is set, the exact-name test below is skipped, so a flag
						// narrows matching to that rule and never falls back to equality.
						if (endsWith || contains || startsWith)
							continue;

						// Without flags, the base name must equal the attachment's, ignoring case,
						// with the same extension rule.
						if (attachmentBaseName.Equals(fileBaseName, StringComparison.OrdinalIgnoreCase))
						{
							if (string.IsNullOrWhiteSpace(fileExt))
								return hi;
							if (attachmentExt.Equals(fileExt, StringComparison.OrdinalIgnoreCase))
								return hi;
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Get group library document
		/// </summary>
		public History GetLibraryDocument(Group _Group, string _Filename, bool endsWith = false, bool contains = false)
		{
			// This overload compares AttachmentDisplayName rather than AttachmentFileName, and
			// _Filename is reduced to its file name without directory.
			var hListLib = GetGroupHistories(_Group, AggregationType.Union, new List<HistoryType> { GetHistoryType("Library Document") });
			if (hListLib != null)
			{
				if (hListLib.Count > 0)
				{
					string fileName = Path.GetFileName(_Filename);
					foreach (History hi in hListLib)
					{
						if (hi.HasAttachment && !string.IsNullOrWhiteSpace(hi.AttachmentDisplayName))
						{
							// Lowercases both sides, so contains ignores case. It requires the
							// display name to contain the base name and end with the extension;
							// when _Filename has no extension, any ending passes.
							if (contains)
							{
								string fileBaseName = Path.GetFileNameWithoutExtension(_Filename).ToLower();
								string ext = Path.GetExtension(_Filename).ToLower();
								string attachmentDisplayName = hi.AttachmentDisplayName.ToLower();
								if (attachmentDisplayName.Contains(fileBaseName) && attachmentDisplayName.EndsWith(ext))
									return hi;
							}
							// When contains fails, control falls through to this test. With
							// endsWith set, the exact test below is never reached for this
							// history.
							if (endsWith)
							{
								if (hi.AttachmentDisplayName.EndsWith(fileName))
									return hi;
								else continue;
							}
							// Without endsWith, the display name must equal the file name exactly,
							// including case.
							if (hi.AttachmentDisplayName == fileName)
								return hi;
							else continue;
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Get Opportunity library document
		/// </summary>
		public History GetLibraryDocument(Opportunity _Opportunity, string _Filename, AggregationType _AggregationType = AggregationType.Union)
		{
			// The whole _Filename string must equal the attachment file name exactly; no path
			// stripping or case folding is done.
			var hListLib = GetOpportunityHistories(_Opportunity, _AggregationType, new List<HistoryType> { GetHistoryType("Library Document") });
			if (hListLib != null)
			{
				if (hListLib.Count > 0)
				{
					foreach (History hi in hListLib)
					{
						if (hi.HasAttachment)
						{
							if (hi.AttachmentFileName == _Filename)
								return hi;
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Get Contact Library document list
		/// </summary>
		public HistoryList GetLibraryDocuments(Contact _Contact)
		{
			// Returns whatever the contact query returns, which can be every library document of
			// the contact when the type lookup succeeds.
			return GetContactHistories(_Contact, new List<HistoryType> { GetHistoryType("Library Document") });
		}

		/// <summary>
		/// Get company library document list
		/// </summary>
		public HistoryList GetLibraryDocuments(Company _Company, AggregationType _AggregationType = AggregationType.Union)
		{
			return GetCompanyHistories(_Company, _AggregationType, new List<HistoryType> { GetHistoryType("Library Document") });
		}

		/// <summary>
		/// Get Group library document list
		/// </summary>
		public HistoryList GetLibraryDocuments(Group _Group, AggregationType _AggregationType = AggregationType.Union)
		{
			return GetGroupHistories(_Group, _AggregationType, new List<HistoryType> { GetHistoryType("Library Document") });
		}

		/// <summary>
		/// Get Opportunity Library document list
		/// </summary>
		public HistoryList GetLibraryDocuments(Opportunity _Opportunity, AggregationType _AggregationType = AggregationType.Union)
		{
			return GetOpportunityHistories(_Opportunity, _AggregationType, new List<HistoryType> { GetHistoryType("Library Document") });
		}

		/// <summary>
		/// Each non-null entity is wrapped in a one-item list, so the history can link to a
		/// contact, company, group and opportunity at once.
		/// </summary>
		public History NewLibraryDocument(Contact _Contact, Company _Company, Group _Group, Opportunity _Opportunity, string _AttachmentFilename, bool _AttachAsShortcut, bool _DeleteFileAfterwards = false, string regarding = "")
		{
			History history = NewHistory(GetHistoryType("Library Document"), DateTime.Now, 0, regarding, "", false, _AttachmentFilename, _AttachAsShortcut, _Contact == null ? null : actfwk.Contacts.GetContactAsContactList(_Contact), _Company == null ? null : actfwk.Companies.GetCompanyAsCompanyList(_Company), _Group == null ? null :actfwk.Groups.GetGroupAsGroupList(_Group), _Opportunity == null ? null : actfwk.Opportunities.GetOpportunityAsOpportunityList(_Opportunity), null);
			// The file is deleted only after NewHistory returns. A missing file throws first, so
			// nothing is deleted then.
			if (_DeleteFileAfterwards)
			{
				if (!_AttachAsShortcut)
				{
					try {
						File.Delete(_AttachmentFilename);
					}
					catch (Exception x) { }
				}
			}
			return history;
		}
		/// <summary>
		/// The runtime type of entity picks which list it fills; an entity of none of the four
		/// types still gets a history linked to nothing. A null entity creates nothing and returns
		/// null.
		/// </summary>
		public History NewLibraryDocument(MutableEntity entity, string attachmentFilename, bool attachAsShortcut = false, bool deleteFileAfterAttaching = false)
		{
			History history = null;
			if (entity != null)
			{
				
					history = NewHistory(GetHistoryType("Library Document"), DateTime.Now, 0, string.Empty, string.Empty, false, attachmentFilename, attachAsShortcut,
												entity is Contact ? actfwk.Contacts.GetContactAsContactList(entity as Contact) : null,
												entity is Company ? actfwk.Companies.GetCompanyAsCompanyList(entity as Company) : null,
												entity is Group ? actfwk.Groups.GetGroupAsGroupList(entity as Group) : null,
												entity is Opportunity ? actfwk.Opportunities.GetOpportunityAsOpportunityList(entity as Opportunity) : null,
												null);
				// A shortcut attachment is never deleted, and any failure to delete is swallowed,
				// so the created history is returned either way.
				if (deleteFileAfterAttaching)
				{
					if (!attachAsShortcut)
					{
						try
						{
							File.Delete(attachmentFilename);
						}
						catch (Exception x) { }
					}
				}
			}
			return history;
		}
		/// <summary>
		/// The list's runtime type picks the parameter it fills; a null list creates nothing and
		/// returns null.
		/// </summary>
		public History NewLibraryDocument(MutableEntityList entities, string attachmentFilename, bool attachAsShortcut = false, bool deleteFileAfterAttaching = false)
		{
			History history = null;
			if (entities != null)
			{
				history = NewHistory(GetHistoryType("Library Document"), DateTime.Now, 0, string.Empty, string.Empty, false, attachmentFilename, attachAsShortcut,
											entities is ContactList ? (ContactList)entities : null,
											entities is CompanyList ? (CompanyList)entities : null,
											entities is GroupList ? (GroupList)entities : null,
											entities is OpportunityList ? (OpportunityList)entities : null,
											null);
				if (deleteFileAfterAttaching)
				{
					if (!attachAsShortcut)
					{
						try
						{
							File.Delete(attachmentFilename);
						}
						catch (Exception x) { }
					}
				}
			}
			return history;
		}

		/// <summary>
		/// Maps a field key to display text; an unknown key returns an empty string. Dates and
		/// times use the current culture's short formats.
		/// </summary>
		public String GetField_String(History history, string fieldName)
		{
			string value = "";
			switch (fieldName)
			{
				case "hType": value = history.HistoryType.Name; break;
				case "hActivityType": value = history.HistoryType.ActivityTypeName; break;
				case "hRegarding": value = history.Regarding; break;
				case "hDetails": value = history.Details; break;
				case "hDuration": value = history.Duration; break;
				case "hManager": value = history.ManageUserName; break;
				case "hDate":
					DateTime dt = history.StartTime; value = dt.ToShortDateString();
					break;
				case "hTime":
					dt = history.StartTime; value = dt.ToShortTimeString();
					break;
				case "hRecordManager":
					dt = history.EditDate; value = dt.ToShortDateString();
					break;
				case "hRecordManagerTime":
					value = history.Duration;
					break;
				case "hCreationTime":
					dt = history.CreateDate; value = dt.ToShortDateString();
					break;
				case "hCompleteDate":
					dt = history.EndTime; value = dt.ToShortDateString();
					break;
				case "hCompleteTime":
					dt = history.EndTime; value = dt.ToShortTimeString();
					break;
			}
			return value;
		}
		/// <summary>
		/// Needs at least four double quotes: from is the text between the first and second, to the
		/// text between the third and fourth, and any later quotes are ignored. For example, x
		/// "P/A" y "P/B" gives from "A" and to "B".
		/// </summary>
		internal static bool ExtractFieldChangeValues(string text, out string from, out string to)
		{
			from = to = null;

			if (string.IsNullOrEmpty(text))
				return false;

			// With fewer than four quotes it returns false and both outputs stay null.
			var index = text.IndexOf('"');
			if (index == -1)
				return false;

			var quoteEndIndex = text.IndexOf('"', index + 1);
			if (quoteEndIndex == -1)
				return false;

			var quoteBeginIndex = text.IndexOf('"', quoteEndIndex + 1);
			if (quoteBeginIndex == -1)
				return false;

			var quoteLastIndex = text.IndexOf('"', quoteBeginIndex + 1);
			if (quoteLastIndex == -1)
				return false;

			// A quoted value may be empty, and the method still returns true.
			from = text.Substring(index + 1, quoteEndIndex - index - 1);

			to = text.Substring(quoteBeginIndex + 1, quoteLastIndex - quoteBeginIndex - 1);

			string processName, stageName;
			// Only values containing a slash are reduced to their stage part; other values are
			// kept whole.
			if (!string.IsNullOrWhiteSpace(from) && SeparateProcessAndStageNames(from, out processName, out stageName))
				from = stageName;
			if (!string.IsNullOrWhiteSpace(to) && SeparateProcessAndStageNames(to, out processName, out stageName))
				to = stageName;

			return true;
		}

		/// <summary>
		/// Returns true only when the text has a slash, leaving processName before it and stageName
		/// after it.
		/// </summary>
		internal static bool SeparateProcessAndStageNames(string processAndStage, out string processName, out string stageName)
		{
			processName = stageName = null;
			// The split is limited to two parts, so only the first slash divides: "P/S/T" gives
			// process "P" and stage "S/T".
			var names = processAndStage.Split(new char[] { '/' }, 2);
			if (names.Length > 0)
				processName = names[0];
			if (names.Length > 1)
				stageName = names[1];

			// Split always returns at least one element, so processName is set whenever
			// processAndStage is not null; the result then depends only on whether a stage part
			// exists.
			if (null != processName)
				return null != stageName;
			return false;
		}

		/// <summary>
		/// Runs once before the type is first used, so the is... checks never see these IDs unset.
		/// </summary>
		static Histories()
		{
			TypeId_OpportunityOpened = 66;
			TypeId_OpportunityLost = 58;
			TypeId_OpportunityWon = 57;
			TypeId_OpportunityStageUpdate = 61;
			TypeId_OpportunityInactive = 60;
		}
	}
}
