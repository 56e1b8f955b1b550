using System.Security.Cryptography.X509Certificates;

using WebSigner.KeyPoint.Data;

using Microsoft.AspNetCore.SignalR.Client;

namespace WebSigner.KeyPoint {
    /// <summary>
    /// A KeyPoint client.
    /// Provides functionality for signing data hashes and receiving information from a KeyPoint device.
    /// </summary>
    public partial class KeyPointClient : IKeyPoint {
    }
}
