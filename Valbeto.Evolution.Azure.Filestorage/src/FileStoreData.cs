/*
 * Holds one filestore's settings and converts them to and from the string dictionary used as job
 * data. The dictionary constructor reads the same keys that ToDictionary writes, so a round trip
 * keeps every value, and cdnUrl is optional.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.WindowsAzure.Storage.Blob;
using Valbeto.Evolution.Extensibility.Version1;

namespace Valbeto.Evolution.Azure.Filestorage
{
	public class FileStoreData
	{
		public FileStoreData(Dictionary<string, string> jobData)
		{
			FileStoreKey = jobData["fileStoreKey"];
			// Parsing ignores case; a missing key or an unparsable value throws.
			SecuredLevel = (SecuredLevel)Enum.Parse(typeof(SecuredLevel), jobData["secureLevel"], true);
			MinimumSecureFileAccessHours = int.Parse(jobData["minHours"]);
			// The 'maxHours' key carries the maximum number of days, the same way ToDictionary
			// writes it.
			MaximumSecureFileAccessDays = int.Parse(jobData["maxHours"]);
			if (jobData.ContainsKey("cdnUrl"))
			{
				CdnUrl = new Uri(jobData["cdnUrl"]);
			}
		}

		public FileStoreData(string fileStoreKey, SecuredLevel securedLevel, int maxDays, int minHours)
		{
			this.FileStoreKey = fileStoreKey;
			this.SecuredLevel = securedLevel;
			this.MaximumSecureFileAccessDays = maxDays;
			this.MinimumSecureFileAccessHours = minHours;
		}

		public string FileStoreKey { get; }
		public SecuredLevel SecuredLevel { get; }
		public Uri CdnUrl { get; set; }

		public int MaximumSecureFileAccessDays { get; private set; }
		public int MinimumSecureFileAccessHours { get; private set; }

		/// <summary>
		/// Only per-user-per-file stores get an end time, which SlidingWindow computes from the
		/// current UTC time; other levels return null.
		/// </summary>
		public DateTime? SignatureWindowEnd
		{
			get
			{
				if (SecuredLevel == SecuredLevel.PerUserPerFile)
				{
					return SlidingWindow.GetSignatureEndDateTime(DateTime.UtcNow, MaximumSecureFileAccessDays, MinimumSecureFileAccessHours);
				}

				return null;
			}
		}

		public Dictionary<string, string> ToDictionary()
		{
			Dictionary<string, string> dict = new Dictionary<string, string>();
			dict.Add("fileStoreKey", FileStoreKey);
			dict.Add("secureLevel", SecuredLevel.ToString());
			dict.Add("minHours", MinimumSecureFileAccessHours.ToString());
			dict.Add("maxHours", MaximumSecureFileAccessDays.ToString());
			if(CdnUrl != null)
				dict.Add("cdnUrl", CdnUrl.AbsoluteUri);
			return dict;
		}
	}
}
