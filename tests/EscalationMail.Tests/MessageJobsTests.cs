/*
 * Tests the message jobs that need no workbook: the file upload mail job, the WhatsApp file job
 * run with no arguments, and the DNF SMS and Telegram jobs. Each is checked through the XML files
 * in the mailer's pending folders and the flags left in the database.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace EscalationMail.Tests
{
    public class MessageJobsTests : JobTest
    {
        [Fact]
        public void FileUploadMailWritesEachPendingMailAndClearsItsFlag()
        {
            Sql("insert into TORVOLORMailerTableEntry (MailSubjet, MailBody, MailTo, MailCC, MailAttachmentsPath) values (?, ?, ?, ?, ?)",
                "File uploaded: ERP5", "<p>File \"sales.csv\" uploaded</p>", "asha@dist.example", "ops@brivibex.example", "Uploads/sales.csv");
            // A row already flagged False must not be mailed again.
            Sql("insert into TORVOLORMailerTableEntry (MailSubjet, MailBody, MailTo, PendingFlag) values ('Sent before', 'x', 'old@dist.example', 'False')");

            RunJob("FILEUPLOAD", "MAIL");

            var mail = Assert.Single(Pending("PendingMail", "Mail"));
            Assert.Equal("File uploaded: ERP5", mail["MailSubjet"].InnerText);
            // In the written body, angle brackets become double-brace tags and double quotes
            // become single quotes.
            Assert.Equal("{{p}}File 'sales.csv' uploaded{{/p}}", mail["MailBody"].InnerText);
            Assert.Equal("ops@brivibex.example", mail["MailCC"].InnerText);
            Assert.Equal("Uploads/sales.csv", mail["MailAttachmentsPath"].InnerText);
            Assert.Equal("Attachment", mail["MailAs"].InnerText);
            Assert.Equal(0, Convert.ToInt32(Sql("select count(*) from TORVOLORMailerTableEntry where PendingFlag = 'True'")));
        }

        [Fact]
        public void FileUploadWhatsAppWritesMessagesAndFilesAndMarksThemSent()
        {
            // The job writes its files into WhatsAppFiles under the current directory, so the test
            // reads them from there.
            string files = Path.Combine(Environment.CurrentDirectory, "WhatsAppFiles");
            Directory.CreateDirectory(files);
            // A fixed seed gives the same noise on every run, and the random pixels keep the PNG
            // from compressing below 51,200 bytes.
            var noise = new Random(1);
            byte[] image;
            using (var bitmap = new Bitmap(300, 300))
            using (var stream = new MemoryStream())
            {
                for (int x = 0; x < 300; x++)
                    for (int y = 0; y < 300; y++)
                        bitmap.SetPixel(x, y, Color.FromArgb(noise.Next(256), noise.Next(256), noise.Next(256)));
                bitmap.Save(stream, ImageFormat.Png);
                image = stream.ToArray();
            }
            Assert.True(image.Length > 51200);
            byte[] document = { 0x25, 0x50, 0x44, 0x46, 0x00, 0xFF };
            Sql("insert into TORVOLORWhatsAppTableEntry (MobileNumber, TemplateName, TemplateType, ParameterValues, Path, Filename) values (?, 'image_template', 'IMAGE', ?, 'test-offer.png', ?)",
                "9990000005", "Asha Traders| 10 ||", Convert.ToBase64String(image));
            Sql("insert into TORVOLORWhatsAppTableEntry (MobileNumber, TemplateName, TemplateType, ParameterValues, Path, Filename) values ('9990000006', 'document_template', 'DOCUMENT', '', 'test-invoice.pdf', ?)",
                Convert.ToBase64String(document));

            // With no arguments, the program runs the WhatsApp job.
            RunJob();

            var messages = Pending("PendingWhatsApp", "WHATSAPPMSG");
            Assert.Equal(new[] { "9990000005", "9990000006" }, messages.Select(m => m["MOBILE"].InnerText));
            // ParameterValues is split on '|', with the parts trimmed and the empty ones dropped,
            // giving PARAM0 and PARAM1.
            Assert.Equal(new[] { "PARAM0:Asha Traders", "PARAM1:10" }, messages[0]["PARAMETER"].ChildNodes.Cast<System.Xml.XmlNode>().Select(n => n.Name + ":" + n.InnerText));
            // The PATH element uses a backslash whatever the platform.
            Assert.Equal(@"WhatsAppFiles\test-offer.png", messages[0]["PATH"].InnerText);
            byte[] resized = File.ReadAllBytes(Path.Combine(files, "test-offer.png"));
            // The oversized image must be written resized to at most 51,200 bytes, still a PNG and
            // narrower than 300 pixels, while the document is written byte for byte.
            Assert.True(resized.Length <= 51200);
            using (var written = Image.FromStream(new MemoryStream(resized)))
                Assert.True(written.Width < 300 && written.RawFormat.Equals(ImageFormat.Png));
            Assert.Equal(document, File.ReadAllBytes(Path.Combine(files, "test-invoice.pdf")));
            // Both rows must have a SentOn value.
            Assert.Equal(0, Convert.ToInt32(Sql("select count(*) from TORVOLORWhatsAppTableEntry where SentOn is null")));
        }

        [Fact]
        public void DnfSmsWritesAPendingSmsWithTheMessageCutTo100Characters()
        {
            // Distributor 6 has no mobile and 7 is only one day old, so only 5 should get an SMS.
            AddDistributor(5, "Asha Traders With A Long Registered Trading Name That Does Not Fit", 10, "asha@dist.example", "9990000005");
            AddDistributor(6, "Binod Agencies", 10, "binod@dist.example");
            AddDistributor(7, "Chetan Stores", 1, "chetan@dist.example", "9990000007");

            RunJob("DNF", "SMS");

            var sms = Assert.Single(Pending("PendingSMS", "SMS"));
            Assert.Equal("5", sms["SMSID"].InnerText);
            Assert.Equal("9990000005", sms["MOBILE"].InnerText);
            // The message is cut to its first 100 characters, and the sign-off is added after the
            // cut.
            Assert.Equal(("Dear Asha Traders With A Long Registered Trading Name That Does Not Fit, your data has not been uploaded").Substring(0, 100) + " - BriviBex", sms["MSG"].InnerText);
            Assert.Equal("TRUE", sms["PENDINGFLAG"].InnerText);
        }

        [Fact]
        public void DnfTelegramWritesAPendingTelegramMessageWithTokenAndChat()
        {
            // Only distributor 5 has a chat id; distributor 6 has a mobile but no chat, so it gets
            // no Telegram message.
            AddDistributor(5, "Asha Traders", 10, "asha@dist.example", "9990000005", "555001");
            AddDistributor(6, "Binod Agencies", 10, "binod@dist.example", "9990000006");

            RunJob("DNF", "TELEGRAM");

            var message = Assert.Single(Pending("PendingTelegram", "TELEGRAMMSG"));
            Assert.Equal("555001", message["CHATID"].InnerText);
            Assert.Equal("123456:BriviBexBotToken", message["TOKENID"].InnerText);
            Assert.Equal("Dear Asha Traders, your data has not been uploaded since " + DateTime.Today.AddDays(-10).ToString("dd/MMM/yyyy") + ". Please upload it today. - BriviBex",
                message["MESSAGE"].InnerText);
        }
    }
}
