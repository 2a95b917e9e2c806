/*
 * Holds one pending mail record entirely as strings: sender, recipients, body format, importance,
 * subject, body, attachment path, zip choice, schedule and sent time. It contains no logic.
 */
namespace BriviBex
{
    public class PendingMailXML
    {
        public string ID { set; get; }
        public string ScheduledDateTime { set; get; }
        public string MailFrom { set; get; }
        public string MailTo { set; get; }
        public string MailCC { set; get; }
        public string MailBCC { set; get; }
        public string MailBodyFormat { set; get; }
        public string MailImportance { set; get; }
        public string MailSubjet { set; get; }
        public string MailBody { set; get; }
        public string MailAs { set; get; }
        public string MailAttachmentsPath { set; get; }
        public string SentOn { set; get; }
        public string ZipAttachement { set; get; }
    }
}
