/*
 * Treats two characters as equal when their lowercase forms match, so 'A' equals 'a'; an exception
 * yields false.
 */
using System;
using System.Collections.Generic;

namespace IxviVex
{
	internal class CaseInsensitiveComparer : IEqualityComparer<char>
	{
		public bool Equals(char x, char y)
		{
			try
			{
				return char.ToLower(x) == char.ToLower(y);
			}
			catch
			{
			}
			return false;
		}

		public int GetHashCode(char obj)
		{
			return GetHashCode();
		}
	}
}
