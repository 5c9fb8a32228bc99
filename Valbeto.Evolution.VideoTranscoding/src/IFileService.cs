/*
 * Declares file handling for videos: storing a transcoded stream against an original centralized
 * file by extension, fetching original or transcoded files, getting a LocalFile, deleting, and
 * recognizing transcoder file store keys.
 */
using Valbeto.Evolution.Extensibility.Storage.Version1;
using System.IO;

namespace Valbeto.Evolution.VideoTranscoding
{
	public interface IFileService
	{
		void AddUpdateTranscodedFile(ICentralizedFile originalFile, Stream contentStream, string extension);
		ICentralizedFile GetTranscodedFile(Video video, string extension);
		ICentralizedFile GetOriginalFile(Video video);
		LocalFile GetLocalFile(ICentralizedFile centralizedFile, string fileName);
		void Delete(string path, string fileName);
		void DeleteFileStores();
		bool IsTranscoderFileStorage(string fileStoreKey);
	}
}
