// Stand-in for Plugin.Messaging (Xam.Plugins.Messaging, not served here). E-mail, SMS and phone calls are
// the device's: the stand-in says it can send, and records each message or call in Sent (and prints it)
// where a run or a test can read it.
using System;
using System.Collections.Generic;

namespace Plugin.Messaging
{
    public interface IEmailMessage
    {
        List<string> Recipients { get; }
        List<string> RecipientsCc { get; }
        List<string> RecipientsBcc { get; }
        string Subject { get; }
        string Message { get; }
        bool IsHtml { get; }
        List<string> Attachments { get; }
    }

    public interface IEmailTask
    {
        bool CanSendEmail { get; }
        void SendEmail(IEmailMessage email);
    }

    public interface ISmsTask
    {
        bool CanSendSms { get; }
        void SendSms(string recipient = null, string message = null);
    }

    public interface IPhoneCallTask
    {
        bool CanMakePhoneCall { get; }
        void MakePhoneCall(string number, string name = null);
    }

    public interface IMessaging
    {
        IEmailTask EmailMessenger { get; }
        ISmsTask SmsMessenger { get; }
        IPhoneCallTask PhoneDialer { get; }
    }

    class EmailMessage : IEmailMessage
    {
        public List<string> Recipients { get; } = new List<string>();
        public List<string> RecipientsCc { get; } = new List<string>();
        public List<string> RecipientsBcc { get; } = new List<string>();
        public string Subject { get; set; }
        public string Message { get; set; }
        public bool IsHtml { get; set; }
        public List<string> Attachments { get; } = new List<string>();
    }

    public class EmailMessageBuilder
    {
        readonly EmailMessage email = new EmailMessage();

        public EmailMessageBuilder To(IEnumerable<string> to)
        {
            email.Recipients.AddRange(to);
            return this;
        }

        public EmailMessageBuilder Cc(IEnumerable<string> cc)
        {
            email.RecipientsCc.AddRange(cc);
            return this;
        }

        public EmailMessageBuilder Bcc(IEnumerable<string> bcc)
        {
            email.RecipientsBcc.AddRange(bcc);
            return this;
        }

        public EmailMessageBuilder Subject(string subject)
        {
            email.Subject = subject;
            return this;
        }

        public EmailMessageBuilder Body(string body)
        {
            email.Message = body;
            return this;
        }

        public EmailMessageBuilder BodyAsHtml(string body)
        {
            email.Message = body;
            email.IsHtml = true;
            return this;
        }

        /// <summary>
        /// The contentType argument is ignored in this stub and only the file path goes into
        /// Attachments, unlike the plugin, which keeps the content type with each attachment.
        /// </summary>
        public EmailMessageBuilder WithAttachment(string filePath, string contentType)
        {
            email.Attachments.Add(filePath);
            return this;
        }

        public IEmailMessage Build()
        {
            return email;
        }
    }

    public static class CrossMessaging
    {
        /// <summary>
        /// Each e-mail (IEmailMessage), SMS and phone call ("SMS to x: text", "Call x (name)") in order.
        /// </summary>
        public static readonly List<object> Sent = new List<object>();

        public static IMessaging Current { get; } = new DeviceMessaging();
    }

    class DeviceMessaging : IMessaging, IEmailTask, ISmsTask, IPhoneCallTask
    {
        public IEmailTask EmailMessenger { get { return this; } }
        public ISmsTask SmsMessenger { get { return this; } }
        public IPhoneCallTask PhoneDialer { get { return this; } }
        public bool CanSendEmail { get { return true; } }
        public bool CanSendSms { get { return true; } }
        public bool CanMakePhoneCall { get { return true; } }

        public void SendEmail(IEmailMessage email)
        {
            CrossMessaging.Sent.Add(email);
            Console.WriteLine("E-mail to " + string.Join(", ", email.Recipients) + ": " + email.Subject + (email.Attachments.Count > 0 ? " (" + string.Join(", ", email.Attachments) + ")" : ""));
        }

        public void SendSms(string recipient = null, string message = null)
        {
            string text = "SMS to " + recipient + ": " + message;
            CrossMessaging.Sent.Add(text);
            Console.WriteLine(text);
        }

        public void MakePhoneCall(string number, string name = null)
        {
            string text = "Call " + number + " (" + name + ")";
            CrossMessaging.Sent.Add(text);
            Console.WriteLine(text);
        }
    }
}
