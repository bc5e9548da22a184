using System.Collections.Generic;
using Plugin.Messaging;
using Xamarin.Forms;

namespace Theatre
{
    /// <summary>
    /// Sends e-mail and text messages and makes phone calls through the device's apps; when the
    /// device can't, the given page says so.
    /// </summary>
    public static class Messaging
    {
        static List<IEmailMessage> EmailQueue = new List<IEmailMessage>();

        /// <summary>
        /// A null cc or bcc list is left out; an empty attachmentPath attaches nothing.
        /// </summary>
        public static void SendEmail(string subject, string[] to, string[] cc, string[] bcc, string body, bool isHtml, string attachmentPath, Page page)
        {
            IEmailTask emailMessenger = CrossMessaging.Current.EmailMessenger;
            if (!emailMessenger.CanSendEmail)
            {
                page.DisplayAlert("Email", "This device cannot send email.", "OK");
                return;
            }
            EmailMessageBuilder builder = new EmailMessageBuilder().Subject(subject).To(to);
            if (cc != null)
                builder.Cc(cc);
            if (bcc != null)
                builder.Bcc(bcc);
            if (isHtml)
                builder.BodyAsHtml(body);
            else
                builder.Body(body);
            if (!string.IsNullOrEmpty(attachmentPath))
                builder.WithAttachment(attachmentPath, "application/pdf");
            emailMessenger.SendEmail(builder.Build());
        }

        public static void SendSms(string recipients, string message, Page page)
        {
            ISmsTask smsMessenger = CrossMessaging.Current.SmsMessenger;
            if (!smsMessenger.CanSendSms)
            {
                page.DisplayAlert("Text", "This device cannot send text messages.", "OK");
                return;
            }
            smsMessenger.SendSms(recipients, message);
        }

        public static void MakePhoneCall(string number, string displayName, Page page)
        {
            IPhoneCallTask phoneDialer = CrossMessaging.Current.PhoneDialer;
            if (!phoneDialer.CanMakePhoneCall)
            {
                page.DisplayAlert("Phone", "This device cannot make phone calls.", "OK");
                return;
            }
            phoneDialer.MakePhoneCall(number, displayName);
        }

        /// <summary>
        /// Holds an e-mail until SendEmailQueue sends the ones held, in order.
        /// </summary>
        public static void QueueEmail(string to, string subject, string body)
        {
            EmailQueue.Add(new EmailMessageBuilder().To(to.Split(',')).Subject(subject).BodyAsHtml(body).Build());
        }

        public static void SendEmailQueue()
        {
            foreach (IEmailMessage email in EmailQueue)
                CrossMessaging.Current.EmailMessenger.SendEmail(email);
            EmailQueue.Clear();
        }
    }
}
