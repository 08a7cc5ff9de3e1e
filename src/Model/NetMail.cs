/*
 * Sends an HTML mail with the settings MailFrom, SmtpServer, SmtpPort, SmtpUser and SmtpPassword
 * from appSettings. Also splits address lists. Set the properties and add attachments before
 * calling send. Any failure is logged through LogRepository and send returns false instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Mail;

namespace Model.Concrete
{
    /// <summary>An HTML mail sent through the SMTP server of App.config.</summary>
    public class NetMail
    {
        private readonly List<string> attachments = new List<string>();

        public string NameMail { get; set; }
        public string Subject { get; set; }
        public string AddressTo { get; set; }
        public string CC { get; set; }

        public void addAttachmentFile(string path)
        {
            attachments.Add(path);
        }

        /// <summary>
        /// Every exception is caught and turned into false: a missing setting (int.Parse of null
        /// throws), a bad address, an unreadable attachment, or an SMTP error.
        /// </summary>
        public bool send(string body)
        {
            var settings = ConfigurationManager.AppSettings;
            try
            {
                using (MailMessage message = new MailMessage(new MailAddress(settings["MailFrom"], NameMail), new MailAddress(AddressTo)))
                using (SmtpClient client = new SmtpClient(settings["SmtpServer"], int.Parse(settings["SmtpPort"])))
                {
                    message.Subject = Subject;
                    message.Body = body;
                    message.IsBodyHtml = true;
                    if (!string.IsNullOrEmpty(CC))
                    {
                        // MailAddressCollection.Add accepts a comma-separated list, so the joined
                        // output of MailsAndCC.SecondsMail works here.
                        message.CC.Add(CC);
                    }
                    // Attachment opens the file when it is created, so one missing path makes the
                    // whole send fail.
                    attachments.ForEach(a => message.Attachments.Add(new Attachment(a)));
                    // Without SmtpUser the client connects with no credentials.
                    if (!string.IsNullOrEmpty(settings["SmtpUser"]))
                    {
                        client.Credentials = new NetworkCredential(settings["SmtpUser"], settings["SmtpPassword"]);
                    }
                    client.Send(message);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogRepository.append($"Error al enviar el correo: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>A list of addresses separated by ';' or ',': the first one, and the rest.</summary>
    public static class MailsAndCC
    {
        private static string[] split(string mails)
        {
            // Null becomes an empty array. "cliente@local; copia1@local, copia2@local" gives three
            // trimmed addresses, and empty pieces such as from ";;" are dropped.
            return (mails ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        public static string FirstMail(string mails)
        {
            // Returns an empty string, not null, when there is no address. With the example above
            // it gives "cliente@local".
            return split(mails).FirstOrDefault() ?? "";
        }

        public static string SecondsMail(string mails)
        {
            // With the example above this gives "copia1@local,copia2@local". With one address or
            // none it gives an empty string, which makes NetMail skip CC.
            return string.Join(",", split(mails).Skip(1));
        }
    }
}
