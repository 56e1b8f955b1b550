/*
 * Decodes base64 text by wrapping the input in a CryptoStream that runs FromBase64Transform, so
 * each Read pulls text from the input and returns decoded bytes. Seek, SetLength, Write, Length
 * and Position all throw NotSupportedException.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace WebSigner
{
    /// <summary>
    /// Read-only stream of the bytes decoded from the base64 text of the wrapped stream;
    /// whitespace in the text is skipped. Disposing it disposes the wrapped stream.
    /// </summary>
    public class BASE64DecoderStream : Stream
    {
        private readonly CryptoStream _decoder;

        public BASE64DecoderStream(Stream input)
        {
            if (input == null)
                throw new ArgumentNullException(nameof(input));
            // Each 4 base64 characters decode to 3 bytes, and whitespace is dropped before
            // decoding, so line-wrapped text decodes like a single line.
            _decoder = new CryptoStream(input, new FromBase64Transform(FromBase64TransformMode.IgnoreWhiteSpaces), CryptoStreamMode.Read);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Returns how many bytes were decoded, which can be fewer than count; 0 means the text
            // is used up.
            return _decoder.Read(buffer, offset, count);
        }

        /// <summary>
        /// Nothing is buffered for writing, so there is nothing to flush.
        /// </summary>
        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// The CryptoStream is disposed only on explicit disposal, not from a finalizer pass.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _decoder.Dispose();
            base.Dispose(disposing);
        }
    }
}
