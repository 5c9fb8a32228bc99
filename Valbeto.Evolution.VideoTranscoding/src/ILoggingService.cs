/*
 * Records info and error messages, optionally with an exception and a Video.
 */
using System;

namespace Valbeto.Evolution.VideoTranscoding
{
    public interface ILoggingService
    {
        void Info(string message, Video video = null);
        void Error(string message, Exception ex = null, Video video = null);
    }
}
