/*
 * Holds what one transcoding run needs: the local input file, the configuration, the metadata, the
 * video record and the output files produced for each extension. Scaled dimensions are worked out
 * once at construction, from a clone of the metadata dimensions. The context owns the outputs.
 * Replacing an extension's file disposes the earlier file, and disposing the context disposes
 * every registered output but not Input.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Valbeto.Evolution.VideoTranscoding
{
    public class TranscodingContext : IDisposable
    {
        public MetaData MetaData { get; private set; }
        public Configuration Configuration { get; private set; }
        public Dimensions ScaledDimensions { get; private set; }
        public LocalFile Input { get; set; }
        public Video Video { get; set; }

        /// <summary>
        /// Output files keyed by lower-cased extension. Dispose swaps this map for an empty one.
        /// </summary>
        private ConcurrentDictionary<string, LocalFile> _outputs;

        public TranscodingContext(LocalFile source, Configuration configuration, MetaData metaData, Video video)
        {
            Input = source;
            Configuration = configuration;
            MetaData = metaData;
            ScaledDimensions = MetaData.Dimensions.Clone().ScaleTo(Configuration.MaxWidth, Configuration.MaxHeight);
            Video = video;
            _outputs = new ConcurrentDictionary<string, LocalFile>();
        }

        public void AddOrUpdateOutput(string extension, LocalFile file)
        {
            // Keys are lower-cased, so "MP4" and "mp4" share one slot. When the key already
            // exists, the previous file is disposed before the new one takes its place.
            _outputs.AddOrUpdate(
                extension.ToLowerInvariant(),
                file,
                (key, existing) =>
                {
                    existing.Dispose();
                    return file;
                }
            );
        }

        public List<Tuple<string, LocalFile>> Outputs
        {
            get
            {
                // Returns a new list of extension/file pairs in no set order. The files are still
                // owned by the context and are disposed with it.
                return _outputs?.Select(kvp => new Tuple<string, LocalFile>(kvp.Key, kvp.Value)).ToList();
            }
        }

        public void Dispose()
        {
            foreach (var file in _outputs.Values)
            {
                file.Dispose();
            }

            // The map is replaced with an empty one, so a second Dispose has nothing left to
            // dispose and Outputs returns an empty list.
            _outputs = new ConcurrentDictionary<string, LocalFile>();
        }
    }
}
