// Stand-in for the mail server's transport API (the message in transit): a MailItem is made from a
// MIME stream, which MimeKit parses; the subject and sender are read from and written to that message.
using System.IO;
using System.Linq;
using Microsoft.Exchange.Data.Mime;

namespace Microsoft.Exchange.Data.Transport
{
    public class SmtpServer
    {
    }

    public class MailItem
    {
        /// <summary>The host's side: wraps the MIME message read from the stream.</summary>
        public MailItem(Stream mime)
        {
            Message = new EmailMessage(new MimeDocument(MimeKit.MimeMessage.Load(mime)));
        }

        public EmailMessage Message { get; }
    }

    public class EmailMessage
    {
        internal EmailMessage(MimeDocument document)
        {
            MimeDocument = document;
        }

        public MimeDocument MimeDocument { get; }

        /// <summary>Empty when the message has no Subject header.</summary>
        public string Subject
        {
            get { return MimeDocument.Message.Subject ?? string.Empty; }
            set { MimeDocument.Message.Subject = value; }
        }

        public EmailRecipient From
        {
            get { return new EmailRecipient(MimeDocument.Message.From.Mailboxes.Select(m => m.Address).FirstOrDefault() ?? string.Empty); }
        }

        /// <summary>The first application/ms-tnef part, or null for a plain MIME message.</summary>
        public MimePart TnefPart
        {
            get
            {
                MimeKit.Tnef.TnefPart tnef = MimeDocument.Message.BodyParts.OfType<MimeKit.Tnef.TnefPart>().FirstOrDefault();
                return tnef == null ? null : new MimePart(tnef.Headers);
            }
        }
    }

    public class EmailRecipient
    {
        internal EmailRecipient(string nativeAddress)
        {
            NativeAddress = nativeAddress;
        }

        public string NativeAddress { get; }
    }
}
