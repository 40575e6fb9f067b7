/*
 * A BindingList that supports column sorting for bound grids. ApplySortCore sorts the backing List
 * in place by one property. It remembers the property and direction for IsSortedCore and the other
 * overrides. It then raises a reset so bound controls redraw.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace PelmeVia.Tools
{
    sealed class SortableBindingList<T> : BindingList<T>
    {
        private bool sorted;
        private PropertyDescriptor sortProperty;
        private ListSortDirection sortDirection;

        public SortableBindingList() : base(new List<T>()) { }
        /// <summary>
        /// Both constructors wrap a fresh List&lt;T&gt;, copying any given items and treating null
        /// as empty, so Items is always a List&lt;T&gt; and the caller's list is never reordered.
        /// </summary>
        public SortableBindingList(IList<T> items) : base(items == null ? new List<T>() : new List<T>(items)) { }

        protected override bool SupportsSortingCore { get { return true; } }
        protected override bool IsSortedCore { get { return sorted; } }
        protected override PropertyDescriptor SortPropertyCore { get { return sortProperty; } }
        protected override ListSortDirection SortDirectionCore { get { return sortDirection; } }

        protected override void ApplySortCore(PropertyDescriptor property, ListSortDirection direction)
        {
            List<T> list = Items as List<T>;
            if (list == null || property == null) return;
            list.Sort(delegate(T left, T right)
            {
                object x = property.GetValue(left);
                object y = property.GetValue(right);
                int compare;
                // Nulls sort before values, and two nulls or the same object count as equal; for
                // example, ascending "b", null, "A" becomes null, "A", "b".
                if (ReferenceEquals(x, y)) compare = 0;
                else if (x == null) compare = -1;
                else if (y == null) compare = 1;
                else
                {
                    string xs = x as string;
                    string ys = y as string;
                    if (xs != null && ys != null) compare = StringComparer.CurrentCultureIgnoreCase.Compare(xs, ys);
                    else
                    {
                        IComparable comparable = x as IComparable;
                        // Non-string values use their own CompareTo; values that are not
                        // comparable are compared as text.
                        compare = comparable != null ? comparable.CompareTo(y) : StringComparer.CurrentCultureIgnoreCase.Compare(Convert.ToString(x), Convert.ToString(y));
                    }
                }
                return direction == ListSortDirection.Ascending ? compare : -compare;
            });
            sorted = true;
            sortProperty = property;
            sortDirection = direction;
            ResetBindings();
        }

        protected override void RemoveSortCore()
        {
            // Only the sort state is cleared; the items keep their sorted order.
            sorted = false;
            sortProperty = null;
        }
    }
}
