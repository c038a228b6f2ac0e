/*
 * Holds one user's account settings as plain get/set properties: an act username, mail login
 * details, run timestamps, a default-credentials flag, and access and registration tokens. Two
 * read-only properties derive values. emailUser picks the login name, and isAuthorised reflects
 * whether an access token is present, which in turn selects authoriseLabel's text. No setter
 * validates its value.
 */
using System;
using System.Runtime.CompilerServices;

namespace IxviVex
{
	public class UserCredentials
	{
		private string _actUsername;

		private string _emailAccount;

		private string _emailPassword;

		private string _emailAddress;

		private DateTimeOffset? _lastRun;

		private bool _useDefaultCredendials;

		private DateTime? _lastStartDate;

		private string _accessToken;

		[CompilerGenerated]
		private string _registrationToken;

		public string actUsername
		{
			get
			{
				return _actUsername;
			}
			set
			{
				_actUsername = value;
			}
		}

		public string emailAccount
		{
			get
			{
				return _emailAccount;
			}
			set
			{
				_emailAccount = value;
			}
		}

		public string emailPassword
		{
			get
			{
				return _emailPassword;
			}
			set
			{
				_emailPassword = value;
			}
		}

		public string emailAddress
		{
			get
			{
				return _emailAddress;
			}
			set
			{
				_emailAddress = value;
			}
		}

		/// <summary>
		/// Falls back to emailAddress when emailAccount is null, empty or whitespace; for example,
		/// emailAccount " " with emailAddress set yields the address.
		/// </summary>
		public string emailUser
		{
			get
			{
				if (!string.IsNullOrWhiteSpace(emailAccount))
				{
					return emailAccount;
				}
				return emailAddress;
			}
		}

		public DateTimeOffset? lastRun
		{
			get
			{
				return _lastRun;
			}
			set
			{
				_lastRun = value;
			}
		}

		public bool useDefaultCredendials
		{
			get
			{
				return _useDefaultCredendials;
			}
			set
			{
				_useDefaultCredendials = value;
			}
		}

		public DateTime? lastStartDate
		{
			get
			{
				return _lastStartDate;
			}
			set
			{
				_lastStartDate = value;
			}
		}

		public string accessToken
		{
			get
			{
				return _accessToken;
			}
			set
			{
				_accessToken = value;
			}
		}

		/// <summary>
		/// Any non-empty token counts, including one of only whitespace, unlike the whitespace
		/// check in emailUser.
		/// </summary>
		public bool isAuthorised
		{
			get
			{
				return !string.IsNullOrEmpty(accessToken);
			}
		}

		/// <summary>
		/// Returns one of two HiddenStrings entries, the first while no access token is set, so the
		/// label follows accessToken being assigned or cleared.
		/// </summary>
		public string authoriseLabel
		{
			get
			{
				if (!isAuthorised)
				{
					return HiddenStrings.Get(1868);
				}
				return HiddenStrings.Get(1890);
			}
		}

		public string registrationToken
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			[CompilerGenerated]
			get
			{
				return _registrationToken;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			[CompilerGenerated]
			set
			{
				_registrationToken = value;
			}
		}

		/// <summary>
		/// Leaves every field at its default (null strings and dates, false flag), so isAuthorised
		/// starts false.
		/// </summary>
		public UserCredentials()
		{
		}
	}
}
