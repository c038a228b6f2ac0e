/*
 * Orders field descriptors alphabetically by DisplayName using the current culture's string
 * comparison.
 */
using System;
using System.Collections.Generic;

using Act.Framework.MutableEntities;

namespace IxviVex
{
	internal class SortFieldDescriptors : IComparer<MutableEntityFieldDescriptor>
	{
		public int Compare(MutableEntityFieldDescriptor x, MutableEntityFieldDescriptor y)
		{
			return x.DisplayName.CompareTo(y.DisplayName);
		}
	}
}
