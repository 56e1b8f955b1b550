// Stand-in for the QES portal: the documents and signing operations it offers, made from the
// picture files named on its command line, with their signing links and QR codes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using StbImageWriteSharp;
using ZXing;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace Servers
{
    public sealed class Document
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<byte[]> Pages { get; } = new List<byte[]>();
        public List<string> PageTypes { get; } = new List<string>();
        /// <summary>Hex SHA-256 over the pages' bytes in order: the document's proving data.</summary>
        public string Hash => Convert.ToHexString(Digest(new[] { this }));

        /// <summary>SHA-256 over the pages of the documents in order: what SignInit gives to sign.</summary>
        public static byte[] Digest(IEnumerable<Document> documents) =>
            SHA256.HashData(documents.SelectMany(d => d.Pages).SelectMany(p => p).ToArray());

        /// <summary>A PNG or JPEG file is a document of one page, a folder of them one of as many pages (by file name).</summary>
        public static Document Load(string path)
        {
            var files = Directory.Exists(path)
                ? Directory.GetFiles(path).Where(IsPicture).OrderBy(f => f, StringComparer.Ordinal).ToList()
                : File.Exists(path) && IsPicture(path) ? new List<string> { path } : null;
            if (files == null || files.Count == 0)
                throw new ArgumentException("Not a PNG or JPEG file, nor a folder of them: " + path);
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)));
            var document = new Document { Id = Regex.Replace(Path.GetFileNameWithoutExtension(name), "[^A-Za-z0-9_-]", "_"), Name = name };
            foreach (var file in files)
            {
                document.Pages.Add(File.ReadAllBytes(file));
                document.PageTypes.Add(file.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");
            }
            return document;
        }

        private static bool IsPicture(string file) => Regex.IsMatch(file, @"\.(png|jpe?g)$", RegexOptions.IgnoreCase);
    }

    public sealed class Operation
    {
        public const string Rule = "Each document is one Protocol 1 operation (p1-<document>); all of them together are two "
            + "Protocol 2 operations: p2-single (sigType=Single, one signature over all) and p2-batch (sigType=Batch, one per document).";

        public string Id { get; set; }
        public int Protocol { get; set; }
        public string SigType { get; set; }
        public List<Document> Documents { get; set; }
        /// <summary>The signing link (websigner://sign?...), without a returnUrl.</summary>
        public string Link { get; set; }
        /// <summary>The PNG of the link's QR code in the out folder.</summary>
        public string QrPath { get; set; }

        // Signing state: what the last SignInit asked to sign, and the documents signed so far.
        internal Org.BouncyCastle.X509.X509Certificate SignerCertificate;
        internal List<Document> Pending;
        internal byte[] DataToSign;
        internal readonly HashSet<string> Signed = new HashSet<string>();
        public bool Finished => Documents.All(d => Signed.Contains(d.Id));

        public Document Find(string documentId) => Documents.FirstOrDefault(d => d.Id == documentId);

        public string LinkWithReturnUrl(string returnUrl) => Link + "&returnUrl=" + Uri.EscapeDataString(returnUrl);

        public static List<Operation> Make(IEnumerable<string> paths)
        {
            var documents = new List<Document>();
            foreach (var path in paths)
            {
                var document = Document.Load(path);
                for (int n = 2; documents.Any(d => d.Id == document.Id); n++)
                    document.Id = Regex.Replace(document.Id, "~\\d+$", "") + "~" + n;
                documents.Add(document);
            }
            var operations = documents.Select(d => new Operation { Id = "p1-" + d.Id, Protocol = 1, SigType = "cades", Documents = new List<Document> { d } }).ToList();
            if (documents.Count > 0)
            {
                operations.Add(new Operation { Id = "p2-single", Protocol = 2, SigType = "Single", Documents = documents });
                operations.Add(new Operation { Id = "p2-batch", Protocol = 2, SigType = "Batch", Documents = documents });
            }
            return operations;
        }

        public void MakeLink(string serviceLink, string outDir)
        {
            Link = $"websigner://sign?protocol={Protocol}&serviceLink={Uri.EscapeDataString(serviceLink)}&operationId={Id}&sigType={SigType}";
            QrPath = QrPicture.Write(Link, Path.GetFullPath(Path.Combine(outDir, Id + ".png")));
        }
    }

    /// <summary>A QR code as a PNG picture, for the camera stand-in.</summary>
    public static class QrPicture
    {
        /// <summary>ZXing's detector misses a few codes of a level; the first level whose picture it reads back is written.</summary>
        public static string Write(string text, string path)
        {
            const int scale = 4;
            int width = 0, height = 0;
            byte[] pixels = null;
            foreach (var level in new[] { ErrorCorrectionLevel.L, ErrorCorrectionLevel.M, ErrorCorrectionLevel.Q, ErrorCorrectionLevel.H })
            {
                var matrix = new QRCodeWriter().encode(text, BarcodeFormat.QR_CODE, 0, 0,
                    new Dictionary<EncodeHintType, object> { { EncodeHintType.ERROR_CORRECTION, level } });
                width = matrix.Width * scale; height = matrix.Height * scale;
                pixels = new byte[width * height];
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        pixels[y * width + x] = matrix[x / scale, y / scale] ? (byte)0 : (byte)255;
                var reader = new BarcodeReaderGeneric { Options = { PossibleFormats = new[] { BarcodeFormat.QR_CODE }, TryHarder = true } };
                if (reader.Decode(new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.Gray8))?.Text == text) break;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var stream = File.Create(path);
            new ImageWriter().WritePng(pixels, width, height, ColorComponents.Grey, stream);
            return path;
        }
    }
}
