// Stand-in for the mail server's transport API (MIME document and headers): a thin layer over MimeKit,
// which parses and writes the message, so every header edit shows in what WriteTo writes.
using System.IO;

namespace Microsoft.Exchange.Data.Mime
{
    public abstract class MimeNode
    {
    }

    public class MimeDocument
    {
        internal MimeDocument(MimeKit.MimeMessage message)
        {
            Message = message;
        }

        internal MimeKit.MimeMessage Message { get; }

        public MimePart RootPart { get { return new MimePart(Message.Headers); } }

        /// <summary>Writes the whole message with CRLF line ends and returns the number of bytes written.</summary>
        public long WriteTo(Stream stream)
        {
            MimeKit.FormatOptions options = MimeKit.FormatOptions.Default.Clone();
            options.NewLineFormat = MimeKit.NewLineFormat.Dos;
            using (MemoryStream buffer = new MemoryStream())
            {
                Message.WriteTo(options, buffer);
                buffer.WriteTo(stream);
                return buffer.Length;
            }
        }
    }

    public class MimePart
    {
        internal MimePart(MimeKit.HeaderList headers)
        {
            Headers = new HeaderList(headers);
        }

        public HeaderList Headers { get; }
    }

    public class HeaderList
    {
        private readonly MimeKit.HeaderList _headers;

        internal HeaderList(MimeKit.HeaderList headers)
        {
            _headers = headers;
        }

        public MimeNode LastChild
        {
            get { return _headers.Count == 0 ? null : new Header(_headers[_headers.Count - 1]); }
        }

        public Header FindFirst(string name)
        {
            int index = _headers.IndexOf(name);
            return index < 0 ? null : new Header(_headers[index]);
        }

        /// <summary>Inserts before refChild, or at the end when refChild is null.</summary>
        public MimeNode InsertBefore(MimeNode newChild, MimeNode refChild)
        {
            MimeKit.Header header = ((Header)newChild).Inner;
            if (refChild == null)
                _headers.Add(header);
            else
                _headers.Insert(_headers.IndexOf(((Header)refChild).Inner), header);
            return newChild;
        }

        public MimeNode RemoveChild(MimeNode oldChild)
        {
            return _headers.Remove(((Header)oldChild).Inner) ? oldChild : null;
        }
    }

    public class Header : MimeNode
    {
        internal Header(MimeKit.Header inner)
        {
            Inner = inner;
        }

        internal MimeKit.Header Inner { get; }

        public string Value
        {
            get { return Inner.Value; }
            set { Inner.Value = value; }
        }
    }

    public class TextHeader : Header
    {
        public TextHeader(string name, string value) : base(new MimeKit.Header(name, value))
        {
        }
    }
}
