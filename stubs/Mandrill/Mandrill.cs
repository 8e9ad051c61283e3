// Stand-in for Mandrill.net, which NuGet does not serve; the Mandrill service can't be reached from here.
// Only the members SolviNor calls. SendAsync really delivers the message, as a .eml file written by
// System.Net.Mail into the folder that the MANDRILL_OUTBOX environment variable names.
using Mandrill.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Threading.Tasks;

namespace Mandrill.Model {
    public enum MandrillSendMessageResponseStatus { Sent, Queued, Scheduled, Rejected, Invalid }

    public class MandrillMailAddress {
        public MandrillMailAddress(string email) { Email = email; }
        public string Email { get; }
        public override bool Equals(object obj) => obj is MandrillMailAddress other && string.Equals(Email, other.Email, StringComparison.OrdinalIgnoreCase);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Email ?? "");
    }

    public class MandrillAttachment {
        public MandrillAttachment(string type, string name, byte[] content) { Type = type; Name = name; Content = content; }
        public string Type { get; }
        public string Name { get; }
        public byte[] Content { get; }
    }

    public class MandrillMessage {
        public string FromEmail { get; set; }
        public List<MandrillMailAddress> To { get; set; }
        public string Subject { get; set; }
        public string Text { get; set; }
        public List<MandrillAttachment> Attachments { get; set; }
    }

    public class MandrillSendMessageResponse {
        public string Email { get; set; }
        public MandrillSendMessageResponseStatus Status { get; set; }
        public string RejectReason { get; set; }
    }
}

namespace Mandrill {
    public class MandrillApi {
        public MandrillApi(string apiKey) { }
        public MandrillMessagesApi Messages { get; } = new MandrillMessagesApi();
    }

    public class MandrillMessagesApi {
        public Task<IList<MandrillSendMessageResponse>> SendAsync(MandrillMessage message) {
            var results = new List<MandrillSendMessageResponse>();
            using (var mail = new MailMessage { From = new MailAddress(message.FromEmail), Subject = message.Subject, Body = message.Text }) {
                foreach (var to in message.To) {
                    try {
                        mail.To.Add(to.Email);
                        results.Add(new MandrillSendMessageResponse { Email = to.Email, Status = MandrillSendMessageResponseStatus.Sent });
                    } catch (Exception ex) when (ex is FormatException || ex is ArgumentException) {
                        results.Add(new MandrillSendMessageResponse { Email = to.Email, Status = MandrillSendMessageResponseStatus.Invalid, RejectReason = ex.Message });
                    }
                }
                foreach (var attachment in message.Attachments) {
                    mail.Attachments.Add(new Attachment(new MemoryStream(attachment.Content), attachment.Name, attachment.Type));
                }
                if (mail.To.Count > 0) {
                    using (var client = new SmtpClient()) {
                        client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                        client.PickupDirectoryLocation = Environment.GetEnvironmentVariable("MANDRILL_OUTBOX");
                        client.Send(mail);
                    }
                }
            }
            return Task.FromResult<IList<MandrillSendMessageResponse>>(results);
        }
    }
}
