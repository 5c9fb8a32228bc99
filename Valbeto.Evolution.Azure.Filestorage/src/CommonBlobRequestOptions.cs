using System;
using System.Linq;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Valbeto.Evolution.Azure.Filestorage
{
	/// <summary>
	/// We need to specify our own BlobRequestOptions everytime we instantiate a new 
	/// CloudBlobClient object to avoid Azure's default timeout values.
	/// By defining 3 different options (medium, longRunning, quick) we don't have to 
	/// create a new options object everytime we call a method. So all we need to do 
	/// is pass our instance when we instantiate a new CloudBlobClient.
	/// This also avoids verbose code & performance impact from creating a new option obj for every call.
	/// </summary>
	public static class CommonBlobRequestOptions
	{
		/// <summary>
		/// This option will:
		/// - fail a single operation attempt after 5 seconds
		/// - fail the method operation after 30 seconds
		/// </summary>
		public static BlobRequestOptions Quick { get; } = new BlobRequestOptions
		{
			ServerTimeout = TimeSpan.FromSeconds(5), //Timeout this attempt after 5 seconds
			MaximumExecutionTime = TimeSpan.FromSeconds(30) //Timeout the entire method execution call after 30 seconds
		};

		/// <summary>
		/// By default will use clients default retry policy.
		/// This option will:
		/// - fail a single operation attempt after 30 seconds
		/// - fail the method operation after 30 seconds
		/// </summary>
		public static BlobRequestOptions Medium { get; } = new BlobRequestOptions
		{
			ServerTimeout = TimeSpan.FromSeconds(30), //Timeout this attempt after 30 seconds
			MaximumExecutionTime = TimeSpan.FromSeconds(30) //Timeout the entire method execution call after 30 seconds
		};

		/// <summary>
		/// By default will use clients default retry policy.
		/// This option will:
		/// - fail a single operation attempt after 5 minutes
		/// - fail the method operation after 10 minutes
		/// </summary>
		public static BlobRequestOptions LongRunning { get; } = new BlobRequestOptions
		{
			ServerTimeout = TimeSpan.FromMinutes(5), //Timeout this attempt after 5 minutes
			MaximumExecutionTime = TimeSpan.FromMinutes(10) //By default a retry is made, so timeout both attempts (5min + 5min > 10min) and throw an exception
		};
	}
}
