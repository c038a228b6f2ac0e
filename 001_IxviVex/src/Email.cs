#pragma warning disable CS1591
#pragma warning disable CS1587
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Mail;
using System.IO;


namespace IxviVex
{
    /// <summary>
    /// Holds the mail settings shared by the instance methods; the static methods ignore these
    /// properties.
    /// </summary>
    public class Email
    {
        /// <summary>
        /// Used only by the array-based SendEmail, and only when it is given no To addresses.
        /// </summary>
        public MailAddress defaultTo { get; set; }
        /// <summary>
        /// Must be set before either instance SendEmail is called, since both send through it
        /// directly.
        /// </summary>
        public SmtpClient smtp { get; set; }
        public MailAddress from { get; set; }

        /// <summary>
        /// Sends to one recipient through the configured smtp client, with an optional HTML view
        /// carrying inline images, optional CC addresses and file attachments.
        /// </summary>
        public void SendEmail(string toEmailAddress, string toEmailName, string subject, string bodyText,
            bool htmlBody = false,
            List<EmailEmbeddedItem> emailImages = null,
            string[] ccEmailAddresses = null,
            string[] attachmentFilenames = null)
        {
            MailMessage mail = new MailMessage();
            MailAddress toMail = new MailAddress(toEmailAddress, toEmailName);

            mail.From = from;
            mail.To.Add(toMail);

            // Each CC entry is passed as a string to CC.Add, which parses it, so an entry that is
            // not a valid address throws before anything is sent.
            if (ccEmailAddresses != null && ccEmailAddresses.Length > 0)
                foreach (string item in ccEmailAddresses) { mail.CC.Add(item); }

            mail.Subject = subject;
            mail.Body = bodyText;
            mail.IsBodyHtml = htmlBody;

            // Embedded images are used only for HTML bodies; with htmlBody false the emailImages
            // list is ignored.
            if (htmlBody)
            {
                if (emailImages != null && emailImages.Count > 0)
                {
                    AlternateView av = AlternateView.CreateAlternateViewFromString(bodyText, null, "text/html");
                    foreach (var image in emailImages)
                    {
                        // Every image is tagged as JPEG whatever its file type, and its cId must
                        // match a cid: reference in bodyText, as produced by EmbedImages.
                        LinkedResource lResource = new LinkedResource(image.Filename, System.Net.Mime.MediaTypeNames.Image.Jpeg);
                        lResource.ContentId = image.cId;
                        av.LinkedResources.Add(lResource);
                    }
                    mail.AlternateViews.Add(av);
                }
            }

            if (attachmentFilenames != null && attachmentFilenames.Length > 0)
                foreach (string filename in attachmentFilenames)
                {
                    // Blank names and files that do not exist are skipped without error, so the
                    // message still goes out without them.
                    if (!string.IsNullOrWhiteSpace(filename) && File.Exists(filename))
                    {
                        mail.Attachments.Add(new Attachment(filename));
                    }
                }

            smtp.Send(mail);
        }

        /// <summary>
        /// Sends to several recipients, taking To, CC and BCC as pairs of parallel address and
        /// display-name arrays.
        /// </summary>
        public void SendEmail(string[] toEmails,
            string[] toNames,
            string subject, string bodyText,
            bool htmlBody = false,
            List<EmailEmbeddedItem> emailImages = null,
            string[] ccEmails = null, string[] ccNames = null,
            string[] bccEmails = null, string[] bccNames = null,
            string[] attachmentFilenames = null)
        {
            MailMessage mail = new MailMessage();

            mail.From = from;     

            // Each name array must be at least as long as its address array, because names are
            // read by the same index.
            if (toEmails != null && toEmails.Length > 0)
                for (int i = 0; i < toEmails.Length; i++)
                {
                    MailAddress toMail = new MailAddress(toEmails[i], toNames[i]);
                    mail.To.Add(toMail);
                }
            else if (defaultTo != null)
                mail.To.Add(defaultTo);

            if (ccEmails != null && ccEmails.Length > 0)
                for (int i = 0; i < ccEmails.Length; i++)
                {
                    MailAddress ccMail = new MailAddress(ccEmails[i], ccNames[i]);
                    mail.CC.Add(ccMail);
                }

            if (bccEmails != null && bccEmails.Length > 0)
                for (int i = 0; i < bccEmails.Length; i++)
                {
                    MailAddress bccMail = new MailAddress(bccEmails[i], bccNames[i]);
                    mail.Bcc.Add(bccMail);
                }

            mail.Subject = subject;
            mail.Body = bodyText;
            mail.IsBodyHtml = htmlBody;

            if (htmlBody)
            {
                if (emailImages != null && emailImages.Count > 0)
                {
                    AlternateView av = AlternateView.CreateAlternateViewFromString(bodyText, null, "text/html");
                    foreach (var image in emailImages)
                    {
                        LinkedResource lResource = new LinkedResource(image.Filename, System.Net.Mime.MediaTypeNames.Image.Jpeg);
                        lResource.ContentId = image.cId;
                        av.LinkedResources.Add(lResource);
                    }
                    mail.AlternateViews.Add(av);
                }
            }

            if (attachmentFilenames != null && attachmentFilenames.Length > 0)
                foreach (string filename in attachmentFilenames)
                {
                    if (!string.IsNullOrWhiteSpace(filename) && File.Exists(filename))
                        mail.Attachments.Add(new Attachment(filename));
                }

            smtp.Send(mail);
        }

        /// <summary>
        /// Validates by trying to parse the address; any exception, including the one raised for
        /// null or empty input, yields false.
        /// </summary>
        public static bool isValidEmailAddress(string emailAddress)
        {
            bool re = false;
            try
            {
                MailAddress m = new MailAddress(emailAddress);
                re = true;
            }
            catch (Exception ex) {
                re = false;
            }
            return re;
        }

        /// <summary>
        /// Builds a one-off SmtpClient from emailServer and sends to one recipient, resolving the
        /// sender from the arguments or the server account.
        /// </summary>
        public static void SendEmailORIGINAL(EmailServer emailServer,
            string toEmailAddress, string toEmailName, string subject, string bodyText,
            bool htmlBody = false,
            string fromEmailAddress = null, 
            string fromEmailName = null,
            string[] ccEmailAddresses = null,
            string[] attachmentFilenames = null)
        {
            MailMessage mail = new MailMessage();
            MailAddress toMail = new MailAddress(toEmailAddress, toEmailName);

            // An explicit sender wins, and its display name falls back to the address when
            // fromEmailName is blank.
            if (!string.IsNullOrWhiteSpace(fromEmailAddress))
                mail.From = new MailAddress(fromEmailAddress, string.IsNullOrWhiteSpace(fromEmailName) ? fromEmailAddress : fromEmailName);
            else
            {
                // With no sender argument and no account name, From is left null.
                if (string.IsNullOrWhiteSpace(emailServer.serverAccountName))
                    mail.From = null;
                else
                {
                    // An account name without "@" is joined to the server name; for example
                    // account "ab" on server "host" gives the sender "ab@host".
                    if (emailServer.serverAccountName.Contains("@"))
                        mail.From = new MailAddress(emailServer.serverAccountName, emailServer.serverAccountName);
                    else
                        mail.From = new MailAddress(emailServer.serverAccountName + "@" + emailServer.serverName, emailServer.serverAccountName);
                }
                
            }

            mail.To.Add(toMail);

            if (ccEmailAddresses != null && ccEmailAddresses.Length > 0)
                foreach (string email in ccEmailAddresses) { mail.CC.Add(email); }

            mail.Subject = subject;
            mail.Body = bodyText;
            mail.IsBodyHtml = htmlBody;

            if (attachmentFilenames != null && attachmentFilenames.Length > 0)
                foreach (string filename in attachmentFilenames)
                {
                    if (!string.IsNullOrWhiteSpace(filename))
                    {
                        if (System.IO.File.Exists(filename))
                            mail.Attachments.Add(new Attachment(filename));
                    }
                }

            SmtpClient SmtpServer = new SmtpClient(emailServer.serverName);

            // Default credentials are switched off so the account name and password below are used
            // for login.
            SmtpServer.UseDefaultCredentials = false;
            SmtpServer.Credentials = new NetworkCredential(emailServer.serverAccountName, emailServer.serverPassword);
            SmtpServer.Port = emailServer.port;
            SmtpServer.EnableSsl = emailServer.useSSLTSL;

            SmtpServer.Send(mail);
        }

        /// <summary>
        /// Same sender resolution and sending as SendEmailORIGINAL, with the recipient and sender
        /// resolved first and then assigned to the message.
        /// </summary>
        public static void SendEmail(EmailServer emailServer,
        string toEmailAddress, string toEmailName, string subject, string bodyText,
        bool htmlBody = false,
        string fromEmailAddress = null,
        string fromEmailName = null,
        string[] ccEmailAddresses = null,
        string[] attachmentFilenames = null)
        {
            System.Net.Mail.MailMessage mail = null;
            System.Net.Mail.MailAddress fromMail = null, toMail = null;
            mail = new System.Net.Mail.MailMessage();

            if(!string.IsNullOrWhiteSpace(fromEmailAddress))
                fromMail = new MailAddress(fromEmailAddress, string.IsNullOrWhiteSpace(fromEmailName) ? fromEmailAddress : fromEmailName);
            else
            {
                if (string.IsNullOrWhiteSpace(emailServer.serverAccountName))
                    fromMail = null;
                else
                {
                    if (emailServer.serverAccountName.Contains("@"))
                        fromMail = new MailAddress(emailServer.serverAccountName, emailServer.serverAccountName);
                    else
                        fromMail = new MailAddress(emailServer.serverAccountName + "@" + emailServer.serverName, emailServer.serverAccountName);
                }
            }
            toMail = new MailAddress(toEmailAddress, toEmailName);
            mail.From = fromMail;     
            mail.To.Add(toMail);
            if (ccEmailAddresses != null && ccEmailAddresses.Length > 0)
            {
                foreach (string email in ccEmailAddresses)
                { mail.CC.Add(email); }
            }
            mail.Subject = subject;
            mail.Body = bodyText;
            mail.IsBodyHtml = htmlBody;
            if (attachmentFilenames != null && attachmentFilenames.Length > 0)
            {
                foreach (string filename in attachmentFilenames)
                {
                    if (!string.IsNullOrWhiteSpace(filename) && System.IO.File.Exists(filename))
                        mail.Attachments.Add(new Attachment(filename));
                }
            }
            System.Net.Mail.SmtpClient SmtpServer = new System.Net.Mail.SmtpClient(emailServer.serverName);
            // Unlike SendEmailORIGINAL, this does not set UseDefaultCredentials before assigning
            // the credentials.
            SmtpServer.Credentials = new System.Net.NetworkCredential(emailServer.serverAccountName, emailServer.serverPassword);
            SmtpServer.Port = emailServer.port;
            SmtpServer.EnableSsl = emailServer.useSSLTSL;
            SmtpServer.Send(mail);
        }


        /// <summary>
        /// Returns HTML ready for SendEmail, plus in IMAGES the files its cid: references point to;
        /// IMAGES stays empty when no image is embedded.
        /// </summary>
        public static string GetHTML_FromHtml(string HTML, string TEMPLATEFILENAME, bool FilterHTML, string folderSuffix, string tempFilePath, out List<EmailEmbeddedItem> IMAGES)
        {
            string retval = string.Empty;
            int startIndex = 0;
            StringBuilder sb;

            retval = HTML;
            IMAGES = new List<EmailEmbeddedItem>();
            try
            {
                // FilterWordDocHTML removes every "<html" up to the next ">", so after filtering
                // the body-extraction step below normally finds no "<html" and keeps the whole
                // text.
                if (FilterHTML)
                    retval = FilterWordDocHTML(retval);

                // The check is case-sensitive and needs a double quote, so a reference written as
                // src='file or SRC="file is not embedded.
                if (retval.Contains(@"src=""file"))
                {
                    // For example, TEMPLATEFILENAME "C:\t\letter.htm" with folderSuffix "_files"
                    // gives the image folder "C:\t\letter_files\".
                    if (string.IsNullOrEmpty(tempFilePath))
                        tempFilePath = Path.Combine(Path.GetDirectoryName(TEMPLATEFILENAME), Path.GetFileNameWithoutExtension(TEMPLATEFILENAME)) + folderSuffix + @"\";
                    retval = EmbedImages(retval, tempFilePath, out IMAGES);
                }

                // The search is case-insensitive. Text before "<html" is kept, and the content
                // between the body tags is appended after it. Without an "<html" tag the HTML is
                // returned as it is, and without a closing body tag the content runs to the end.
                startIndex = retval.IndexOf("<html", 0, StringComparison.CurrentCultureIgnoreCase);
                if (startIndex >= 0)
                {
                    sb = new StringBuilder(retval.Length);
                    sb.Append(retval, 0, startIndex);

                    startIndex = retval.IndexOf("<BODY", startIndex, StringComparison.CurrentCultureIgnoreCase);

                    if (startIndex >= 0)
                    {
                        // Moves past the ">" that closes the opening body tag so its attributes
                        // are not copied.
                        startIndex = retval.IndexOf(">", startIndex) + 1;
                        int stopIndex = retval.IndexOf("</BODY>", startIndex, StringComparison.CurrentCultureIgnoreCase);
                        sb.Append(retval, startIndex, (stopIndex >= 0 ? stopIndex : retval.Length) - startIndex);
                    }

                    retval = sb.ToString();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return retval;
        }

        public static string EmbedImages(string messageBody, string tempFilePath, out List<EmailEmbeddedItem> IMAGES)
        {
            // Despite its name this holds a character position in the body, moved forward by
            // GetImagePath, so the cId suffix is that position and not a running count.
            int imageCounter = 0;
            string src = string.Empty;
            string cId = string.Empty;
            string fileName = string.Empty;
            string newSrc = string.Empty;

            IMAGES = new List<EmailEmbeddedItem>();

            while (true)
            {
                if (!GetRelativeImagePath(messageBody, ref imageCounter, out src))
                    break;

                if (string.IsNullOrEmpty(src))
                    continue;

                if (src.IndexOf("http") != -1)
                    continue;

                if (src.StartsWith("file:///"))
                    continue;

                newSrc = "";
                // GetDocumentName keeps what follows the first backslash. For example,
                // "C:\x\pic.jpg" gives "x\pic.jpg", so the file is looked up as tempFilePath +
                // "x\pic.jpg". A path with no backslash is used whole.
                if (File.Exists(tempFilePath + GetDocumentName(src)))
                {
                    fileName = tempFilePath + GetDocumentName(src);

                    // The counter suffix keeps IDs distinct when the same file name appears more
                    // than once, and the dots of the name are written as "_2e". Each ID must match
                    // the ContentId that SendEmail puts on the LinkedResource.
                    cId = Path.GetFileName(fileName).Replace(".", "_2e") + "@" + imageCounter.ToString();

                    newSrc = string.Format(@"cid:{0}", cId);

                    IMAGES.Add(new EmailEmbeddedItem() { Filename = fileName, cId = cId });
                }

                // Replace changes every occurrence of the reference ("file:///" and src), not just
                // the one found. When the file is not in tempFilePath, newSrc is empty and the
                // reference is simply cut out of the body.
                messageBody = messageBody.Replace("file:///" + src, newSrc);
            }

            return messageBody;
        }

        /// <summary>
        /// Cuts at the first backslash only; for example "a/b\c.jpg" gives "c.jpg", and forward
        /// slashes are never split on.
        /// </summary>
        public static string GetDocumentName(string relativePath)
        {
            return relativePath.Substring(relativePath.IndexOf("\\") + 1);
        }

        /// <summary>
        /// Both branches return true, so the result is always the same as GetImagePath's.
        /// </summary>
        public static bool GetRelativeImagePath(string messageBody, ref int index, out string relativePath)
        {
            bool retval = false;

            if (GetImagePath(messageBody, ref index, out relativePath))
            {
                if (relativePath.IndexOf(@"\") == -1)
                {
                    retval = true;
                }
                else
                {
                    retval = true; // just check files names instead 
                }
            }

            return retval;
        }

        public static bool GetImagePath(string messageBody, ref int index, out string imagePath)
        {
            int startIndex = 0, stopIndex = 0;

            imagePath = string.Empty;

            startIndex = messageBody.IndexOf("file:///", index);
            if (startIndex == -1)
                return false;

            startIndex = startIndex + "file:///".Length;

            stopIndex = messageBody.IndexOf("\"", startIndex);
            // The index is moved past the prefix before the quote check, so it has already moved
            // even when false is returned.
            index = startIndex;

            if (stopIndex == -1)
                return false;

            imagePath = messageBody.Substring(startIndex, stopIndex - startIndex);

            return true;
        }

        /// <summary>
        /// Strips word-processor markup by cutting spans between marker pairs, case-sensitively and
        /// in this order; spans removed early cannot be matched by later pairs.
        /// </summary>
        public static string FilterWordDocHTML(string messageBody)
        {
            // Only the literal "<v:shape" text is removed here; the rest of that tag stays in the
            // body.
            messageBody = messageBody.Replace("<v:shape", string.Empty);
            messageBody = FilterStrings(messageBody, "<code>", "<code>");
            messageBody = FilterStrings(messageBody, "<v:", "</v:");
            // Cuts from each "<img" to the next "/>", which removes self-closed image tags before
            // any image embedding runs.
            messageBody = FilterStrings(messageBody, "<img", "/>");
            messageBody = FilterStrings(messageBody, "<![if", "<![endif]>");
            messageBody = FilterStrings(messageBody, "<![if !supportLineBreakNewLine]>", "<![endif]>");
            messageBody = FilterStrings(messageBody, "<!DOCTYPE", ">");
            messageBody = FilterStrings(messageBody, "<html", ">");
            messageBody = FilterStrings(messageBody, "<html", ">");
            // Where start and end markers are the same, the cut runs from one occurrence through
            // the next one.
            messageBody = FilterStrings(messageBody, "<head>", "<head>");
            messageBody = FilterStrings(messageBody, "<v:group", ">");
            messageBody = FilterStrings(messageBody, "<v:rect", ">");
            messageBody = FilterStrings(messageBody, "<o:p />", "<o:p />");
            messageBody = FilterStrings(messageBody, "<o:p>", "</o:p>");
            messageBody = FilterStrings(messageBody, "<xml>", "</xml>");
            messageBody = FilterStrings(messageBody, "<o:", "</o:");
            messageBody = FilterStrings(messageBody, "<w:", "</w:");
            messageBody = FilterStrings(messageBody, "<m:", "</m:");
            messageBody = messageBody.Replace("</v:group>", string.Empty);
            messageBody = messageBody.Replace("<o:wrapblock", string.Empty);
            messageBody = messageBody.Replace("</o:wrapblock>", string.Empty);

            return messageBody;
        }

        /// <summary>
        /// Removes every span from startTag through the following endTag, inclusive; for example
        /// "a&lt;x&gt;b&lt;/x&gt;c" with "&lt;x&gt;" and "&lt;/x&gt;" becomes "ac".
        /// </summary>
        public static string FilterStrings(string messageBody, string startTag, string endTag)
        {
            int activeIndex = 0;
            int startIndex, stopIndex;

            while (true)
            {
                // The search is ordinal and case-sensitive, so "<IMG" is not matched by "<img".
                startIndex = messageBody.IndexOf(startTag, activeIndex);
                if (startIndex == -1)
                    break;

                // keep it simple and cut out this section of the text, 
                // scanning behind this, there is a possibility that we will remove content needed
                // but this is just a way to provide initial HTML content with less cost 
                stopIndex = messageBody.IndexOf(endTag, startIndex + startTag.Length);
                // Stops at the first start marker with no end after it, so any later start markers
                // are left in place as well.
                if (stopIndex == -1)
                    break;
                stopIndex += endTag.Length;
                messageBody = messageBody.Remove(startIndex, stopIndex - startIndex);

                // The search resumes at the cut point because the text after the removed span has
                // moved back to that position.
                activeIndex = startIndex;
            }

            return messageBody;
        }
    }
}

#pragma warning restore CS1587
#pragma warning restore CS1591
