using System;
using System.Runtime.CompilerServices;

namespace IxviVex
{
	/// <summary>
	/// Plain settings holder with no validation: every stored value may be null, and only
	/// emailUser, isAuthorised and authoriseLabel are derived from the others.
	/// </summary>
	public class UserCredentials
	{
		[CompilerGenerated]
		private string _actUsername;

		[CompilerGenerated]
		private string _emailAccount;

		[CompilerGenerated]
		private string _emailPassword;

		[CompilerGenerated]
		private string _emailAddress;

		/// <summary>
		/// lastRun keeps an offset while lastStartDate is a DateTime without one, so comparing them
		/// needs a conversion first.
		/// </summary>
		[CompilerGenerated]
		private DateTimeOffset? _lastRun;

		[CompilerGenerated]
		private bool _useDefaultCredendials;

		[CompilerGenerated]
		private DateTime? _lastStartDate;

		[CompilerGenerated]
		private string _accessToken;

		[CompilerGenerated]
		private string _registrationToken;

		public string actUsername
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			[CompilerGenerated]
			get
			{
				return _actUsername;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			[CompilerGenerated]
			set
			{
				_actUsername = value;
			}
		}

		public string emailAccount
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			[CompilerGenerated]
			get
			{
				return _emailAccount;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			[CompilerGenerated]
			set
			{
				_emailAccount = value;
			}
		}

		public string emailPassword
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			[CompilerGenerated]
			get
			{
				return _emailPassword;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			[CompilerGenerated]
			set
			{
				_emailPassword = value;
			}
		}

		public string emailAddress
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			[CompilerGenerated]
			get
			{
				return _emailAddress;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			[CompilerGenerated]
			set
			{
				_emailAddress = value;
			}
		}

		public string emailUser
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Whitespace-only or null emailAccount falls back to emailAddress, so the login
				// name is the address unless a separate account name is given; the result is null
				// only when both are null.
				if (!string.IsNullOrWhiteSpace(emailAccount))
				{
					return emailAccount;
				}
				return emailAddress;
			}
		}

		public DateTimeOffset? lastRun
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			[CompilerGenerated]
			get
			{
				return _lastRun;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			[CompilerGenerated]
			set
			{
				_lastRun = value;
			}
		}

		public bool useDefaultCredendials
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			[CompilerGenerated]
			get
			{
				return _useDefaultCredendials;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			[CompilerGenerated]
			set
			{
				_useDefaultCredendials = value;
			}
		}

		public DateTime? lastStartDate
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			[CompilerGenerated]
			get
			{
				return _lastStartDate;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			[CompilerGenerated]
			set
			{
				_lastStartDate = value;
			}
		}

		public string accessToken
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			[CompilerGenerated]
			get
			{
				return _accessToken;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			[CompilerGenerated]
			set
			{
				_accessToken = value;
			}
		}

		public bool isAuthorised
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Access counts as granted whenever any non-empty token is stored; the token's
				// expiry and validity are not checked here, so clearing accessToken is the only
				// way this turns false.
				return !string.IsNullOrEmpty(accessToken);
			}
		}

		public string authoriseLabel
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// The button label follows isAuthorised, so it changes as soon as accessToken is
				// set or cleared, with no separate state to keep in step.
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

		[MethodImpl(MethodImplOptions.NoInlining)]
		public UserCredentials()
		{
		}
	}
}
