/*
 * Checks the DNF API job in two runs. The first run stores one active issue, with no issue id, for
 * the distributor ten days past its last import. The second run fills in the tracker's issue id,
 * remark and summary on the same ticket number.
 */
using System;
using System.Linq;
using Xunit;

namespace EscalationMail.Tests
{
    public class DnfApiTests : JobTest
    {
        [Fact]
        public void DnfApiOpensTrackerIssuesThenTakesTheTrackerAnswerBack()
        {
            // the tracker stand-in keeps the issues of earlier runs: a client alias of this run's own
            Sql("update settings set name = ? where id = 'COMPANYALIAS'", "TEST" + Guid.NewGuid().ToString("N").Substring(0, 8));
            AddDistributor(5, "Asha Traders", 10, "asha@dist.example");
            AddDistributor(6, "Binod Agencies", 1, "binod@dist.example");

            RunJob("DNF", "API");

            var issues = Query("select DistributorERPCode, TicketNo, IsActive, IssueId, TrackerRemark, Summary from DNFIssues");
            // On a Sunday no issue is expected, and the test stops here.
            if (DateTime.Today.DayOfWeek == DayOfWeek.Sunday)
            {
                Assert.Equal(0, issues.Rows.Count);
                return;
            }
            // Distributor 6, one day past its import, must not get an issue.
            var opened = Assert.Single(issues.Rows.Cast<System.Data.DataRow>());
            Assert.Equal("ERP5", opened["DistributorERPCode"]);
            Assert.Equal("true", opened["IsActive"]);
            Assert.Equal(DBNull.Value, opened["IssueId"]);

            RunJob("DNF", "API");

            var updated = Assert.Single(Query("select TicketNo, IssueId, TrackerRemark, Summary from DNFIssues").Rows.Cast<System.Data.DataRow>());
            // The second run updates the stored row instead of adding one, so the ticket number
            // stays the same.
            Assert.Equal(opened["TicketNo"], updated["TicketNo"]);
            Assert.True(int.Parse((string)updated["IssueId"]) > 1000);
            Assert.Equal("No data received since " + DateTime.Today.AddDays(-10).ToString("dd/MMM/yyyy"), updated["TrackerRemark"]);
            Assert.Equal("DNF ERP5 Foods (EscalationMail)", updated["Summary"]);
        }
    }
}
