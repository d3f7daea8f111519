/*
 * Keeps an ordered list of timeline lines in an ArrayList and raises CollectionChanged after each
 * Add, Remove or RemoveAt, passing the action and the affected line. Replacing an entry through
 * the indexer raises no event.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;

namespace Ixdalin.VideoSDK.Timeline
{
    public class TLLineCollection : ILineCollection
    {
        private ArrayList list;
        public delegate void CollectionChangedEvent(Action action, ILine line);
        public event CollectionChangedEvent CollectionChanged;

        public enum Action
        {
            Add, Remove
        }
        public TLLineCollection()
        {
            this.list = new ArrayList();
        }

        public TLLineCollection(ILine line)
        {
            this.list = new ArrayList();
            // Goes through Add, but no handler can be attached yet, so no event is raised.
            this.Add(line);
        }

        public ILine this[int index]
        {
            // Entries that are not a TLLine come back as null.
            get { return this.list[index] as TLLine; }
            set { this.list[index] = value; }
        }

        public void Add(ILine line)
        {
            this.list.Add(line);
            if (CollectionChanged != null)
            {
                CollectionChanged(Action.Add, line);
            }
        }

        public void Remove(ILine line)
        {
            // The event is raised even when the line was not in the list and nothing was removed.
            this.list.Remove(line);
            if (CollectionChanged != null)
            {
                CollectionChanged(Action.Remove, line);
            }
        }

        public void RemoveAt(int index)
        {
            // Read before removal so that the event carries the removed line.
            ILine l = this.list[index] as ILine;
            this.list.RemoveAt(index);
            if (CollectionChanged != null)
            {
                CollectionChanged(Action.Remove, l);
            }
        }

        public int IndexOf(ILine line)
        {
            return this.list.IndexOf(line);
        }

        #region ICollection Members

        public bool IsSynchronized
        {
            get { return this.list.IsSynchronized; }
        }

        public int Count
        {
            get { return this.list.Count; }
        }

        public void CopyTo(Array array, int index)
        {
            // Each entry is cast to TLLine, so any other ILine in the list makes this throw an
            // InvalidCastException.
            foreach (TLLine line in this.list)
            {
                array.SetValue(line, index);
                index++;
            }
        }

        public object SyncRoot
        {
            get { return this.list.SyncRoot; }
        }

        #endregion

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            return this.list.GetEnumerator();
        }

        #endregion
    }
}
