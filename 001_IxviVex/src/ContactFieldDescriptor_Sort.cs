/*
 * Orders ContactFieldDescriptor objects alphabetically by DisplayName with string.CompareTo, which
 * compares by the current culture; null entries sort after all non-null ones, and two nulls
 * compare equal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace IxviVex
{
    public class ContactFieldDescriptor_Sort : IComparer<Act.Framework.Contacts.ContactFieldDescriptor>
    {
        public int Compare(Act.Framework.Contacts.ContactFieldDescriptor x, Act.Framework.Contacts.ContactFieldDescriptor y)
        {
            if (x == null)
            {
                if (y == null)
                    return 0;
                return 1;
            }
            if (y == null)
                return -1;

            return x.DisplayName.CompareTo(y.DisplayName);
        }
    }
}
