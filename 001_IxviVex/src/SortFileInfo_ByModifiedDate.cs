/*
 * Orders files by last write time in UTC, oldest first, placing null entries before every file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace IxviVex
{
	internal class SortFileInfo_ByModifiedDate : IComparer<FileInfo>
	{
		public int Compare(FileInfo x, FileInfo y)
		{
			if (x == null)
			{
				if (y == null)
				{
					return 0;
				}
				return -1;
			}
			if (y == null)
			{
				return 1;
			}
			return x.LastWriteTimeUtc.CompareTo(y.LastWriteTimeUtc);
		}
	}
}
