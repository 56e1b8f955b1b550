/*
 * Parses the JSON carried by a QR code and reads the version from key "v", the hub from "h" and
 * the enrollment session id from "s".
 */
using System;
using System.Text.Json;

namespace WebSigner.SignalR
{
    public class QrCode
    {
        public int Version { get; protected set; }
        public string Hub { get; protected set; }
        public Guid EnrollSessionId { get; protected set; }

        public QrCode(string value)
        {
            using var json = JsonDocument.Parse(value);

            // A missing key or a value of the wrong type throws from the JsonElement getters, and
            // "v" must fit in a 16-bit integer.
            Version = json.RootElement.GetProperty("v").GetInt16();
            Hub = json.RootElement.GetProperty("h").GetString();
            EnrollSessionId = json.RootElement.GetProperty("s").GetGuid();

        }
    }
}
