using System;
using System.Collections;

namespace Ixdalin.VideoSDK.Timeline
{
	/// <summary>
	/// Items are kept in insertion order, and duplicates and nulls are accepted. The list methods
	/// are internal, so outside code can only enumerate, count and copy.
	/// </summary>
	public class TLItemCollection : ICollection
	{
		private ArrayList list;
		
		internal TLItemCollection() 
		{
			list = new ArrayList();
		}

		/// <summary>
		/// An element that is not a TLItem reads back as null.
		/// </summary>
		internal TLItem this[int index]  
		{
			get  
			{
				return list[index] as TLItem; 
			}
			set 
			{
				list[index] = value;
			}
		}

		internal void Add(TLItem item)
		{
			list.Add(item);
		}

		internal void Remove(TLItem item)
		{
			list.Remove(item);
		}

		internal void RemoveAt(int index)
		{
			list.RemoveAt(index);
		}

		internal int IndexOf(TLItem item)
		{
			return list.IndexOf(item);
		}

		#region ICollection Implementation

		/// <summary> 
		/// <para>
		/// Gets a value indicating if access to this
		/// <see cref="T:System.Collections.ICollection"/> 
		/// is synchronized (thread-safe). 
		/// </para>
		/// </summary>
		public bool IsSynchronized 
		{
			get 
			{ 
				return list.IsSynchronized; 
			}
		}
		
		/// <summary>
		/// <para>
		/// Gets the number of elements contained in this 
		/// <see cref="T:System.Collections.ICollection"/>. 
		/// </para> 
		/// </summary>
		public int Count 
		{
			get 
			{ 
				return list.Count; 
			}
		}

		/// <summary>
		/// <para>
		/// Copies the elements of this <see cref="T:System.Collections.ICollection"/> 
		/// to the supplied <see cref="T:System.Array"/>, starting
		/// at the supplied index. 
		/// </para>
		/// </summary> 
		/// <param name="array">The destination.</param>
		/// <param name="index">The index in the destination to copy to.</param>
		public void CopyTo(System.Array array, int index) 
		{
			// The foreach cast throws InvalidCastException if the list holds anything other than
			// TLItem or null.
			foreach (TLItem item in list) 
			{
				// Copying stops with an exception if the array runs out of room, and elements
				// copied before that stay in place.
				array.SetValue(item, index);
				index++;
			}
		}
		
		/// <summary>
		/// <para>
		/// Gets an object that can be used to synchronize access to this
		/// <see cref="T:System.Collections.ICollection"/>. 
		/// </para> 
		/// </summary>
		public Object SyncRoot 
		{
			get 
			{ 
				return list.SyncRoot; 
			}
		}
		
		/// <summary> 
		/// <para>
		/// Gets an <see cref="T:System.Collections.IEnumerator"/>
		/// object which can be used to iterate over a collection. 
		/// </para> 
		/// </summary> 
		public IEnumerator GetEnumerator() 
		{
			return list.GetEnumerator();
		}

		#endregion
	}
}
