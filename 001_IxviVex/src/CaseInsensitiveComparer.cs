using System;
using System.Collections.Generic;

using System.Runtime.CompilerServices;

namespace IxviVex
{
	/// <summary>
	/// Compares characters after lowering them with the current culture's rules.
	/// </summary>
	internal class CaseInsensitiveComparer : IEqualityComparer<char>
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool Equals(char x, char y)
		{
			try
			{
				// With this, 'A' and 'a' count as equal.
				return char.ToLower(x) == char.ToLower(y);
			}
			catch
			{
			}
			return false;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public int GetHashCode(char obj)
		{
			return GetHashCode();
		}
	}
}
