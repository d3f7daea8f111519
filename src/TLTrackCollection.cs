using System;
using System.Collections;

namespace Ixdalin.VideoSDK.Timeline
{
	/// <summary>
	/// Holds tracks in insertion order; duplicates and nulls are accepted, and Remove drops only
	/// the first match.
	/// </summary>
	public class TLTrackCollection : ITLTrackCollection
	{
		private ArrayList list;

		public TLTrackCollection()
		{
			list = new ArrayList();
		}

		/// <summary>
		/// The getter uses "as TLTrack", so an element that is an ITLTrack of another type comes
		/// back as null, while the setter stores any ITLTrack.
		/// </summary>
		public ITLTrack this[int index]  
		{
			get  
			{
				return list[index] as TLTrack; 
			}
			set 
			{
				list[index] = value;
			}
		}

		public void Add(ITLTrack track)
		{
			list.Add(track);
		}

		public void Remove(ITLTrack track)
		{
			list.Remove(track);
		}

		public void RemoveAt(int index)
		{
			list.RemoveAt(index);
		}

		public int IndexOf(ITLTrack track)
		{
			return list.IndexOf(track);
		}

	#region ICollection Implementation

		/// <summary>
		/// Gets a value indicating if access to this
		/// <see cref="T:System.Collections.ICollection"/> 
		/// is synchronized (thread-safe). 
		/// </summary>
		public bool IsSynchronized 
		{
			get { return list.IsSynchronized; }
		}
		
		/// <summary>
		/// Gets the number of elements contained in this 
		/// <see cref="T:System.Collections.ICollection"/>. 
		/// </summary>
		public int Count 
		{
			get { return list.Count; }
		}

		/// <summary>
		/// Copies the elements of this <see cref="T:System.Collections.ICollection"/> 
		/// to the supplied <see cref="T:System.Array"/>, starting
		/// at the supplied index. 
		/// </summary>
		/// <param name="array">The destination.</param>
		/// <param name="index">The index in the destination to copy to.</param>
		public void CopyTo(System.Array array, int index) 
		{
			// Every element must be a TLTrack or null; any other ITLTrack in the list throws
			// InvalidCastException here.
			foreach (TLTrack track in list) 
			{
				// SetValue throws if the destination is too short for index plus Count, which can
				// leave earlier elements already copied.
				array.SetValue(track, index);
				index++;
			}
		}
		
		/// <summary>
		/// Gets an object that can be used to synchronize access to this
		/// <see cref="T:System.Collections.ICollection"/>. 
		/// </summary>
		public Object SyncRoot 
		{
			get { return list.SyncRoot; }
		}
		
		/// <summary>
		/// Gets an <see cref="T:System.Collections.IEnumerator"/>
		/// object which can be used to iterate over a collection. 
		/// </summary>
		public IEnumerator GetEnumerator() 
		{
			return list.GetEnumerator();
		}

	#endregion
	}
}
