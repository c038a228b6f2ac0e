// Stand-in for the EWS managed API (Microsoft.Exchange.WebServices) + an Exchange server: search filters are evaluated
// on the items read from the mailbox folder.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum LogicalOperator { And, Or }

    public abstract class PropertyDefinitionBase { }

    public class PropertyDefinition : PropertyDefinitionBase
    {
        internal readonly Func<Item, object> Value;
        internal PropertyDefinition(Func<Item, object> value) { Value = value; }
    }

    /// <summary>
    /// Only these four properties exist in this stub; the real ItemSchema defines many more.
    /// </summary>
    public static class ItemSchema
    {
        public static readonly PropertyDefinition DateTimeReceived = new PropertyDefinition(i => i.DateTimeReceived);
        public static readonly PropertyDefinition DateTimeSent = new PropertyDefinition(i => i.DateTimeSent);
        public static readonly PropertyDefinition Categories = new PropertyDefinition(i => i.Categories);
        public static readonly PropertyDefinition MimeContent = new PropertyDefinition(i => i.MimeContent);
    }

    public abstract class SearchFilter
    {
        internal abstract bool Matches(Item item);

        // a multi-valued property (categories) matches when one of its values does
        private static bool Any(PropertyDefinitionBase property, Item item, object value, Func<int, bool> test)
        {
            object v = ((PropertyDefinition)property).Value(item);
            return ((IEnumerable<object>)(v as StringList) ?? new[] { v }).Any(x => test(Compare(x, value)));
        }

        private static int Compare(object a, object b)
        {
            if (a is DateTime x && b is DateTime y)
                return x.ToUniversalTime().CompareTo(y.ToUniversalTime());
            return string.Compare(Convert.ToString(a), Convert.ToString(b), StringComparison.OrdinalIgnoreCase);
        }

        public sealed class IsGreaterThanOrEqualTo : SearchFilter
        {
            private readonly PropertyDefinitionBase property;
            private readonly object value;
            public IsGreaterThanOrEqualTo(PropertyDefinitionBase propertyDefinition, object value) { property = propertyDefinition; this.value = value; }
            internal override bool Matches(Item item) => Any(property, item, value, c => c >= 0);
        }

        public sealed class IsEqualTo : SearchFilter
        {
            private readonly PropertyDefinitionBase property;
            private readonly object value;
            public IsEqualTo(PropertyDefinitionBase propertyDefinition, object value) { property = propertyDefinition; this.value = value; }
            internal override bool Matches(Item item) => Any(property, item, value, c => c == 0);
        }

        public sealed class Not : SearchFilter
        {
            private readonly SearchFilter filter;
            public Not(SearchFilter searchFilter) { filter = searchFilter; }
            internal override bool Matches(Item item) => !filter.Matches(item);
        }

        public sealed class SearchFilterCollection : SearchFilter
        {
            private readonly LogicalOperator op;
            private readonly List<SearchFilter> filters;
            public SearchFilterCollection(LogicalOperator logicalOperator, params SearchFilter[] searchFilters) { op = logicalOperator; filters = searchFilters.ToList(); }
            public int Count => filters.Count;
            public void Add(SearchFilter searchFilter) => filters.Add(searchFilter);
            internal override bool Matches(Item item) => op == LogicalOperator.And ? filters.All(f => f.Matches(item)) : filters.Any(f => f.Matches(item));
        }
    }
}
