/*
 * Orders Activity objects by CreateDate, earliest first, for use as a sort comparer; a null entry
 * sorts after every non-null one, and two nulls compare equal.
 */
using System;
using System.Collections.Generic;

namespace IxviVex
{
    public class ActivityCreateDate_Sort : IComparer<Act.Framework.Activities.Activity>
    {
        public int Compare(Act.Framework.Activities.Activity x, Act.Framework.Activities.Activity y)
        {
            if (x == null)
            {
                if (y == null)
                    return 0;
                return 1;
            }
            
            DateTime t1 = x.CreateDate;

            if (y == null)
                return -1;

            return t1.CompareTo(y.CreateDate);
        }
    }
}
