using System;
using System.Collections.Generic;

namespace DordaVio.DataAccess
{
	/// <summary>
	/// Reads a data file, or the data of a live connection.
	/// </summary>
	public interface IPdsReader
	{
		event EventHandler OutingInformationChanged;

		ICollection<String> GetAllGroupNames();

		ICollection<String> GetAllChannelNames();

		ICollection<ChannelInfo> GetAllChannelDescriptions();

		ICollection<String> GetAllEventNames();

		ICollection<EventInfo> GetAllEventDescriptions();

		ICollection<String> GetAllBlobNames();

		ICollection<BlobInfo> GetAllBlobDescriptions();

		ICollection<String> GetAllConstantNames();

		Constant GetConstant(String constantName);

		/// <summary>
		/// Gets the outing information, or null when the data holds none.
		/// </summary>
		PdsOutingInformation GetOutingInformation();

		/// <summary>
		/// Gets the samples of a channel: the values, and their times in <paramref name="times"/>.
		/// </summary>
		double[] GetChannelData(String channelName, out long[] times);

		/// <summary>
		/// Gets the events of one name in time order.
		/// </summary>
		IList<PdsEvent> GetEvents(String eventName);

		byte[] GetBlobData(String blobName);

		IList<SplitMarker> GetSplitMarkers();

		IList<RegionMarker> GetRegionMarkers();
	}
}
