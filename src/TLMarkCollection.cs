/*
 * Keeps marks in an ArrayList guarded by locking that list, and batches change notices. A mutation
 * with subscribers present starts a one-shot 20 ms timer, whose Elapsed raises DataChanged.
 * Further changes before it fires do not restart it, so they share that one event, which arrives
 * on a timer thread. Marks can also be sorted by their widened start or end bounds.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Timers;

namespace Ixdalin.VideoSDK.Timeline
{
    public class TLMarkCollection : IMarkCollection
    {
        public event DataChangedEvent DataChanged;
        public delegate void DataChangedEvent();

        ArrayList list = new ArrayList();
        
        System.Timers.Timer m_DataChangedTimer;

        public TLMarkCollection()
        {
            this.list = new ArrayList();

            m_DataChangedTimer = new System.Timers.Timer();
            // Milliseconds; with AutoReset off, each arming yields at most one DataChanged.
            m_DataChangedTimer.Interval = 20;
            m_DataChangedTimer.AutoReset = false;
            m_DataChangedTimer.Enabled = false;
            m_DataChangedTimer.Elapsed += new ElapsedEventHandler(m_DataChangedTimer_Elapsed);
        }
        public IMark this[int index]
        {
            get 
            {
                if (list == null)
                    return null;

                lock (list) 
                {
                    // Items that are not TLMark come back as null.
                    return list[index] as TLMark; 
                }
            }
            set
            {
                if (list == null)
                    return;

                lock (list)
                {
                    list[index] = value;
                    // The timer is armed only when a handler exists, so a change made with no
                    // subscriber never produces a later event.
                    if (this.DataChanged != null)
                    {
                        m_DataChangedTimer.Enabled = true;
                    }
                }
            }
        }
        public void Add(IMark mark)
        {
            lock (list)
            {
                list.Add(mark);
                if (this.DataChanged != null)
                {
                    m_DataChangedTimer.Enabled = true;
                }
            }
        }
        public void Remove(IMark mark)
        {
            lock (list)
            {
                list.Remove(mark);
            }

            // Arms the timer even when the mark was not in the list.
            if (this.DataChanged != null)
            {
                m_DataChangedTimer.Enabled = true;
            }
        }

        public void Remove(MarkTypes types)
        {
            lock (list)
            {
                ArrayList tmpList = new ArrayList();
                
                for (int i = 0; i < list.Count; i++)
                {
                    // Keeps a mark only if its Type has some bit outside types. Type 0b0101 with
                    // types 0b0100 gives 0b0100, which differs, so the mark is kept. With types
                    // 0b0101 it is removed, and a Type of 0 is always removed.
                    if (((list[i] as IMark).Type & types) != (list[i] as IMark).Type)
                    {
                        tmpList.Add(list[i]);
                    }
                }
                // Refilling in place keeps the same list object, so the lock target does not
                // change.
                list.Clear();
                list.AddRange(tmpList);
            }

            if (this.DataChanged != null)
            {
                m_DataChangedTimer.Enabled = true;
            }
        }

        public void RemoveAt(int index)
        {
            lock (list)
            {
                list.RemoveAt(index);
            }

            if (this.DataChanged != null)
            {
                m_DataChangedTimer.Enabled = true;
            }

        }
        public int IndexOf(IMark mark)
        {
            lock (list)
            {
                return list.IndexOf(mark);
            }
        }
        public bool IsSynchronized
        {
            get { return list.IsSynchronized; }
        }
        public int Count
        {
            get 
            {
                lock (list)
                {
                    return list.Count;
                }
            }
        }
        /// <summary>
        /// Every element must be a TLMark, or the foreach cast throws. The copy also arms the
        /// timer, so it raises DataChanged even though nothing changed.
        /// </summary>
        public void CopyTo(Array array, int index)
        {
            lock (list)
            {
                foreach (TLMark mark in list)
                {
                    array.SetValue(mark, index);
                    index++;
                }
            }

            if (this.DataChanged != null)
            {
                m_DataChangedTimer.Enabled = true;
            }
        }
        public object SyncRoot
        {
            get { return list.SyncRoot; }
        }
        /// <summary>
        /// Takes no lock; ArrayList's enumerator throws if the list changes while enumerating.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            return list.GetEnumerator();
        }

        /// <summary>
        /// With no SynchronizingObject set, this runs on a thread-pool thread, so UI handlers must
        /// marshal back themselves.
        /// </summary>
        private void m_DataChangedTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (this.DataChanged != null)
            {
                this.DataChanged();
            }
        }

        /// <summary>
        /// Both arguments must be TLMark. Equal starts return 0, and ArrayList.Sort is unstable, so
        /// equal marks may swap order.
        /// </summary>
        class CompareStart : IComparer
        {
            public int Compare(object x, object y)
            {
                if ((x as TLMark).StartUTCMsec2000Offset < (y as TLMark).StartUTCMsec2000Offset)
                    return -1;

                if ((x as TLMark).StartUTCMsec2000Offset > (y as TLMark).StartUTCMsec2000Offset)
                    return 1;

                return 0;
            }
        }

        class CompareEnd : IComparer
        {
            public int Compare(object x, object y)
            {
                if ((x as TLMark).EndUTCMsec2000Offset < (y as TLMark).EndUTCMsec2000Offset)
                    return -1;

                if ((x as TLMark).EndUTCMsec2000Offset > (y as TLMark).EndUTCMsec2000Offset)
                    return 1;

                return 0;
            }
        }

        /// <summary>
        /// Reordering does not arm the timer, so sorting raises no DataChanged.
        /// </summary>
        public void SortByStart()
        {
            lock (list)
            {
                list.Sort(new CompareStart());
            }
        }

        public void SortByEnd()
        {
            lock (list)
            {
                list.Sort(new CompareEnd());
            }
        }
    }
}
