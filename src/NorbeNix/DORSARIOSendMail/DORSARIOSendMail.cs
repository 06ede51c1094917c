using System;
using System.Net;
using System.Net.Mail;

namespace NorbeNix.DORSARIOSendMail
{
    /// <summary>
    /// Sends one e-mail through an SMTP server: SmtpHostServer is "host" or "host:port",
    /// SmtpCredential "user;password" (empty: no authentication), MailTo a list of addresses
    /// separated by ';' or ','. A failure throws.
    /// </summary>
    public class DORSARIOSendMail
    {
        public string SmtpHostServer { get; set; }
        public string SmtpCredential { get; set; }
        public string MailFrom { get; set; }
        public string MailTo { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        /// <summary>Milliseconds the sending may take.</summary>
        public int TimeOut { get; set; } = 100000;
        /// <summary>Paths of the files to attach.</summary>
        public string[] Attachment { get; set; }

        public void SendMail()
        {
            string[] host = SmtpHostServer.Split(':');
            using (SmtpClient client = new SmtpClient(host[0], host.Length > 1 ? int.Parse(host[1]) : 25))
            using (MailMessage message = new MailMessage())
            {
                client.Timeout = TimeOut;
                if (!string.IsNullOrEmpty(SmtpCredential))
                {
                    string[] credential = SmtpCredential.Split(new char[] { ';' }, 2);
                    client.Credentials = new NetworkCredential(credential[0], credential.Length > 1 ? credential[1] : "");
                }
                message.From = new MailAddress(MailFrom);
                foreach (string to in MailTo.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    message.To.Add(to.Trim());
                message.Subject = Subject;
                message.Body = Body;
                if (Attachment != null)
                    foreach (string file in Attachment)
                        message.Attachments.Add(new System.Net.Mail.Attachment(file));
                client.Send(message);
            }
        }
    }
}
