/*
 * Tests the unmapped item and sales validation mail jobs, whose mails attach an Excel workbook
 * that is read back here with MiniExcel. The sales test runs three times over one status row. It
 * expects a first mail, then a reminder once the row is two days old. At three days, run in a
 * separate process with ExeRunningFor set to FILEUPLOAD, it expects only the queued upload mail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MiniExcelLibs;
using Xunit;

namespace EscalationMail.Tests
{
    public class ExcelJobsTests : JobTest
    {
        /// <summary>
        /// The header row comes first, and null cells turn into empty strings through
        /// Convert.ToString.
        /// </summary>
        static string[][] Sheet(string path)
        {
            return MiniExcel.Query(path).Cast<IDictionary<string, object>>().Select(row => row.Values.Select(v => Convert.ToString(v)).ToArray()).ToArray();
        }

        // Runs the program in its own process, with one setting of its config changed as a user would
        void RunProgramWithSetting(string key, string value, params string[] args)
        {
            // Copies the binaries to their own folder so the program reads an edited config beside
            // the exe without changing the test host's config.
            string app = Path.Combine(Folder, "app");
            Directory.CreateDirectory(app);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe")))
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            var config = new System.Xml.XmlDocument();
            // Starts from the host's config so the other settings match in-process runs. If no add
            // element has the key, the cast yields null and SetAttribute throws.
            config.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            ((System.Xml.XmlElement)config.SelectSingleNode("//appSettings/add[@key='" + key + "']")).SetAttribute("value", value);
            config.Save(Path.Combine(app, "EscalationMail.exe.config"));
            // Fails the test if the mono process is still running after 60 seconds.
            using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "EscalationMail.exe " + string.Join(" ", args)) { WorkingDirectory = app, UseShellExecute = false }))
                Assert.True(process.WaitForExit(60000));
        }

        [Fact]
        public void UnmappedItemMailAttachesAWorkbookPerRecipientAndOnlyLogsDistributorsWithoutEMail()
        {
            AddDistributor(5, "Asha Traders", 1, "asha@dist.example");
            AddDistributor(6, "Binod Agencies", 1, null);
            // Each tuple is distributor, item code, product code and days since insert. A-300 has
            // a product code, A-400 is two days old, and B-100 belongs to distributor 6, who has
            // no e-mail id.
            foreach (var item in new[] { (5, "A-100", (string)null, 20), (5, "A-200", null, 9), (5, "A-300", "P-1", 30), (5, "A-400", null, 2), (6, "B-100", null, 15) })
                Sql("insert into DistributorItem (DistributorId, ItemCode, ItemName, ProductCode, InsertedDate) values (?, ?, 'Item', ?, ?)",
                    item.Item1, item.Item2, item.Item3, DateTime.Today.AddDays(-item.Item4).ToString("yyyy-MM-dd"));

            RunJob("UNMAPPEDITEM", "MAIL");

            var mail = Assert.Single(Pending("PendingMail", "Mail"));
            Assert.Equal("asha@dist.example", mail["MailTo"].InnerText);
            Assert.Contains("Distributors: Asha Traders, ", mail["MailBody"].InnerText);
            Assert.Contains("more than 7 days", mail["MailBody"].InnerText);
            // Slashes replace backslashes so the path can be compared with the temp folder.
            string workbook = mail["MailAttachmentsPath"].InnerText.Replace('\\', '/');
            Assert.StartsWith(Folder + "/Uploaded/UnmappedItemExcel/UnmappedItem_Asha Traders_", workbook);
            var rows = Sheet(workbook);
            Assert.Equal(new[] { "DistributorCode", "ItemCode", "ItemName", "Distributor", "UnmappedSince", "DaysUnmapped" }, rows[0]);
            // Empty rows are skipped. Only A-100 and A-200, older than seven days and without a
            // product code, are listed.
            Assert.Equal(new[] { "A-100", "A-200" }, rows.Skip(1).Where(r => r[0] != "").Select(r => r[1]));
            Assert.Equal("20", rows[1][5]);
        }

        [Fact]
        public void SalesValidationMailSendsFirstMailsThenRemindersOrTheFileUploadMails()
        {
            AddDistributor(5, "Asha Traders", 1, "asha@dist.example");
            // from is day 1 of the previous month, and to is the day before day 1 of this month,
            // so the period is exactly last month.
            DateTime from = DateTime.Today.AddDays(1 - DateTime.Today.Day).AddMonths(-1), to = from.AddMonths(1).AddDays(-1);
            Sql("insert into DistributorSales (DistributorId, InvoiceNo, InvoiceDate, ItemCode, ItemName, Quantity, Amount) values (5, 'INV-1', ?, 'A-100', 'Rice', 10, 4500.5)", from.AddDays(3).ToString("yyyy-MM-dd"));
            // INV-2 is dated a month past the period, so only INV-1 may reach the workbook.
            Sql("insert into DistributorSales (DistributorId, InvoiceNo, InvoiceDate, ItemCode, ItemName, Quantity, Amount) values (5, 'INV-2', ?, 'A-200', 'Oil', 2, 300)", to.AddMonths(1).ToString("yyyy-MM-dd"));
            string period = from.ToString("ddMMMyyyy") + "_" + to.ToString("ddMMMyyyy");

            RunJob("SALESVALIDATION", "MAIL");

            var first = Assert.Single(Pending("PendingMail", "Mail"));
            Assert.Equal("Secondary_ERP5_" + period, first["MailSubjet"].InnerText);
            // The status row keeps the distributor id zero-padded to 15 characters.
            string id = Sql("select Id from DistributorSalesValidationMailStatus where DistributorId = '000000000000005'").ToString();
            string body = first["MailBody"].InnerText;
            Assert.Contains("from " + from.ToString("dd/MMM/yyyy") + " to " + to.ToString("dd/MMM/yyyy"), body);
            // Each link's subject carries the encrypted action, status row id and ERP code.
            Assert.Contains("subject=Secondary Approved - ERP5 (" + period + ") (" + BriviBex.EscalationMail.Encrypt("Approve_" + id + "_ERP5", true) + ")", body);
            Assert.Contains("subject=Secondary Rejected - ERP5 (" + period + ") (" + BriviBex.EscalationMail.Encrypt("Reject_" + id + "_ERP5", true) + ")", body);
            Assert.Equal(body, Sql("select MailBody from DistributorSalesValidationMailStatus where Id = ?", id));
            var rows = Sheet(first["MailAttachmentsPath"].InnerText.Replace('\\', '/'));
            Assert.Equal(new[] { "InvoiceNo", "InvoiceDate", "ItemCode", "ItemName", "Quantity", "Amount" }, rows[0]);
            // The invoice date column is left out of the comparison.
            Assert.Equal(new[] { "INV-1", "A-100", "Rice", "10", "4500.5" }, rows[1].Where((v, i) => i != 1));
            Assert.All(rows.Skip(2), r => Assert.All(r, v => Assert.Equal("", v)));

            // With the row two days old, the next run is expected to send reminder 1 instead of a
            // new first mail.
            Sql("update DistributorSalesValidationMailStatus set InsertedDate = ?", DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd"));
            // Earlier mail files are cleared so Assert.Single sees only this run's mail.
            foreach (string file in Directory.GetFiles(Path.Combine(Mailer, "PendingMail")))
                File.Delete(file);
            RunJob("SALESVALIDATION", "MAIL");

            var reminder = Assert.Single(Pending("PendingMail", "Mail"));
            Assert.Equal("REMINDER 1: Secondary_ERP5_" + period, reminder["MailSubjet"].InnerText);
            Assert.Contains("secondary sales of " + from.ToString("dd/MMM/yyyy") + " to " + to.ToString("dd/MMM/yyyy"), reminder["MailBody"].InnerText);
            Assert.Equal(reminder["MailBody"].InnerText, Sql("select MailBody from ReminderMailDetails where ValidationMailMasterId = ?", id));

            Sql("insert into TORVOLORMailerTableEntry (MailSubjet, MailBody, MailTo) values ('File uploaded: ERP5', 'Uploaded', 'asha@dist.example')");
            // At three days and with the upload job selected, the queued upload mail is expected
            // to be the only output, with its pending flag cleared.
            Sql("update DistributorSalesValidationMailStatus set InsertedDate = ?", DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd"));
            foreach (string file in Directory.GetFiles(Path.Combine(Mailer, "PendingMail")))
                File.Delete(file);
            RunProgramWithSetting("ExeRunningFor", "FILEUPLOAD", "SALESVALIDATION", "MAIL");

            Assert.Equal("File uploaded: ERP5", Assert.Single(Pending("PendingMail", "Mail"))["MailSubjet"].InnerText);
            Assert.Equal("False", Sql("select PendingFlag from TORVOLORMailerTableEntry"));
        }
    }
}
