/*
 * Describes a video by store key, path and file name, plus its transcoding state. The stored file
 * is fetched the first time it is needed and then cached. The two URLs and the content length are
 * derived from that file.
 */
using System;
using Valbeto.Evolution.Extensibility.Storage.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
    public class Video
    {
        private ICentralizedFile _file;
        private long? _contentLength;

        public Video() { }

        public Video(ICentralizedFile file)
        {
            FileStoreKey = file.FileStoreKey;
            Path = file.Path;
            FileName = file.FileName;
            ContentLength = file.ContentLength;

            File = file;
        }

        public ICentralizedFile File
        {
            get
            {
                // The lookup runs only when all three parts are set; once a file is found, later
                // changes to them don't fetch it again.
                if(_file == null
                    && !string.IsNullOrEmpty(FileStoreKey)
                    && !string.IsNullOrEmpty(Path)
                    && !string.IsNullOrEmpty(FileName)
                )
                {
                    _file = CentralizedFileStorage.GetFileStore(FileStoreKey).GetFile(Path, FileName);
                }

                return _file;
            }
            private set { _file = value; }
        }

        public string Url
        {
            get
            {
                if(File != null)
                {
                    return CentralizedFileStorage.GetGenericDownloadUrl(File);
                }

                return null;
            }
        }

        public string DownloadUrl
        {
            get
            {
                if (File != null)
                {
                    return CentralizedFileStorage.GetClientDownloadUrl(File);
                }

                return null;
            }
        }

        public string FileStoreKey { get; set; }
        public string Path { get; set; }
        public string FileName { get; set; }
        public long ContentLength
        {
            // A length that was set, such as the one the file constructor copies, takes
            // precedence; otherwise the file's length is used, and 0 when there is no file.
            get { return _contentLength ?? (File?.ContentLength ?? 0); }
            set { _contentLength = value; }
        }
        public FileStatus Status { get; set; }
        public int? BitRate { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public double? TranscodingProgress { get; set; }
        public DateTime CreatedAt { get; set; }
        public int? UserId { get; set; }
    }
}
