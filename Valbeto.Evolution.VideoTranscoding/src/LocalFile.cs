/*
 * Lets a file be used as a disk path or as a stream, however it was made. A file made from a
 * stream is copied to a temporary file the first time its path is read. A file made from a path is
 * opened the first time its stream is read. Dispose closes the stream and deletes the file at the
 * path, whether that is the temporary copy or the path passed in.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Valbeto.Evolution.VideoTranscoding
{
    //
    // Summary:
    //     Abstraction for accessing files locally
    public class LocalFile : IDisposable
    {
        private string _filePath;
        private Stream _fileStream;

        /// <summary>
        /// A stream-backed file is written to the temp folder on first access, under its FileName
        /// behind a random prefix, so two files with the same name keep apart there.
        /// </summary>
        public string FilePath
        {
            get
            {
                if (string.IsNullOrEmpty(_filePath)
                    && _fileStream != null
                )
                {
                    // The copy starts from position 0 whatever was read before, so the stream must
                    // allow seeking.
                    var tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + "-" + this.FileName);

                    using (var filestream = File.Create(tempPath))
                    {
                        _fileStream.Seek(0, SeekOrigin.Begin);
                        _fileStream.CopyTo(filestream);
                    }

                    _filePath = tempPath;
                }

                return _filePath;
            }
        }

        public Stream Stream
        {
            get
            {
                if (_fileStream == null
                    && string.IsNullOrEmpty(_filePath) == false)
                {
                    // FileMode.Open needs the file to exist already.
                    _fileStream = File.Open(_filePath, FileMode.Open);
                }

                return _fileStream;
            }
        }

        public string FileName {
            get;
            protected set;
        }

        public void Dispose()
        {
            // The stream is closed before the file is deleted, because a stream opened by Stream
            // holds that file open.
            _fileStream?.Close();
            _fileStream = null;

            if (!string.IsNullOrEmpty(_filePath))
            {
                File.Delete(_filePath);
            }

            _filePath = null;
        }

        public LocalFile(string filePath)
        {
            _filePath = filePath;

            this.FileName = Path.GetFileName(filePath);
        }

        public LocalFile(Stream fileStream, string fileName)
        {
            _fileStream = fileStream;

            this.FileName = fileName;
        }
    }
}
