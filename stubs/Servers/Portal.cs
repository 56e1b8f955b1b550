// Stand-in for the QES portal: the WebSigner proxy. POST {serviceLink}
// answers every Protocol 1 and 2 action in the XML envelope, signed replies as CMS SignedData;
// GET {serviceLink}/MobileSignInit and /MobileSignFinished for the mobile signing type; GET / is the portal page.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace Servers
{
    /// <summary>Misbehaviours a test can ask of the next replies (PortalServer.Inject).</summary>
    public enum Fault
    {
        None,
        ReceiveFailure, // HTTP 503 with the reason phrase "ReceiveFailure" (the client retries on that text)
        UntrustedSigner, // signed by a certificate of another CA (with the right policy); GetWebSignerSettings hands it out
        WrongNonce,
        WrongSession,
        WrongPage, // GetDocumentPage answers the next page's number
        RevokedSigner, // GetWebSignerSettings' OCSP reply says the signing certificate is revoked
    }

    internal sealed class Portal
    {
        public const string PolicyOid = "1.3.158.35975946.0.0.0.1.10.1.0";
        public const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
        private readonly PortalServer _server;
        private readonly AsymmetricCipherKeyPair _key = TestCa.NewKey(), _untrustedKey = TestCa.NewKey();
        private readonly X509Certificate _certificate, _untrustedCertificate;
        private readonly object _sync = new object();
        private (Fault fault, string action, int times) _fault;

        public Portal(PortalServer server)
        {
            _server = server;
            const int usage = KeyUsage.DigitalSignature | KeyUsage.NonRepudiation;
            _certificate = server.Ca.Issue("CN=QES Portal Stand-in Response Signing", _key.Public, usage, null, PolicyOid);
            _untrustedCertificate = new TestCa("Untrusted Test CA").Issue("CN=QES Portal Stand-in Response Signing", _untrustedKey.Public, usage, null, PolicyOid);
        }

        public void Inject(Fault fault, string action, int times)
        {
            lock (_sync) _fault = (fault, action, times);
        }

        public void Map(WebApplication app, string servicePath)
        {
            app.MapGet("/", () => Results.Content(PortalPage(), "text/html; charset=utf-8"));
            app.MapGet("/download/test-ca.pem", () => Results.File(_server.CaPemPath, "application/x-pem-file", "test-ca.pem"));
            app.MapPost(servicePath, Post);
            app.MapGet(servicePath + "/MobileSignInit", (string sessionId, string isEidas) =>
            {
                Log(sessionId, $"MobileSignInit isEidas={isEidas}");
                return _server.Find(sessionId) == null ? Results.NotFound() : Results.Ok();
            });
            app.MapGet(servicePath + "/MobileSignFinished", (string sessionId, string retUrl) =>
            {
                var operation = _server.Find(sessionId);
                if (operation == null) return Results.NotFound();
                Log(sessionId, $"MobileSignFinished finished={operation.Finished}");
                var returnUrl = string.IsNullOrEmpty(retUrl) ? _server.PortalUrl : retUrl;
                return Results.Json(new { returnUrl = Uri.EscapeDataString(returnUrl), isFinished = operation.Finished });
            });
        }

        private string PortalPage()
        {
            var links = _server.Operations.Select(o =>
                $"<li><a href=\"{WebUtility.HtmlEncode(o.LinkWithReturnUrl(_server.PortalUrl))}\">Sign {o.Id}: {WebUtility.HtmlEncode(string.Join(", ", o.Documents.Select(d => d.Name)))}</a></li>");
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>QES portal (stand-in)</title></head><body>"
                + "<h1>QES portal (stand-in)</h1><ul>" + string.Concat(links) + "</ul>"
                + "<p><a href=\"/download/test-ca.pem\">Download the test CA certificate</a></p></body></html>";
        }

        private async Task Post(HttpContext context)
        {
            var form = await context.Request.ReadFormAsync();
            string action = form["action"], nonce = form["nonce"];
            bool protocol1 = form.ContainsKey("operationid");
            string operationId = protocol1 ? form["operationid"] : form["sessionId"];
            Fault fault;
            lock (_sync)
            {
                fault = _fault.times > 0 && (_fault.action == null || _fault.action == action) ? _fault.fault : Fault.None;
                if (fault != Fault.None) _fault.times--;
            }
            Log(operationId, action + (fault == Fault.None ? "" : $" (fault: {fault})"));
            if (fault == Fault.ReceiveFailure)
            {
                context.Response.StatusCode = 503;
                context.Features.Get<IHttpResponseFeature>().ReasonPhrase = "ReceiveFailure";
                return;
            }
            string reply;
            try
            {
                var operation = _server.Find(operationId);
                if (operation == null || operation.Protocol != (protocol1 ? 1 : 2))
                    throw new PortalError("Unknown operation: " + operationId);
                lock (operation) reply = Answer(operation, action, form, nonce, fault);
            }
            catch (PortalError e)
            {
                Log(operationId, "Error: " + e.Message);
                reply = new XElement("Response", new XElement("Error", e.Message), new XElement("ShowError", "true")).ToString(SaveOptions.DisableFormatting);
            }
            context.Response.ContentType = "text/xml; charset=utf-8";
            await context.Response.WriteAsync(reply, Encoding.UTF8);
        }

        private string Answer(Operation operation, string action, IFormCollection form, string nonce, Fault fault)
        {
            if (fault == Fault.WrongNonce) nonce = Guid.NewGuid().ToString();
            var signer = fault == Fault.UntrustedSigner ? (_untrustedCertificate, _untrustedKey.Private) : (_certificate, _key.Private);
            List<Document> documents = operation.Protocol == 1 ? operation.Documents
                : form.ContainsKey("docIds") ? DocumentIds(operation, form["docIds"])
                : form.ContainsKey("docId") ? new List<Document> { FindDocument(operation, form["docId"]) } : null;
            switch (action)
            {
                case "GetWebSignerSettings":
                    return Unsigned(nonce, new
                    {
                        certificate = Convert.ToBase64String(signer.Item1.GetEncoded()),
                        crl = (string)null,
                        ocspResponse = Convert.ToBase64String(_server.Ca.OcspResponse(_certificate, fault == Fault.RevokedSigner)),
                    });
                case "GetOperationInfo":
                    return Unsigned(nonce, operation.Documents.Select(d => new
                    {
                        docId = d.Id,
                        docName = d.Name,
                        icon = "Image",
                        additionalProperties = new[] { new { label = "Pages", text = d.Pages.Count.ToString(CultureInfo.InvariantCulture) } },
                        viewable = true,
                    }));
                case "GetProvingData":
                    return Signed("VoidResponse", nonce, operation, fault, documents, signer);
                case "GetDocumentInfo":
                    var document = documents[0];
                    return Signed("GetDocumentInfoResponse", nonce, operation, fault, documents, signer, new XElement("DocInfo",
                        new XElement("UsableForZep", "true"), new XElement("ContentType", document.PageTypes[0]), new XElement("Pages", document.Pages.Count)));
                case "GetDocumentPage":
                    document = documents[0];
                    if (!int.TryParse(form["page"], NumberStyles.None, CultureInfo.InvariantCulture, out int page) || page < 1 || page > document.Pages.Count)
                        throw new PortalError($"Page {form["page"]} of {document.Id} does not exist");
                    int number = fault == Fault.WrongPage ? page + 1 : page;
                    return Signed("GetDocumentPageResponse", nonce, operation, fault, documents, signer, new XElement("PageNumber", number),
                        new XElement("Page", new XElement("ContentType", document.PageTypes[page - 1]),
                            new XElement("Data", Convert.ToBase64String(document.Pages[page - 1])), new XElement("PageNumber", number)));
                case "SignInit":
                    operation.SignerCertificate = ReadPem(form["certificate"]);
                    operation.Pending = documents;
                    operation.DataToSign = Document.Digest(documents);
                    return Signed("SignInitResponse", nonce, operation, fault, documents, signer, new XElement("SignInitOutput",
                        new XElement("DataToSign", Convert.ToHexString(operation.DataToSign)), new XElement("SignatureAlgorithmOID", Sha256Oid)));
                case "SignFinish":
                    if (operation.Pending == null || !operation.Pending.SequenceEqual(documents))
                        throw new PortalError("SignFinish without a SignInit for these documents");
                    bool valid = Verify(operation.SignerCertificate, operation.DataToSign, Convert.FromHexString(form["signature"].ToString()));
                    string subject = operation.SignerCertificate.SubjectDN.ToString();
                    foreach (var signed in documents)
                    {
                        var result = (valid ? "valid signature by " : "INVALID signature, certificate ") + subject;
                        Log(operation.Id, $"{signed.Id}: {result}");
                        File.WriteAllText(Path.Combine(_server.OutDir, $"{operation.Id}-{signed.Id}.result"), result + Environment.NewLine);
                        if (valid) operation.Signed.Add(signed.Id);
                    }
                    operation.Pending = null;
                    if (!valid) throw new PortalError("The signature does not verify");
                    return Signed("SignFinishResponse", nonce, operation, fault, documents, signer);
                default:
                    throw new PortalError("Unknown action: " + action);
            }
        }

        private static List<Document> DocumentIds(Operation operation, string json)
        {
            string[] ids;
            try { ids = JsonSerializer.Deserialize<string[]>(json); }
            catch (JsonException) { throw new PortalError("docIds is not a JSON array"); }
            if (ids == null || ids.Length == 0) throw new PortalError("docIds is empty");
            return ids.Select(id => FindDocument(operation, id)).ToList();
        }

        private static Document FindDocument(Operation operation, string id) =>
            operation.Find(id) ?? throw new PortalError("Unknown document: " + id);

        private static string Unsigned(string nonce, object data) =>
            new XElement("Response", new XElement("Nonce", nonce), new XElement("Data", JsonSerializer.Serialize(data))).ToString(SaveOptions.DisableFormatting);

        /// <summary>The reply document with Nonce, SessionId and ProvingData first, CMS-signed (attached), Base64 in Data.</summary>
        private static string Signed(string root, string nonce, Operation operation, Fault fault, List<Document> documents,
            (X509Certificate certificate, AsymmetricKeyParameter key) signer, params XElement[] content)
        {
            var xml = new XElement(root, new XElement("Nonce", nonce), new XElement("SessionId", fault == Fault.WrongSession ? "other-session" : operation.Id),
                new XElement("ProvingData", documents.Select(d => new XElement("ProvingData",
                    new XElement("DocId", d.Id), new XElement("HashOid", Sha256Oid), new XElement("HashValue", d.Hash)))),
                content);
            var generator = new CmsSignedDataGenerator();
            generator.AddSigner(signer.key, signer.certificate, CmsSignedGenerator.DigestSha256);
            generator.AddCertificate(signer.certificate);
            var cms = generator.Generate(new CmsProcessableByteArray(Encoding.UTF8.GetBytes(xml.ToString(SaveOptions.DisableFormatting))), true);
            return new XElement("Response", new XElement("Nonce", nonce), new XElement("Data", Convert.ToBase64String(cms.GetEncoded()))).ToString(SaveOptions.DisableFormatting);
        }

        private static X509Certificate ReadPem(string pem)
        {
            try { return new X509CertificateParser().ReadCertificate(Convert.FromBase64String(Regex.Replace(pem ?? "", @"-----[^-]*-----|\s", ""))); }
            catch (Exception) { throw new PortalError("The certificate is not a PEM certificate"); }
        }

        /// <summary>RSA: PKCS#1 v1.5 over DigestInfo(SHA-256, digest); EC: ECDSA over the digest, DER SEQUENCE { r, s }.</summary>
        private static bool Verify(X509Certificate certificate, byte[] digest, byte[] signature)
        {
            try
            {
                var key = certificate.GetPublicKey();
                if (key is RsaKeyParameters)
                {
                    var rsa = new Pkcs1Encoding(new RsaEngine());
                    rsa.Init(false, key);
                    var info = DigestInfo.GetInstance(rsa.ProcessBlock(signature, 0, signature.Length));
                    return info.DigestAlgorithm.Algorithm.Equals(NistObjectIdentifiers.IdSha256) && Arrays.FixedTimeEquals(info.Digest.GetOctets(), digest);
                }
                var sequence = Asn1Sequence.GetInstance(signature);
                var ecdsa = new ECDsaSigner();
                ecdsa.Init(false, key);
                return ecdsa.VerifySignature(digest, DerInteger.GetInstance(sequence[0]).Value, DerInteger.GetInstance(sequence[1]).Value);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void Log(string operation, string text) => Console.WriteLine($"[portal] {operation}: {text}");

        private sealed class PortalError : Exception
        {
            public PortalError(string message) : base(message) { }
        }
    }
}
