using System;
using System.IO;
using System.Text;
using System.Web;

namespace EvraZo.Filter
{
    /// <summary>
    /// A response filter that keeps everything written to it and, when the response is closed,
    /// runs TransformString over the whole text and writes the result to the stream it wraps.
    /// Flushes in between are held back so a transform never sees a partial page.
    /// </summary>
    public class ResponseFilterStream : Stream
    {
        private readonly Stream _stream;
        private readonly MemoryStream _buffer = new MemoryStream();
        private readonly Encoding _encoding;
        private bool _closed;

        public event Func<string, string> TransformString;

        public ResponseFilterStream(Stream responseStream)
        {
            _stream = responseStream;
            _encoding = HttpContext.Current != null ? HttpContext.Current.Response.ContentEncoding : Encoding.UTF8;
        }

        /// <summary>
        /// The whole response as written; the result replaces it. The text transforms run here.
        /// </summary>
        protected virtual byte[] Transform(byte[] content)
        {
            if (TransformString == null)
            {
                return content;
            }
            string text = _encoding.GetString(content);
            foreach (Func<string, string> transform in TransformString.GetInvocationList())
            {
                text = transform(text);
            }
            return _encoding.GetBytes(text);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _buffer.Write(buffer, offset, count);
        }

        public override void Flush()
        {
        }

        public override void Close()
        {
            if (!_closed)
            {
                _closed = true;
                byte[] output = Transform(_buffer.ToArray());
                if (output.Length > 0)
                {
                    _stream.Write(output, 0, output.Length);
                }
                _stream.Flush();
                _stream.Close();
            }
            base.Close();
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { return _buffer.Length; } }

        public override long Position
        {
            get { return _buffer.Position; }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
}
