using System;
using System.Linq;
using Valbeto.Evolution.Extensibility.Storage.Version1;

namespace Valbeto.Evolution.Azure.Filestorage
{
	/// <summary>
	/// The container-metadata keys and the path and cache-header rules shared by the Azure file
	/// storage and its update job.
	/// </summary>
	public class AzureBlobFilestorageProvider
	{
		#region public static properties

		/// <summary>
		/// The container metadata key marking that an update of the container has been scheduled
		/// </summary>
		public static string ScheduledKey
		{
			get { return "ValbetoUpdateScheduled"; }
		}

		/// <summary>
		/// The container metadata key holding the version the container was last updated to
		/// </summary>
		public static string VersionKey
		{
			get { return "ValbetoVersion"; }
		}

		#endregion

		#region public static methods

		/// <summary>
		/// Gets the Cache-Control header of a file: public when anyone may read it, otherwise
		/// private. PerFile stores ask the platform whether an anonymous visitor may read the file,
		/// which can throw; forcePrivate skips that check.
		/// </summary>
		/// <param name="fileStoreData">the filestore holding the file</param>
		/// <param name="path">the file's path in the platform's form</param>
		/// <param name="fileName">the file's name</param>
		/// <param name="forcePrivate">true to get the private header whatever the store</param>
		/// <returns>the Cache-Control header</returns>
		public static string GetCacheControlHeader(FileStoreData fileStoreData, string path, string fileName, bool forcePrivate)
		{
			if (forcePrivate)
			{
				return PrivateCacheControl;
			}

			switch (fileStoreData.SecuredLevel)
			{
				case SecuredLevel.AllPublic:
					return PublicCacheControl;
				case SecuredLevel.PerFile:
					// Files of a PerFile store are signed with the never-expiring shared policy, so a
					// file that anonymous visitors may read can be cached publicly.
					return CentralizedFileStorage.UserHasAccess(fileStoreData.FileStoreKey, path, fileName, AnonymousUserId)
						? PublicCacheControl
						: PrivateCacheControl;
				default:
					// Per-user signatures expire, so these files are only ever cached privately.
					return PrivateCacheControl;
			}
		}

		/// <summary>
		/// Converts a path in the platform's form ("a.b") to the Azure form ("a/b"). Empty parts,
		/// such as a leading separator, are dropped.
		/// </summary>
		public static string ConvertCfsPathToAzurePath(string path)
		{
			return string.Join(AzurePathSeparator.ToString(), (path ?? string.Empty).Split(new[] { CentralizedFileStorage.DirectorySeparator }, StringSplitOptions.RemoveEmptyEntries));
		}

		#endregion

		#region internal static members

		/// <summary>
		/// Separates the virtual folders and the file name in a blob name
		/// </summary>
		internal const char AzurePathSeparator = '/';

		#endregion

		#region nonpublic static members

		/// <summary>
		/// The user id the platform checks for a visitor who is not signed in (no member has it)
		/// </summary>
		private const int AnonymousUserId = 0;

		private const string PublicCacheControl = "public, max-age=31536000";

		private const string PrivateCacheControl = "private, max-age=86400";

		#endregion
	}
}
