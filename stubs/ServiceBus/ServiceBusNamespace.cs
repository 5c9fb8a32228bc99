// Stand-in for an Azure Service Bus namespace (a cloud server that can't be had here): the
// namespace is a folder on disk, each topic a folder in it, each subscription a folder in its
// topic, each message a file in every subscription folder of its topic. Separate processes (nodes)
// that name the same folder exchange messages.
//
// The connection string names the folder:
//   Endpoint=sb://{host}/;SharedAccessKeyName={name};SharedAccessKey={key}[;Folder={path}]
// The namespace is the folder {path} when a Folder entry is given (relative to the current
// directory), else {temp}/servicebus/{host}. The keys are not checked.
using System;
using System.IO;
using System.Linq;

namespace Azure.Messaging.ServiceBus
{
    internal static class ServiceBusNamespace
    {
        /// <summary>Files holding a message end with this; they are written under a temporary name first.</summary>
        public const string MessagePattern = "*.msg";

        /// <summary>Written in a subscription folder created with AutoDeleteOnIdle: its content is that time span, its last write time the last receive.</summary>
        public const string IdleMarker = ".autodeleteonidle";

        public static string GetFolder(string connectionString)
        {
            var entries = (connectionString ?? string.Empty).Split(';')
                .Select(entry => entry.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim(), StringComparer.OrdinalIgnoreCase);
            if (entries.TryGetValue("Folder", out var folder))
            {
                return Path.GetFullPath(folder);
            }
            if (!entries.TryGetValue("Endpoint", out var endpoint))
            {
                throw new FormatException("The connection string has no Endpoint.");
            }
            return Path.Combine(Path.GetTempPath(), "servicebus", new Uri(endpoint).Host);
        }
    }
}
