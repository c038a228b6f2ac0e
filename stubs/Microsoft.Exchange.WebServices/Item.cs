// Stand-in for the EWS managed API (Microsoft.Exchange.WebServices) + an Exchange server: an item is one .eml file read
// with MimeKit; its categories are the lines of <name>.eml.categories.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;
using MimeKit.Text;
using MimeKit.Utils;

namespace Microsoft.Exchange.WebServices.Data
{
    public class ItemId
    {
        public ItemId(string uniqueId) { UniqueId = uniqueId; }
        public string UniqueId { get; }
    }

    public class StringList : List<string> { }

    public class MessageBody
    {
        internal MessageBody(string text) { Text = text; }
        public string Text { get; }
        public static implicit operator string(MessageBody messageBody) => messageBody?.Text;
    }

    public class MimeContent
    {
        public byte[] Content { get; internal set; }
    }

    public class Item
    {
        internal readonly ExchangeService Service;
        private readonly string path;

        internal Item(ExchangeService service, string path, PropertySet propertySet)
        {
            Service = service;
            this.path = path;
            Load(propertySet);
        }

        public ItemId Id { get; private set; }
        public FolderId ParentFolderId { get; private set; }
        public string Subject { get; private set; }
        public DateTime DateTimeSent { get; private set; }
        public DateTime DateTimeReceived { get; private set; }
        public StringList Categories { get; private set; }
        public MessageBody Body { get; private set; }
        public MessageBody TextBody { get; private set; }
        public AttachmentCollection Attachments { get; private set; }
        public bool HasAttachments => Attachments.Any(a => !a.IsInline);
        public MimeContent MimeContent { get; private set; }

        // the address of the mailbox the item is in
        internal string MailboxAddress => Id.UniqueId.Split('/')[0];

        /// <summary>
        /// Every property is filled whatever the property set names, and only MimeContent depends
        /// on it; real EWS loads just the named properties and throws when another one is read.
        /// </summary>
        public void Load(PropertySet propertySet)
        {
            MimeMessage mime = MimeMessage.Load(path);
            Id = new ItemId(Service.IdOf(path));
            ParentFolderId = new FolderId(Service.IdOf(Path.GetDirectoryName(path)));
            Subject = mime.Subject;
            DateTimeSent = mime.Date == DateTimeOffset.MinValue ? File.GetLastWriteTime(path) : mime.Date.LocalDateTime;
            // received: the date the receiving server stamped last (the top Received header), else the sent date
            Header received = mime.Headers.FirstOrDefault(h => h.Id == HeaderId.Received);
            DateTimeReceived = received != null && DateUtils.TryParse(received.Value.Substring(received.Value.LastIndexOf(';') + 1), out DateTimeOffset date)
                ? date.LocalDateTime : DateTimeSent;
            Categories = new StringList();
            if (File.Exists(path + ".categories"))
                Categories.AddRange(File.ReadAllLines(path + ".categories").Select(c => c.Trim()).Where(c => c.Length > 0));
            string html = mime.HtmlBody, text = mime.TextBody ?? (html != null ? HtmlToText(html) : "");
            Body = new MessageBody(html ?? text);
            TextBody = new MessageBody(text);
            Attachments = new AttachmentCollection();
            foreach (MimePart part in mime.BodyParts.OfType<MimePart>())
                if (part.IsAttachment || (part.ContentId != null && !(part is TextPart)))
                    Attachments.Add(new FileAttachment(part));
            if (propertySet != null && propertySet.Properties.Contains(ItemSchema.MimeContent))
                MimeContent = new MimeContent { Content = File.ReadAllBytes(path) };
            LoadMessage(mime);
        }

        internal virtual void LoadMessage(MimeMessage mime) { }

        // the server's plain-text view of an HTML-only message
        private static string HtmlToText(string html)
        {
            var text = new StringBuilder();
            var tokenizer = new HtmlTokenizer(new StringReader(html));
            bool skip = false;
            while (tokenizer.ReadNextToken(out HtmlToken token))
            {
                if (token is HtmlTagToken tag)
                {
                    if (tag.Id == HtmlTagId.Script || tag.Id == HtmlTagId.Style)
                        skip = !tag.IsEndTag;
                    else if (tag.Id == HtmlTagId.Br || (tag.IsEndTag && (tag.Id == HtmlTagId.P || tag.Id == HtmlTagId.Div || tag.Id == HtmlTagId.TR || tag.Id == HtmlTagId.LI)))
                        text.AppendLine();
                }
                else if (token is HtmlDataToken data && !skip)
                    text.Append(data.Data);
            }
            return text.ToString().Trim();
        }

        // writes the categories back; the rest of the message is not changed
        public void Update(ConflictResolutionMode conflictResolutionMode)
        {
            if (Categories.Count > 0)
                File.WriteAllLines(path + ".categories", Categories);
            else
                File.Delete(path + ".categories");
        }
    }

    public class EmailMessage : Item
    {
        internal EmailMessage(ExchangeService service, string path, PropertySet propertySet) : base(service, path, propertySet) { }

        public EmailAddress From { get; private set; }
        public EmailAddress Sender { get; private set; }
        public EmailAddressCollection ToRecipients { get; private set; }
        public EmailAddressCollection CcRecipients { get; private set; }
        public EmailAddressCollection BccRecipients { get; private set; }
        public bool IsFromMe => From != null && string.Equals(From.Address, MailboxAddress, StringComparison.OrdinalIgnoreCase);

        internal override void LoadMessage(MimeMessage mime)
        {
            From = EmailAddress.Of(mime.From.Mailboxes.FirstOrDefault());
            Sender = EmailAddress.Of(mime.Sender) ?? From;
            ToRecipients = EmailAddressCollection.Of(mime.To);
            CcRecipients = EmailAddressCollection.Of(mime.Cc);
            BccRecipients = EmailAddressCollection.Of(mime.Bcc);
        }
    }

    public class EmailAddress
    {
        public string Name { get; private set; }
        public string Address { get; private set; }
        internal static EmailAddress Of(MailboxAddress a) => a == null ? null : new EmailAddress { Name = a.Name, Address = a.Address };
    }

    public class EmailAddressCollection : List<EmailAddress>
    {
        internal static EmailAddressCollection Of(InternetAddressList list)
        {
            var c = new EmailAddressCollection();
            c.AddRange(list.Mailboxes.Select(EmailAddress.Of));
            return c;
        }
    }

    public class AttachmentCollection : List<Attachment> { }

    public abstract class Attachment
    {
        public string Name { get; protected set; }
        public bool IsInline { get; protected set; }
    }

    public class FileAttachment : Attachment
    {
        private readonly MimePart part;

        internal FileAttachment(MimePart part)
        {
            this.part = part;
            Name = part.FileName ?? "attachment";
            IsInline = !part.IsAttachment;
        }

        // saves the attachment's content to the file
        public void Load(string fileName)
        {
            using (FileStream file = File.Create(fileName))
                part.Content.DecodeTo(file);
        }
    }
}
