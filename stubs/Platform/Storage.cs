// Stand-in for the Valbeto Evolution platform's centralized file storage (the platform is a host
// program that can't be had): file stores kept in a folder on disk, with the members the plugins use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Valbeto.Evolution.Extensibility.Version1;

namespace Valbeto.Evolution.Extensibility.Storage.Version1
{
    public enum PathSearchOption
    {
        TopLevelPathOnly,
        AllPaths
    }

    public interface ICentralizedFileStore
    {
        string FileStoreKey { get; }
    }

    public interface ISecuredCentralizedFileStore : ICentralizedFileStore
    {
        bool UserHasAccess(int userId, string path, string fileName);
    }

    public interface ICentralizedFile
    {
        string FileStoreKey { get; }
        string Path { get; }
        string FileName { get; }
        long ContentLength { get; }
        Stream OpenReadStream();
    }

    public interface ICentralizedFileStorageProvider
    {
        ICentralizedFile GetFile(string path, string fileName);
        IEnumerable<ICentralizedFile> GetFiles(string path, PathSearchOption searchOption);
        ICentralizedFile AddUpdateFile(string path, string fileName, Stream contentStream);
        void Delete();
        void Delete(string path);
        void Delete(string path, string fileName);
    }

    public class CentralizedFileAfterCreateEventArgs
    {
        public string FileStoreKey { get; set; }
        public string Path { get; set; }
        public string FileName { get; set; }
    }

    public class CentralizedFileAfterUpdateEventArgs
    {
        public string FileStoreKey { get; set; }
        public string Path { get; set; }
        public string FileName { get; set; }
    }

    public class CentralizedFileAfterDeleteEventArgs
    {
        public string FileStoreKey { get; set; }
        public string Path { get; set; }
        public string FileName { get; set; }
    }

    public delegate void CentralizedFileAfterCreateEventHandler(CentralizedFileAfterCreateEventArgs e);
    public delegate void CentralizedFileAfterUpdateEventHandler(CentralizedFileAfterUpdateEventArgs e);
    public delegate void CentralizedFileAfterDeleteEventHandler(CentralizedFileAfterDeleteEventArgs e);

    public class CentralizedFileEvents
    {
        public event CentralizedFileAfterCreateEventHandler AfterCreate;
        public event CentralizedFileAfterUpdateEventHandler AfterUpdate;
        public event CentralizedFileAfterDeleteEventHandler AfterDelete;

        internal void OnAfterCreate(string fileStoreKey, string path, string fileName) => AfterCreate?.Invoke(new CentralizedFileAfterCreateEventArgs { FileStoreKey = fileStoreKey, Path = path, FileName = fileName });
        internal void OnAfterUpdate(string fileStoreKey, string path, string fileName) => AfterUpdate?.Invoke(new CentralizedFileAfterUpdateEventArgs { FileStoreKey = fileStoreKey, Path = path, FileName = fileName });
        internal void OnAfterDelete(string fileStoreKey, string path, string fileName) => AfterDelete?.Invoke(new CentralizedFileAfterDeleteEventArgs { FileStoreKey = fileStoreKey, Path = path, FileName = fileName });
    }

    public static class CentralizedFileStorage
    {
        public const char DirectorySeparator = '.';

        /// <summary>Folder holding one subfolder per file store.</summary>
        internal static string Root;
        /// <summary>Store key (lower case) to its access validator, null for an open store.</summary>
        internal static readonly Dictionary<string, Func<string, string, int, bool>> Stores = new Dictionary<string, Func<string, string, int, bool>>();

        public static CentralizedFileEvents Events { get; internal set; } = new CentralizedFileEvents();

        public static IEnumerable<string> GetFileStoreKeys()
        {
            lock (Stores)
            {
                return Stores.Keys.ToList();
            }
        }

        public static bool HasAccessValidator(string fileStoreKey)
        {
            lock (Stores)
            {
                return fileStoreKey != null && Stores.TryGetValue(fileStoreKey.ToLowerInvariant(), out var validator) && validator != null;
            }
        }

        public static bool UserHasAccess(string fileStoreKey, string path, string fileName, int userId)
        {
            Func<string, string, int, bool> validator;
            lock (Stores)
            {
                if (fileStoreKey == null || !Stores.TryGetValue(fileStoreKey.ToLowerInvariant(), out validator))
                {
                    return false;
                }
            }
            return validator == null || validator(path, fileName, userId);
        }

        public static string MakePath(params string[] pathParts)
        {
            return string.Join(DirectorySeparator.ToString(), pathParts.Where(p => !string.IsNullOrEmpty(p)));
        }

        /// <summary>Null for a store that is not registered.</summary>
        public static ICentralizedFileStorageProvider GetFileStore(string fileStoreKey)
        {
            lock (Stores)
            {
                if (fileStoreKey == null || !Stores.ContainsKey(fileStoreKey.ToLowerInvariant()))
                {
                    return null;
                }
            }
            return new DiskFileStore(fileStoreKey);
        }

        public static string GetGenericDownloadUrl(ICentralizedFile file)
        {
            return "/cfs-file/" + string.Join("/", new[] { file.FileStoreKey, file.Path, file.FileName }.Where(p => !string.IsNullOrEmpty(p)).Select(Uri.EscapeDataString));
        }

        public static string GetClientDownloadUrl(ICentralizedFile file)
        {
            return GetGenericDownloadUrl(file);
        }

        internal static void Register(string fileStoreKey, Func<string, string, int, bool> accessValidator)
        {
            lock (Stores)
            {
                Stores[fileStoreKey.ToLowerInvariant()] = accessValidator;
            }
        }

        private class DiskFile : ICentralizedFile
        {
            private readonly string _fullName;

            public DiskFile(string fileStoreKey, string path, string fileName, string fullName)
            {
                FileStoreKey = fileStoreKey;
                Path = path;
                FileName = fileName;
                _fullName = fullName;
            }

            public string FileStoreKey { get; }
            public string Path { get; }
            public string FileName { get; }
            public long ContentLength => new FileInfo(_fullName).Length;
            public Stream OpenReadStream() => File.OpenRead(_fullName);
        }

        private class DiskFileStore : ICentralizedFileStorageProvider
        {
            private readonly string _fileStoreKey;

            public DiskFileStore(string fileStoreKey)
            {
                _fileStoreKey = fileStoreKey;
            }

            private string StoreFolder => System.IO.Path.Combine(Root, _fileStoreKey);

            private string Folder(string path) => System.IO.Path.Combine(new[] { StoreFolder }.Concat((path ?? "").Split(new[] { DirectorySeparator }, StringSplitOptions.RemoveEmptyEntries)).ToArray());

            public ICentralizedFile GetFile(string path, string fileName)
            {
                var fullName = System.IO.Path.Combine(Folder(path), fileName);
                return File.Exists(fullName) ? new DiskFile(_fileStoreKey, path ?? "", fileName, fullName) : null;
            }

            public IEnumerable<ICentralizedFile> GetFiles(string path, PathSearchOption searchOption)
            {
                var folder = Folder(path);
                if (!Directory.Exists(folder))
                {
                    return Enumerable.Empty<ICentralizedFile>();
                }
                return Directory.GetFiles(folder, "*", searchOption == PathSearchOption.AllPaths ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                    .Select(f =>
                    {
                        var relative = System.IO.Path.GetDirectoryName(f).Substring(StoreFolder.Length).Trim(System.IO.Path.DirectorySeparatorChar);
                        return (ICentralizedFile)new DiskFile(_fileStoreKey, relative.Replace(System.IO.Path.DirectorySeparatorChar, DirectorySeparator), System.IO.Path.GetFileName(f), f);
                    })
                    .ToList();
            }

            public ICentralizedFile AddUpdateFile(string path, string fileName, Stream contentStream)
            {
                var folder = Folder(path);
                Directory.CreateDirectory(folder);
                var fullName = System.IO.Path.Combine(folder, fileName);
                var existed = File.Exists(fullName);
                using (var file = File.Create(fullName))
                {
                    contentStream.CopyTo(file);
                }
                if (existed)
                {
                    Events.OnAfterUpdate(_fileStoreKey, path ?? "", fileName);
                }
                else
                {
                    Events.OnAfterCreate(_fileStoreKey, path ?? "", fileName);
                }
                return GetFile(path, fileName);
            }

            public void Delete()
            {
                if (Directory.Exists(StoreFolder))
                {
                    Directory.Delete(StoreFolder, true);
                }
            }

            public void Delete(string path)
            {
                var folder = Folder(path);
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                Events.OnAfterDelete(_fileStoreKey, path ?? "", "");
            }

            public void Delete(string path, string fileName)
            {
                var fullName = System.IO.Path.Combine(Folder(path), fileName);
                if (File.Exists(fullName))
                {
                    File.Delete(fullName);
                    Events.OnAfterDelete(_fileStoreKey, path ?? "", fileName);
                }
            }
        }
    }
}
