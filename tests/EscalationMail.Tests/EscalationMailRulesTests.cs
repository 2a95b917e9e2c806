/*
 * Unit tests on two helpers of the main form that need no database. One turns the tracker's JSON
 * reply fragment into a DataTable. The other makes a URL-escaped encrypted token, which a local
 * TripleDES decryptor turns back into the input.
 */
using System;
using System.Linq;
using Xunit;

namespace EscalationMail.Tests
{
    public class EscalationMailRulesTests
    {
        [Fact]
        public void JsonStringToDataTableReadsTheTrackerRowsInColumnOrder()
        {
            // the tracker's reply as the DNF API job passes it on: after the first '[', less the last two characters
            string reply = "{\"TicketId\":\"DNF_1\",\"IssueId\":\"101\",\"Remark\":\"Open, waiting\",\"Summary\":\"No data\"},"
                + "{\"TicketId\":\"DNF_2\",\"IssueId\":\"102\",\"Remark\":\"Closed\",\"Summary\":\"Uploaded\"}";

            var table = new BriviBex.EscalationMail(new string[0]).JsonStringToDataTable(reply);

            // Column names come from the first object's keys, and the comma inside "Open, waiting"
            // must stay part of the value.
            Assert.Equal(new[] { "TicketId", "IssueId", "Remark", "Summary" }, table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { "DNF_1", "101", "Open, waiting", "No data" }, table.Rows[0].ItemArray);
            Assert.Equal(new object[] { "DNF_2", "102", "Closed", "Uploaded" }, table.Rows[1].ItemArray);
        }

        [Fact]
        public void EncryptGivesAStableUrlSafeTokenPerInput()
        {
            string approve = BriviBex.EscalationMail.Encrypt("Approve_12_ERP5", true);

            Assert.Equal(approve, BriviBex.EscalationMail.Encrypt("Approve_12_ERP5", true));
            Assert.NotEqual(approve, BriviBex.EscalationMail.Encrypt("Reject_12_ERP5", true));
            // The token holds no '+', '/' or '=', so it can go into a mailto subject as it is.
            Assert.DoesNotContain(approve, c => "+/=".IndexOf(c) >= 0);
            // Unescaping the token must give the base64 of the ciphertext.
            Assert.Equal("Approve_12_ERP5", Decrypt(Uri.UnescapeDataString(approve)));
        }

        static string Decrypt(string base64)
        {
            // The key is the MD5 hash of the SecurityKey app setting, used as the TripleDES key in
            // ECB mode with the provider's default padding.
            byte[] key = new System.Security.Cryptography.MD5CryptoServiceProvider().ComputeHash(System.Text.Encoding.UTF8.GetBytes(System.Configuration.ConfigurationManager.AppSettings["SecurityKey"]));
            var tdes = new System.Security.Cryptography.TripleDESCryptoServiceProvider { Key = key, Mode = System.Security.Cryptography.CipherMode.ECB };
            byte[] data = Convert.FromBase64String(base64);
            return System.Text.Encoding.UTF8.GetString(tdes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
        }
    }
}
