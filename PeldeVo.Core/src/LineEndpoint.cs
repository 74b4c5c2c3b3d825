/*
 * Holds one server line's id, host, port, display name and WebSocket URL, with empty-string
 * defaults so no property starts null.
 */
using System.Net.Sockets;

namespace PeldeVo.Core
{
    public sealed class LineEndpoint
    {
        public const int DefaultGamePort = 1973;
        public const string PrimaryLineDisplayName = "港澳台專線（主線路）";

        public string LineId { get; set; } = "";
        public string Host { get; set; } = "";
        public int Port { get; set; } = DefaultGamePort;
        public string DisplayName { get; set; } = "";
        public string WsUrl { get; set; } = "";

        public LineEndpoint()
        {
        }

        public LineEndpoint(string lineId, string host, int port = DefaultGamePort, string displayName = null)
        {
            LineId = lineId ?? "";
            Host = host ?? "";
            // A zero or negative port falls back to 1973, so port 0 gives 1973; the Port setter
            // does no such check.
            Port = port <= 0 ? DefaultGamePort : port;
            // A null display name falls back to the line id, and then to an empty string.
            DisplayName = displayName ?? lineId ?? "";
        }

        public override string ToString()
        {
            // An empty display name, possible through the setter, makes the line id the shown
            // text.
            return string.IsNullOrEmpty(DisplayName) ? LineId : DisplayName;
        }
    }
}
