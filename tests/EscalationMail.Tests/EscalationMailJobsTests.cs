/*
 * Runs the DNF and DNU mail jobs on seeded distributors and checks the XML mail files in the
 * pending mail folder and the rows added to MailRuleLog. The tests cover single and grouped mails,
 * logging in place of mailing, the CC reset between rule groups, a missing template and the DNU
 * details CSV.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace EscalationMail.Tests
{
    public class EscalationMailJobsTests : JobTest
    {
        [Fact]
        public void DnfMailWritesDistributorMailsAndOneGroupedManufacturerMailWithDetails()
        {
            AddDistributor(5, "Asha Traders", 10, "asha@dist.example");
            AddDistributor(6, "Binod Agencies", 6, "binod@dist.example");
            AddDistributor(7, "Chetan Stores", 1, "chetan@dist.example");

            // With 10, 6 and 1 days since import, distributors 5 and 6 are expected to be mailed,
            // and 7, at one day, is left out of every mail.
            RunJob("DNF", "MAIL");

            var mails = Pending("PendingMail", "Mail");
            Assert.Equal(new[] { "asha@dist.example", "binod@dist.example", "sales.manager@brivibex.example" }, mails.Select(m => m["MailTo"].InnerText).OrderBy(t => t));
            var asha = mails.Single(m => m["MailTo"].InnerText == "asha@dist.example");
            Assert.Contains("Dear Asha Traders", asha["MailBody"].InnerText);
            Assert.Contains("Last import: " + DateTime.Today.AddDays(-10).ToString("dd/MMM/yyyy"), asha["MailBody"].InnerText);
            Assert.Equal("cc.asha@dist.example", asha["MailCC"].InnerText);
            var manager = mails.Single(m => m["MailTo"].InnerText == "sales.manager@brivibex.example");
            // The grouped manager mail joins the CC addresses of the mailed distributors with
            // commas, in distributor order.
            Assert.Equal("cc.asha@dist.example,cc.binod@dist.example", manager["MailCC"].InnerText);
            Assert.Contains("{{td}}ERP5{{/td}}{{td}}Asha Traders", manager["MailBody"].InnerText);
            Assert.Contains("{{td}}ERP6{{/td}}{{td}}Binod Agencies", manager["MailBody"].InnerText);
            Assert.DoesNotContain("Chetan", manager["MailBody"].InnerText);
            var log = Query("select DistributorId, ActionBy from MailRuleLog order by Id");
            // Each distributor mail logs one DISTRIBUTOR row, and the grouped mail logs one
            // MANUFACTURER row under the group's last distributor, so that row holds the highest
            // id.
            Assert.Equal(new[] { "5 DISTRIBUTOR", "6 DISTRIBUTOR", "6 MANUFACTURER" }, log.Rows.Cast<System.Data.DataRow>().Select(r => r[0] + " " + r[1]));
            // The manager mail id is DNF_ followed by that highest log id.
            Assert.Equal("DNF_" + Sql("select max(Id) from MailRuleLog"), manager["ID"].InnerText);
        }

        [Fact]
        public void DnfMailLogsAMissingTemplateOrEMailInsteadOfMailing()
        {
            AddDistributor(5, "Asha Traders", 10, null);
            // With no e-mail id and no rule-2 template, nothing is written, but one log row is
            // still expected.
            File.Delete(Path.Combine(Folder, "MailBodyFormat", "MailBodyEscalation_2.txt"));

            RunJob("DNF", "MAIL");

            Assert.Empty(Pending("PendingMail", "Mail"));
            Assert.Equal(1, Convert.ToInt32(Sql("select count(*) from MailRuleLog")));
        }

        [Fact]
        public void DnfMailClearsTheCcListOfAGroupWithoutEMailIdsBeforeTheNextGroup()
        {
            // A second manufacturer rule with no e-mail ids forms another group. The manager mail
            // must keep only the first group's CC, so the collected CC list has to be cleared
            // between groups.
            Sql("insert into MailRuleMaster (Id, Category, Activity, RuleLevel, RuleLagDays, ActionBy, EMailIds, CCEmailId, ToName) values (10, 'DNF', 'MAIL', 2, 3, 'MANUFACTURER', NULL, NULL, 'Area Manager')");
            try
            {
                File.Copy(Path.Combine(Folder, "MailBodyFormat", "MailBodyEscalation_2.txt"), Path.Combine(Folder, "MailBodyFormat", "MailBodyEscalation_10.txt"));
                AddDistributor(5, "Asha Traders", 10, "asha@dist.example");
                AddDistributor(8, "Dipa Stores", 4, "dipa@dist.example");

                RunJob("DNF", "MAIL");

                var manager = Pending("PendingMail", "Mail").Single(m => m["MailTo"].InnerText == "sales.manager@brivibex.example");
                Assert.Equal("cc.asha@dist.example", manager["MailCC"].InnerText);
            }
            finally
            {
                // Removed in finally because the base constructor does not clear MailRuleMaster,
                // so later tests would otherwise see the extra rule.
                Sql("delete from MailRuleMaster where Id = 10");
            }
        }

        [Fact]
        public void DnfMailEndsByItselfWhenTheDistributorTemplateIsMissing()
        {
            AddDistributor(5, "Asha Traders", 10, "asha@dist.example");
            File.Delete(Path.Combine(Folder, "MailBodyFormat", "MailBodyEscalation.txt"));

            // True means the job closed its own window before the 60-second timer fired, even
            // without the distributor template.
            Assert.True(RunJob("DNF", "MAIL"));
            Assert.Empty(Pending("PendingMail", "Mail"));
        }

        [Fact]
        public void DnuMailWritesAMailAndTheDistributorDetailsCsv()
        {
            AddDistributor(5, "Asha Traders", 10, "asha@dist.example");
            AddDistributor(7, "Chetan Stores", 1, "chetan@dist.example");

            RunJob("DNU", "MAIL");

            var mail = Assert.Single(Pending("PendingMail", "Mail"));
            Assert.Equal("asha@dist.example", mail["MailTo"].InnerText);
            Assert.Contains("not been uploaded for 10 days", mail["MailBody"].InnerText);
            Assert.Contains("{{td}}ERP5{{/td}}", mail["MailBody"].InnerText);
            string csv = Path.Combine(Folder, "Import", "Log", "EscalationMailLog", "DistributorDetails_" + DateTime.Today.ToString("yyyyMMdd") + ".csv");
            var lines = File.ReadAllLines(csv);
            Assert.Equal("Distributor,ERP Code,Division Name,RuleLagDays,LagDays,LastImportDate,EmailIds", lines[0]);
            // RuleLagDays is 3 and LagDays is 10 for distributor 5. The file has two lines in all,
            // as distributor 7 is not listed.
            Assert.StartsWith("Asha Traders,ERP5,Foods,3,10,", lines[1]);
            Assert.Equal(2, lines.Length);
        }
    }
}
