/*
 * Base class for the job tests. Each instance makes its own temporary folder with the pending
 * mailer folders and a copy of the templates, points the path settings at it and empties the job
 * tables. Tests seed rows with Sql and AddDistributor, run a job with RunJob and read the results
 * through Pending, Query and Sql. Parallel runs are turned off because every test shares one
 * database and its settings rows.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using BriviBex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EscalationMail.Tests
{
    // Runs jobs as Program does, against the BriviBexTest database (through the SQL Server stand-in)
    // with the settings rows pointed at a temporary folder.
    public abstract class JobTest : IDisposable
    {
        protected static readonly string Root = FindRoot();
        /// <summary>
        /// Deleted with its contents in Dispose.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "EscalationMailTest_" + Guid.NewGuid().ToString("N"));
        protected string Mailer => Path.Combine(Folder, "Mailer");

        protected JobTest()
        {
            foreach (string pending in new[] { "PendingMail", "PendingSMS", "PendingTelegram", "PendingWhatsApp" })
                Directory.CreateDirectory(Path.Combine(Mailer, pending));
            Directory.CreateDirectory(Path.Combine(Folder, "MailBodyFormat"));
            foreach (string file in Directory.GetFiles(Path.Combine(Root, "MailBodyFormat")))
                File.Copy(file, Path.Combine(Folder, "MailBodyFormat", Path.GetFileName(file)));
            Sql("update settings set name = ? where id = 'SAPLMAILERPATH'", Mailer + "/");
            Sql("update settings set name = ? where id = 'MailBodyFormatPath'", Path.Combine(Folder, "MailBodyFormat"));
            Sql("update settings set name = ? where id = 'MailUploadedData'", Folder + "/Uploaded/");
            Sql("update settings set name = ? where id = 'IMPORTPATH'", Folder + "/Import/");
            // MailRuleMaster is not cleared, so a test that adds a rule must delete it itself.
            Sql("delete from Distributor");
            Sql("delete from MailRuleLog");
            Sql("delete from TORVOLORMailerTableEntry");
            Sql("delete from TORVOLORWhatsAppTableEntry");
            Sql("delete from DistributorItem");
            Sql("delete from DistributorSales");
            Sql("delete from DistributorSalesValidationMailStatus");
            Sql("delete from ReminderMailDetails");
            Sql("delete from DNFIssues");
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        static string FindRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // TrimEnd drops a trailing slash so that GetDirectoryName returns the parent rather
            // than the same folder.
            while (!File.Exists(Path.Combine(folder, "db", "BriviBex.sql")))
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return folder;
        }

        protected static object Sql(string sql, params object[] values)
        {
            using (var connection = new OdbcConnection(ConfigurationManager.AppSettings["ConnectionString"]))
            {
                connection.Open();
                var command = new OdbcCommand(sql, connection);
                // ODBC binds parameters by position to the ? marks, so the repeated name @p does
                // no harm. A null value becomes DBNull.
                foreach (object value in values)
                    command.Parameters.AddWithValue("@p", value ?? DBNull.Value);
                // Returns the first column of the first row, or null if there is no row.
                return command.ExecuteScalar();
            }
        }

        protected static DataTable Query(string sql)
        {
            var table = new DataTable();
            new OdbcDataAdapter(sql, ConfigurationManager.AppSettings["ConnectionString"]).Fill(table);
            return table;
        }

        // Distributor whose last import was daysAgo days ago
        protected static void AddDistributor(int id, string name, int daysAgo, string email, string mobile = null, string chatId = null)
        {
            // For example, id 5 with daysAgo 10 gives ERP5, a CC of "cc." plus the e-mail, an
            // import date ten days back and an invoice date eleven days back. A null e-mail leaves
            // the CC null too.
            Sql("insert into Distributor (DistributorId, ERPCode, DistributorName, DivisionName, EMailIds, CCEmailId, Mobile, TelegramChatId, LastImportDate, LastInvoiceDate) "
                + "values (?, ?, ?, 'Foods', ?, ?, ?, ?, ?, ?)", id, "ERP" + id, name, email, email == null ? null : "cc." + email, mobile, chatId,
                DateTime.Today.AddDays(-daysAgo).ToString("yyyy-MM-dd"), DateTime.Today.AddDays(-daysAgo - 1).ToString("yyyy-MM-dd"));
        }

        // As Program.Main does; true when the job ended by itself, else a timer closes its window
        protected static bool RunJob(params string[] args)
        {
            var form = new BriviBex.EscalationMail(args);
            // Tick runs on the form's message loop. After 60 seconds it records that the job did
            // not end and closes the form, which lets Application.Run return.
            var timer = new Timer { Interval = 60000 };
            bool ended = true;
            timer.Tick += (sender, e) => { ended = false; form.Close(); };
            timer.Start();
            Application.Run(form);
            timer.Dispose();
            return ended;
        }

        protected XmlElement[] Pending(string folder, string node)
        {
            // Files are taken in name order, and each gives the named element under the document
            // root.
            return Directory.GetFiles(Path.Combine(Mailer, folder)).OrderBy(f => f).Select(file =>
            {
                var document = new XmlDocument();
                document.Load(file);
                return (XmlElement)document.DocumentElement.SelectSingleNode(node);
            }).ToArray();
        }
    }
}
