// Stand-in for the TFS client API: the read-only, indexed list behind the result collections
// (WorkItemCollection, NodeCollection).
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.TeamFoundation.StandIn
{
    public abstract class ItemList<T> : IEnumerable<T>
    {
        private readonly List<T> items;

        internal ItemList(List<T> items)
        {
            this.items = items;
        }

        public T this[int index]
        {
            get { return items[index]; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
