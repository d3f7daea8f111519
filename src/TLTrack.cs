/*
 * Ties a media database to one track index and builds the TLDatabaseReader for that pair once, at
 * construction; assigning Database or TrackIndex later leaves that reader unchanged.
 */
using Ixdalin.VideoSDK.GCALib;

namespace Ixdalin.VideoSDK.Timeline
{
	public class TLTrack : ITLTrack
	{
		private IMediaDatabase mdb;
		private int index;
		private TLDatabaseReader dbr;

		public TLTrack(IMediaDatabase mdb, int trackIndex)
		{
			this.mdb = mdb;
			index = trackIndex;
			dbr = new TLDatabaseReader(mdb, index);
		}

		public IMediaDatabase Database
		{
			get { return mdb; }
			set { mdb = value; }
		}

		public int TrackIndex
		{
			get { return index; }
			set { index = value; }
		}

		internal TLDatabaseReader DatabaseReader
		{
			get
			{
				return dbr;
			}
		}
	}
}
