/*
 * Builds one-record XML files for pending SMS and Telegram messages and puts them into a folder
 * named after the message kind under a mailer directory. Both public insert methods flatten their
 * record into alternating element-name and value strings and pass them to insertPendingXmlNode.
 * That method writes the document into a "Raw" folder first and then moves it into the pending
 * folder. When no path is given, GetMailerPath reads the mailer directory from the settings table
 * over ODBC. Nothing in this file writes PendingWhatsAppXml; it only holds data.
 */
using System;
using System.Configuration;
using System.Data.Odbc;
using System.IO;
using System.Xml;

namespace BriviBex
{
    public class ImportXmlData
    {
        public class PenddingSMSXml
        {
            public string SMSID { set; get; }
            public string MOBILE { set; get; }
            public string MSG { set; get; }
            public string FLAG { set; get; }
            public string DATE { set; get; }
            public string SCHEDULERDATE { set; get; }
            public string PENDINGFLAG { set; get; }
            public string EXPIRYDATE { set; get; }
        }

        public class PenddingTelegram
        {
            public string TelegramID { set; get; }
            public string MOBILE { set; get; }
            public string MESSAGE { set; get; }
            public string FLAG { set; get; }
            public string DATE { set; get; }
            public string SCHEDULERDATE { set; get; }
            public string PENDINGFLAG { set; get; }
            public string EXPIRYDATE { set; get; }
            public string TOKENID { set; get; }
            public string CHATID { set; get; }
        }

        public class PendingWhatsAppXml
        {
            public string SMSID { set; get; }
            public string ScheduledDateTime { set; get; }
            public string Mobile { set; get; }
            public string Template { set; get; }
            public string Type { set; get; }
            public string Parameter { set; get; }
            public string Path { set; get; }
            public string Filename { set; get; }
            public string SentOn { set; get; }
        }

        public bool insertXmlNodePendingSMS(string path, PenddingSMSXml createelements)
        {
            return insertPendingXmlNode(path, "PendingSMS", "SMS",
                "SMSID", createelements.SMSID, "MOBILE", createelements.MOBILE, "MSG", createelements.MSG,
                "FLAG", createelements.FLAG, "DATE", createelements.DATE, "SCHEDULERDATE", createelements.SCHEDULERDATE,
                "PENDINGFLAG", createelements.PENDINGFLAG, "EXPIRYDATE", createelements.EXPIRYDATE);
        }

        public bool insertteleXmlNode(string path, PenddingTelegram createelements)
        {
            return insertPendingXmlNode(path, "PendingTelegram", "TELEGRAMMSG",
                "TelegramID", createelements.TelegramID, "MOBILE", createelements.MOBILE, "MESSAGE", createelements.MESSAGE,
                "FLAG", createelements.FLAG, "DATE", createelements.DATE, "SCHEDULERDATE", createelements.SCHEDULERDATE,
                "PENDINGFLAG", createelements.PENDINGFLAG, "EXPIRYDATE", createelements.EXPIRYDATE,
                "TOKENID", createelements.TOKENID, "CHATID", createelements.CHATID);
        }

        //Writes one record node into a Raw file of the mailer folder, then moves it into the pending folder
        private bool insertPendingXmlNode(string path, string RootNamestr, string NodeNamestr, params string[] nameValues)
        {
            // A null or empty path is replaced by the settings value. That value must end in a
            // path separator because the raw folder name is appended directly: for example,
            // C:\Mailer\ gives C:\Mailer\PendingSMSRaw\.
            if (String.IsNullOrEmpty(path))
            {
                path = GetMailerPath();
            }
            // Names are unique only to the millisecond, so if the pending folder already holds a
            // file of the same name, File.Move throws.
            string fileName = RootNamestr + "_Raw_" + DateTime.Now.ToString("ddMMyyyyHHmmssfff") + ".xml";
            string rawPath = path + RootNamestr + "Raw\\";
            // Only the raw folder is created here; the pending folder (path + \ + RootNamestr)
            // must already exist or the move fails.
            if (!Directory.Exists(rawPath)) //create directory for rawPath
            {
                Directory.CreateDirectory(rawPath);
            }

            XmlDocument Doc = new XmlDocument();
            Doc.AppendChild(Doc.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlNode nodeincident = Doc.AppendChild(Doc.CreateElement(RootNamestr)).AppendChild(Doc.CreateElement(NodeNamestr));
            // Reads nameValues in pairs, with the element name at the even index and its text
            // right after it; both callers pass an even count.
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                nodeincident.AppendChild(Doc.CreateElement(nameValues[i])).InnerText = nameValues[i + 1];
            }
            Doc.Save(rawPath + fileName);
            // Saving under Raw first and moving afterwards means the pending folder only ever
            // receives a finished file.
            File.Move(rawPath + fileName, path + "\\" + RootNamestr + "\\" + fileName);
            return true;
        }

        private string GetMailerPath()
        {
            using (OdbcConnection sqlcon = new OdbcConnection(ConfigurationSettings.AppSettings["ConnectionString"]))
            {
                OdbcCommand Sqlcmd = new OdbcCommand("select name from settings where id='SAPLMAILERPATH'", sqlcon);
                sqlcon.Open();
                // If no settings row matches, ExecuteScalar returns null and the ToString call
                // throws NullReferenceException.
                return Sqlcmd.ExecuteScalar().ToString();
            }
        }
    }
}
