// Stand-in for the Valbeto Evolution platform's UI extension types (the platform and its widget
// renderer can't be had): only the members the plugins use.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using Valbeto.Evolution.Extensibility.Storage.Version1;
using Valbeto.Evolution.Extensibility.Version1;

namespace Valbeto.Evolution.Extensibility.UI.Version1
{
    public enum FileViewerViewType
    {
        View,
        Inline,
        Stream,
        Thumbnail
    }

    public enum FileViewerMediaType
    {
        Empty,
        Image,
        Video
    }

    /// <summary>Thrown by a viewer to make the file viewer fall back to its own basic viewer.</summary>
    public class FileViewerNotSupportedException : Exception
    {
    }

    public interface IFileViewerOptions
    {
        FileViewerViewType ViewType { get; }
        int? Width { get; }
        int? Height { get; }
    }

    public interface IFileViewer : IPlugin
    {
        int DefaultOrderNumber { get; }
        string[] SupportedFileExtensions { get; }
        string SupportedUrlPattern { get; }
        FileViewerMediaType GetMediaType(Uri url, IFileViewerOptions options);
        FileViewerMediaType GetMediaType(ICentralizedFile file, IFileViewerOptions options);
        string Render(Uri url, IFileViewerOptions options);
        string Render(ICentralizedFile file, IFileViewerOptions options);
    }

    public interface IAdminPanelViewProvider
    {
        string GetViewHtml(IPlugin plugin, string apiJson);
    }

    public interface IContextualScriptedContentFragmentExtension
    {
        string ExtensionName { get; }
        object GetExtension(NameValueCollection context);
    }

    public interface IScriptablePlugin : IPlugin
    {
        void Register(IScriptedContentFragmentController controller);
    }

    public interface IScriptedContentFragmentController
    {
        void Register(ScriptedContentFragmentOptions options);
        string RenderContent(Guid fragmentId, NameValueCollection context);
    }

    public class ScriptedContentFragmentOptions
    {
        public ScriptedContentFragmentOptions(Guid fragmentId)
        {
            FragmentId = fragmentId;
        }

        public Guid FragmentId { get; }
        public bool IsEditable { get; set; }
        public bool CanBeThemeVersioned { get; set; }
        public bool CanHaveHeader { get; set; }
        public bool CanHaveWrapperCss { get; set; }
        public bool CanReadPluginConfiguration { get; set; }
        public Func<int, NameValueCollection, bool> HasAccess { get; set; }
        public List<IContextualScriptedContentFragmentExtension> Extensions { get; } = new List<IContextualScriptedContentFragmentExtension>();
    }

    public interface IScriptedContentFragmentFactoryDefaultProvider : IPlugin
    {
        Guid ScriptedContentFragmentFactoryDefaultIdentifier { get; }
    }

    /// <summary>The factory-default widget files, kept in memory per provider.</summary>
    public static class FactoryDefaultScriptedContentFragmentProviderFiles
    {
        /// <summary>Provider id to file name ("{fragment}.xml" or "{fragment}/[{folder}/]{name}") to content.</summary>
        internal static readonly Dictionary<Guid, Dictionary<string, byte[]>> Files = new Dictionary<Guid, Dictionary<string, byte[]>>();

        public static void AddUpdateDefinitionFile(IScriptedContentFragmentFactoryDefaultProvider provider, string fileName, Stream stream)
        {
            Save(provider, fileName, stream);
        }

        public static void AddUpdateSupplementaryFile(IScriptedContentFragmentFactoryDefaultProvider provider, Guid fragmentId, string fileName, Stream stream)
        {
            Save(provider, fragmentId.ToString("N") + "/" + fileName, stream);
        }

        public static void AddUpdateSupplementaryFile(IScriptedContentFragmentFactoryDefaultProvider provider, Guid fragmentId, string folder, string fileName, Stream stream)
        {
            Save(provider, fragmentId.ToString("N") + "/" + folder + "/" + fileName, stream);
        }

        public static void DeleteAllFiles(IScriptedContentFragmentFactoryDefaultProvider provider)
        {
            lock (Files)
            {
                Files.Remove(provider.ScriptedContentFragmentFactoryDefaultIdentifier);
            }
        }

        private static void Save(IScriptedContentFragmentFactoryDefaultProvider provider, string fileName, Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                lock (Files)
                {
                    if (!Files.TryGetValue(provider.ScriptedContentFragmentFactoryDefaultIdentifier, out var files))
                    {
                        Files[provider.ScriptedContentFragmentFactoryDefaultIdentifier] = files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                    }
                    files[fileName] = memory.ToArray();
                }
            }
        }
    }
}
