using System;
using Microsoft.WindowsAzure.Storage.Blob;
using Valbeto.Evolution.Extensibility.Storage.Version1;

namespace Valbeto.Evolution.Azure.Filestorage
{
	/// <summary>
	/// A blob of a filestore's container, named the way the platform names its files.
	/// </summary>
	public class AzureBlobFileReference
	{
		/// <summary>
		/// The blob "a/b/file.txt" in the container of the store becomes the file "file.txt" at
		/// path "a.b"; a blob at the container root has the empty path.
		/// </summary>
		public AzureBlobFileReference(CloudBlob blob, FileStoreData fileStoreData)
		{
			FileStoreKey = fileStoreData.FileStoreKey;

			string name = blob.Name;
			int lastSeparator = name.LastIndexOf(AzureBlobFilestorageProvider.AzurePathSeparator);
			FileName = name.Substring(lastSeparator + 1);
			Path = lastSeparator < 0
				? string.Empty
				: name.Substring(0, lastSeparator).Replace(AzureBlobFilestorageProvider.AzurePathSeparator, CentralizedFileStorage.DirectorySeparator);
		}

		public string FileStoreKey { get; }

		/// <summary>
		/// The path in the platform's form, its parts separated by CentralizedFileStorage.DirectorySeparator
		/// </summary>
		public string Path { get; }

		public string FileName { get; }
	}
}
