// Stand-in for Plugin.Messaging: the mail composer is not here, so every e-mail it is asked to send is recorded.
using System.Collections.Generic;

namespace Plugin.Messaging
{
    public interface IEmailAttachment
    {
        string FilePath { get; }
    }

    public interface IEmailMessage
    {
        string Subject { get; }

        IReadOnlyList<IEmailAttachment> Attachments { get; }
    }

    public interface IEmailTask
    {
        void SendEmail(IEmailMessage email);
    }

    public interface IMessaging
    {
        IEmailTask EmailMessenger { get; }
    }

    public static class CrossMessaging
    {
        public static IMessaging Current { get; } = new RecordingMessaging();

        /// <summary>Every e-mail handed to SendEmail, oldest first.</summary>
        public static List<IEmailMessage> SentEmails { get; } = new List<IEmailMessage>();
    }

    public class RecordingMessaging : IMessaging, IEmailTask
    {
        public IEmailTask EmailMessenger => this;

        public void SendEmail(IEmailMessage email)
        {
            lock (CrossMessaging.SentEmails)
            {
                CrossMessaging.SentEmails.Add(email);
            }
        }
    }

    public class EmailMessageBuilder
    {
        private readonly EmailMessage message = new EmailMessage();

        public EmailMessageBuilder Subject(string subject)
        {
            message.Subject = subject;
            return this;
        }

        /// <summary>
        /// The body is dropped here, so built messages carry no body, unlike Plugin.Messaging.
        /// </summary>
        public EmailMessageBuilder Body(string body)
        {
            return this;
        }

        /// <summary>
        /// contentType is ignored here, unlike Plugin.Messaging, which keeps it with the
        /// attachment.
        /// </summary>
        public EmailMessageBuilder WithAttachment(string filePath, string contentType)
        {
            message.AttachmentList.Add(new EmailAttachment { FilePath = filePath });
            return this;
        }

        public IEmailMessage Build()
        {
            return message;
        }

        private class EmailMessage : IEmailMessage
        {
            public readonly List<IEmailAttachment> AttachmentList = new List<IEmailAttachment>();

            public string Subject { get; set; }

            public IReadOnlyList<IEmailAttachment> Attachments => AttachmentList;
        }

        private class EmailAttachment : IEmailAttachment
        {
            public string FilePath { get; set; }
        }
    }
}
