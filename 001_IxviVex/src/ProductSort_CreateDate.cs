/*
 * Orders opportunity products by CreateDate, earliest first, with null products sorted before any
 * product and a product equal to itself.
 */
using System;
using System.Collections.Generic;

using Act.Framework.Opportunities;

namespace IxviVex
{
	public class ProductSort_CreateDate : IComparer<OpportunityProduct>
	{
		public int Compare(OpportunityProduct x, OpportunityProduct y)
		{
			if (ReferenceEquals(x, y))
			{
				return 0;
			}
			if (x == null)
			{
				return -1;
			}
			if (y == null)
			{
				return 1;
			}
			return x.CreateDate.CompareTo(y.CreateDate);
		}
	}
}
