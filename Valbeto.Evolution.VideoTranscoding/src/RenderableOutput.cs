/*
 * An API entity that pairs a MIME type with a URL; the AdditionalInfo constructor passes that
 * value to ApiEntity.
 */
using System.Xml.Serialization;
using Valbeto.Evolution.Extensibility.Api.Entities.Version1;
using Valbeto.Evolution.Extensibility.Api.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
    public class RenderableOutput : ApiEntity
    {
        public RenderableOutput()
        { }

        public RenderableOutput(AdditionalInfo additionalInfo)
            :base(additionalInfo)
        { }

        public string MimeType { get; set; }

        public string Url { get; set; }
    }
}
