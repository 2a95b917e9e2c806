/*
 * A batch job hosted in a form. At load it reads settings, picks a branch from the category and
 * activity given at construction, runs stored procedures over one shared ODBC connection, and
 * turns each result row into a queued outbound message file or an HTTP call. It then exits the
 * application. Instance fields filled during load (mailer folder, template folder, sender,
 * subjects, date format) are read later by the writer helpers, so those helpers only work after
 * the settings step has run. Mail rows go through WriteToPendingXML into insertXmlNode, which
 * writes an XML file into a raw folder and then moves it into the pending folder. Excel
 * attachments are built through COM interop, and every step appends to a dated log file next to
 * the executable.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.SqlClient;
using Excel= Microsoft.Office.Interop.Excel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Net;
using System.Linq;
using Newtonsoft.Json;

namespace BriviBex
{
    public partial class EscalationMail : Form 
    {
        public class classJsonClientDate
        {
            public string ClientAlias { set; get; }
            public string CreationDate { set; get; }
        }

        /// <summary>
        /// Payload item for the bulk issue call in the DNF/API branch. A List of these is
        /// serialized with JsonConvert, so the property names become the JSON keys, and renaming a
        /// property changes what the receiving endpoint gets.
        /// </summary>
        public class classJsonIssue
        {
            public string ClientAlias { set; get; }
            public string DistributorERPCode { set; get; }
            public string TicketNo { set; get; }
            public string Division { set; get; }
            public string Remark { set; get; }
            public string RequestFrom { set; get; }
            public string CreatedBy { set; get; }
            public string Category { set; get; }
        }

        //Log
        private string logFilePath = "";
        /// <summary>
        /// The name is fixed once, when the form is constructed, from the day the process started.
        /// A run that passes midnight keeps appending to the first day's file, because WriteToLog
        /// always uses this field.
        /// </summary>
        private string logFile = "EscalationMailsLog_" + DateTime.Now.Date.ToString("yyyyMMdd") + ".txt";

        //XML Folder
        String TORVOLORMailerPath = "";
        /// <summary>
        /// Folder holding the mail body template text files, read from the settings table at load.
        /// File names are joined to it with an explicit backslash.
        /// </summary>
        String MailBodyFormatPath = "";
        /// <summary>
        /// Name of the template file for the row being processed. It is reassigned for every row or
        /// rule before use, so it carries no value between iterations that matters.
        /// </summary>
        String strMailBodyFile = "";
        String strEmailSubjectDNF = "";
        String strMailFrom = "";
        /// <summary>
        /// Base folder for generated Excel attachments, from the settings table. The UNMAPPEDITEM
        /// and SALESVALIDATION branches append a subfolder name straight onto this field, so the
        /// stored value must end with a path separator.
        /// </summary>
        String strMailUploadData = "";
        String strEmailSubjectUnmappedItem = "";
        /// <summary>
        /// Client alias from the COMPANYALIAS setting. It goes into the issue-details URL query and
        /// into every issue posted by the API branch.
        /// </summary>
        String strClientAlias = "";

        /// <summary>
        /// Upper-cased first command-line argument. Load compares it against DNF, UNMAPPEDITEM,
        /// FILEUPLOAD, DNU and SALESVALIDATION to pick the one branch to run.
        /// </summary>
        string strStaticCategory = string.Empty;
        /// <summary>
        /// Upper-cased second argument (MAIL, SMS, TELEGRAM, API, WHATSAPP). Within a category it
        /// chooses the delivery path. When it is empty or unknown, no activity branch runs and the
        /// job only reads settings and exits.
        /// </summary>
        string strActivity = string.Empty;
        /// <summary>
        /// Shared helper used by the SMS and Telegram writers to append their pending entries.
        /// </summary>
        ImportXmlData importXMLData = new ImportXmlData();
        String strDateFormat = "dd/MMM/yyyy";
        /// <summary>
        /// Text appended after a space to every SMS and Telegram message, after that message is cut
        /// to 100 characters.
        /// </summary>
        String strSMSInfoMessage = string.Empty;
        String strDistributorList = string.Empty;
        /// <summary>
        /// SqlClient connection string, separate from the ODBC ConnectionString. Only the DNF/API
        /// branch uses it, to send a table-valued parameter.
        /// </summary>
        String SqlConnectionString = string.Empty;
        /// <summary>
        /// From the ExeRunningFor setting. In SALESVALIDATION/MAIL, the value FILEUPLOAD switches
        /// the branch to queuing pre-built mails instead of creating validation mails.
        /// </summary>
        String strExeRunningFor = string.Empty;
        
        /// <summary>
        /// Class-level query text. Most branches declare a local strQuery that hides it, so
        /// assignments inside those blocks do not reach this field.
        /// </summary>
        String strQuery = String.Empty;
        /// <summary>
        /// Format used to send InsertedDate to MailRuleLog as text, for example a value shaped like
        /// yyyy-MM-dd HH:mm:ss with 24-hour time.
        /// </summary>
        String strDateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        /// <summary>
        /// Identity of the latest MailRuleLog row. It is appended to the category to form the
        /// pending mail ID, for example DNF_ followed by the id, so each mail entry can be traced
        /// back to its log row.
        /// </summary>
        String strPrimaryColValue = String.Empty;

        public class classJsonDNFTracker
        {
            public string TicketId { set; get; }
            public string IssueId { set; get; }
            public string Remark { set; get; }
            public string Summary { set; get; }
        }

        //Constructor
        public EscalationMail(string[] args)
        {
            // InitializeComponent wires the Load event to EscalationMail_Load, so all the work
            // starts when the form is shown rather than in this constructor.
            InitializeComponent();
            // With one argument, only the category is set and the activity stays empty. No
            // activity branch matches that, so the run only reads settings.
            if (args.Length > 0)
            {
                strStaticCategory = args[0].ToUpper();
                if (args.Length > 1)
                    strActivity = args[1].ToUpper();
            }
            else
            {
                // With no arguments the category is "FileUpload" in mixed case. Every comparison
                // upper-cases it first, so it still selects the FILEUPLOAD branch with the
                // WHATSAPP activity.
                strStaticCategory = "FileUpload";
                strActivity = "WHATSAPP";
            }
        }

        /// <summary>
        /// Runs the whole job on one ODBC connection that is opened once and closed in finally. Any
        /// exception not caught inside a branch ends up in the outer catch: it is logged and the
        /// application exits, so one bad row stops every row after it. Both the normal path and the
        /// error path call Application.Exit, so the form never stays open.
        /// </summary>
        private void EscalationMail_Load(object sender, EventArgs e)
        {
            // The connection string comes from the ConnectionString app setting. This same
            // connection is reused by every query in every branch below.
            OdbcConnection sqlcon = new OdbcConnection(ConfigurationSettings.AppSettings["ConnectionString"]);
            try
            {
                WriteToLog("Page_load Event", "Application Started for "+ strStaticCategory);
                SqlConnectionString = ConfigurationSettings.AppSettings["SqlConnectionString"];
                WriteToLog("Page_load Event", "Before OdbcConnection open ");
                // The connection must be open before the settings queries below, because each of
                // them runs on it through ExecuteScalar.
                sqlcon.Open();
                WriteToLog("Page_load Event", "After OdbcConnection open ");
                strEmailSubjectDNF = ConfigurationSettings.AppSettings["EMailSubjectDNF"];
                // The date in the subject uses the fixed dd/MMM/yyyy pattern, not the configurable
                // DateFormat, so changing DateFormat leaves subjects unchanged.
                strEmailSubjectDNF = strEmailSubjectDNF.Replace("@Date", DateTime.Today.ToString("dd/MMM/yyyy"));
                strEmailSubjectUnmappedItem = ConfigurationSettings.AppSettings["EMailSubjectUnmappedItem"];
                strEmailSubjectUnmappedItem = strEmailSubjectUnmappedItem.Replace("@Date", DateTime.Today.ToString("dd/MMM/yyyy"));
                strDateFormat = ConfigurationSettings.AppSettings["DateFormat"];
                strExeRunningFor = ConfigurationSettings.AppSettings["ExeRunningFor"];
                strSMSInfoMessage = ConfigurationSettings.AppSettings["SMSMessage"];

                // ExecuteScalar returns null when the settings row does not exist, and calling
                // ToString on null throws. The outer catch then ends the run, so the five settings
                // ids read here must all exist.
                OdbcCommand Sqlcmd = new OdbcCommand("select name from settings where id='SAPLMAILERPATH'", sqlcon);
                TORVOLORMailerPath = Sqlcmd.ExecuteScalar().ToString();

                Sqlcmd = new OdbcCommand("select name from settings where id='MailBodyFormatPath'", sqlcon);
                MailBodyFormatPath = Sqlcmd.ExecuteScalar().ToString();

                Sqlcmd = new OdbcCommand("select name from settings where id='MAILFROM'", sqlcon);
                strMailFrom = Sqlcmd.ExecuteScalar().ToString();

                Sqlcmd = new OdbcCommand("select name from settings where id='MailUploadedData'", sqlcon);
                strMailUploadData = Sqlcmd.ExecuteScalar().ToString();

                Sqlcmd = new OdbcCommand("select name from settings where id='COMPANYALIAS'", sqlcon);
                strClientAlias = Sqlcmd.ExecuteScalar().ToString();

                // DNF branch. MAIL builds escalation mails, SMS and TELEGRAM queue short messages,
                // and API syncs issue status and creates issues over HTTP.
                if (strStaticCategory.ToUpper().Equals("DNF"))
                {
                    if (strActivity.ToUpper().Equals("MAIL"))
                    {
                        DataSet ds = new DataSet();
                        // The procedure gets a fixed argument. Rows are expected to include
                        // EMailIds, RuleLevel, ActionBy, RuleId, RuleLagDays, ToName,
                        // LastImportDate, LastInvoiceDate, DistributorId and CCEmailId.
                        string strQuery = "exec prDistributorEscalationMail '1:000000000000001'";
                        OdbcDataAdapter da = new OdbcDataAdapter(strQuery, sqlcon);
                        // A CommandTimeout of zero removes the limit, so a slow procedure blocks
                        // the job instead of failing it.
                        da.SelectCommand.CommandTimeout = 0;
                        da.Fill(ds);

                        DataTable dt = new DataTable();
                        // If the procedure returns no result set, dt stays an empty table and the
                        // loop below sends nothing.
                        if (ds.Tables.Count > 0)
                        {
                            dt = ds.Tables[0];
                        }

                        // These three values carry state across loop iterations so that
                        // consecutive non-distributor rows with the same recipients and rule level
                        // are merged into one mail. The merge relies on the procedure returning
                        // rows with equal keys next to each other.
                        string strNextEMailIdsLevel = "";
                        string getDetailsDistIds = "";
                        string strMfgEmailIds = string.Empty;
                        if (dt.Rows.Count > 0)
                        {
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                string strMailBody = "";
                                // Each row looks at the key (EMailIds-RuleLevel) of the row after
                                // it. For keys A-1, A-1, B-2: row 0 matches the next key and only
                                // accumulates; row 1 differs from the next key, so it sends one
                                // mail covering both distributors; row 2 is last, gets an empty
                                // next key, and sends alone.
                                if (i == dt.Rows.Count - 1)
                                    strNextEMailIdsLevel = "";
                                else
                                    strNextEMailIdsLevel = dt.Rows[i + 1]["EMailIds"].ToString() + "-" + dt.Rows[i + 1]["RuleLevel"].ToString();

                                // Rows addressed to the distributor get one mail each from the
                                // fixed MailBodyEscalation.txt template and never take part in
                                // grouping.
                                if (dt.Rows[i]["ActionBy"].ToString().ToUpper().Equals("DISTRIBUTOR"))
                                {
                                    // There is no existence check here. File.OpenText throws if
                                    // the template is absent, and the outer catch then stops the
                                    // run.
                                    using (StreamReader SR = File.OpenText(MailBodyFormatPath + @"\MailBodyEscalation.txt"))
                                    {
                                        strMailBody = SR.ReadToEnd();
                                        // Angle brackets become {{ and }}, and double quotes
                                        // become single quotes. The same conversion runs again
                                        // after substitution, so that substituted values are
                                        // converted as well.
                                        strMailBody = strMailBody.Replace("<", "{{").Replace(">", "}}").Replace("\"", "'");
                                    }
                                    strMailBody = strMailBody.Replace("@LagDays", dt.Rows[i]["RuleLagDays"].ToString());
                                    strMailBody = strMailBody.Replace("@Date", DateTime.Today.ToString("dd/MMM/yyyy"));
                                    strMailBody = strMailBody.Replace("@ToName", dt.Rows[i]["ToName"].ToString());
                                    // DateTime.Parse reads the column's string form. A DBNull
                                    // becomes an empty string and Parse throws, which ends the run
                                    // through the outer catch. LastImportDate uses the configured
                                    // format; LastInvoiceDate uses the fixed one.
                                    strMailBody = strMailBody.Replace("@LastImportDate", DateTime.Parse(dt.Rows[i]["LastImportDate"].ToString()).ToString(strDateFormat));
                                    strMailBody = strMailBody.Replace("@LastInvoiceDate", DateTime.Parse(dt.Rows[i]["LastInvoiceDate"].ToString()).ToString("dd/MMM/yyyy"));
                                    strMailBody = strMailBody.Replace("<", "{{").Replace(">", "}}").Replace("\"", "'");

                                    // The log row is written through its own connection before the
                                    // recipient check. So a MailRuleLog row exists even when no
                                    // mail is queued for that row.
                                    strPrimaryColValue = AddEntryInMailRuleLogTable(dt.Rows[i]["DistributorId"].ToString(), dt.Rows[i]["ActionBy"].ToString());

                                    // An empty EMailIds value only produces a log line; the CC
                                    // list alone never triggers a mail.
                                    if (!string.IsNullOrEmpty(dt.Rows[i]["EMailIds"].ToString()))
                                        WriteToPendingXML(strEmailSubjectDNF, strMailBody, dt.Rows[i]["EMailIds"].ToString(), dt.Rows[i]["CCEmailId"].ToString(), dt.Rows[i]["RuleLevel"].ToString(), "", "", strStaticCategory, strStaticCategory + "_" + strPrimaryColValue);
                                    else
                                        WriteToLog("EMailId Missing ", "For RuleLevel=" + dt.Rows[i]["RuleLevel"].ToString() + "For " + dt.Rows[i]["DistributorId"].ToString());
                                }
                                else
                                {
                                    // Other rows use a template chosen by rule, for example RuleId
                                    // 7 reads MailBodyEscalation_7.txt from the template folder.
                                    strMailBodyFile = "MailBodyEscalation_" + dt.Rows[i]["RuleId"].ToString() + ".txt";

                                    if (File.Exists(MailBodyFormatPath + @"\" + strMailBodyFile))
                                    {
                                        // A key that differs from the next row's key closes the
                                        // current group, so this row sends the combined mail.
                                        if (dt.Rows[i]["EMailIds"].ToString() + "-" + dt.Rows[i]["RuleLevel"].ToString() != strNextEMailIdsLevel)
                                        {
                                            string[] arrayCCEmailIds;
                                            // Earlier rows in the group appended their CC value
                                            // plus a comma, and this row adds its own. Splitting,
                                            // dropping empty pieces and keeping only
                                            // case-insensitive distinct values turns "p,q," + "P"
                                            // into "p,q", because Distinct keeps the first
                                            // spelling it sees.
                                            strMfgEmailIds += dt.Rows[i]["CCEmailId"].ToString();
                                            if (!string.IsNullOrEmpty(strMfgEmailIds))
                                            {
                                                arrayCCEmailIds = strMfgEmailIds.Split(',');
                                                arrayCCEmailIds = arrayCCEmailIds.Where(x => !string.IsNullOrEmpty(x)).ToArray();

                                                strMfgEmailIds = String.Join(",", arrayCCEmailIds.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
                                            }

                                            // Each id is wrapped in doubled single quotes and
                                            // followed by a comma. For ids 12 and 15 this gives
                                            // ''12'',''15'', and the detail call below strips the
                                            // final comma and wraps the rest in quotes, so the
                                            // procedure receives the text '12','15'.
                                            getDetailsDistIds = getDetailsDistIds + "''" + dt.Rows[i]["DistributorId"].ToString() + "'',";

                                            using (StreamReader SR = File.OpenText(MailBodyFormatPath + @"\" + strMailBodyFile))
                                            {
                                                strMailBody = SR.ReadToEnd();
                                                strMailBody = strMailBody.Replace("<", "{{").Replace(">", "}}").Replace("\"", "'");
                                                strMailBody = strMailBody.Replace("@LagDays", dt.Rows[i]["RuleLagDays"].ToString());
                                                strMailBody = strMailBody.Replace("@Date", DateTime.Today.ToString("dd/MMM/yyyy"));
                                                strMailBody = strMailBody.Replace("@LastImportDate", DateTime.Parse(dt.Rows[i]["LastImportDate"].ToString()).ToString(strDateFormat));
                                                strMailBody = strMailBody.Replace("@LastInvoiceDate", DateTime.Parse(dt.Rows[i]["LastInvoiceDate"].ToString()).ToString("dd/MMM/yyyy"));

                                                // The details query and the @ToName replacement both
                                                // happen only when the template contains @Details.
                                                // In a template without @Details, @ToName stays as
                                                // literal text on this path.
                                                if (strMailBody.Contains("@Details"))
                                                {
                                                    // The SQL text becomes exec
                                                    // prDistributorEscalationMailDetails
                                                    // '''12'',''15'''. Inside the literal, each doubled
                                                    // quote stands for one quote character.
                                                    strQuery = "exec prDistributorEscalationMailDetails '" + getDetailsDistIds.Substring(0, getDetailsDistIds.Length - 1) + "'";
                                                    WriteToLog("getDetails ", strQuery);
                                                    DataSet dsGetDetails = new DataSet();
                                                    da = new OdbcDataAdapter(strQuery, sqlcon);
                                                    da.SelectCommand.CommandTimeout = 0;
                                                    da.Fill(dsGetDetails);
                                                    // Tables[0] throws when the procedure returns no
                                                    // result set, and the outer catch then ends the run.
                                                    DataTable dtGetDetails = dsGetDetails.Tables[0];
                                                    String strTable = ConvertDataTableToHTML(dtGetDetails);
                                                    strMailBody = strMailBody.Replace("@ToName", dt.Rows[i]["ToName"].ToString());
                                                    strMailBody = strMailBody.Replace("@Details", strTable);
                                                }
                                            }
                                            // This second conversion also turns the table tags
                                            // produced by ConvertDataTableToHTML into the {{ }}
                                            // form.
                                            strMailBody = strMailBody.Replace("<", "{{").Replace(">", "}}").Replace("\"", "'");

                                            DateTime Dtandtime = DateTime.Now;
                                            // This is the same insert AddEntryInMailRuleLogTable
                                            // performs, but here it runs on the shared connection.
                                            // SCOPE_IDENTITY in the same batch returns the id of
                                            // the row just inserted.
                                            strQuery = "Insert into MailRuleLog(DistributorId,ActionBy,InsertedDate) Values(?,?,?);SELECT SCOPE_IDENTITY()";

                                            Sqlcmd = new OdbcCommand(strQuery, sqlcon);
                                            Sqlcmd.Parameters.AddWithValue("@DistributorId", dt.Rows[i]["DistributorId"].ToString());
                                            Sqlcmd.Parameters.AddWithValue("@ActionBy", dt.Rows[i]["ActionBy"].ToString());
                                            Sqlcmd.Parameters.AddWithValue("@InsertedDate", Dtandtime.ToString(strDateTimeFormat));
                                            strPrimaryColValue = Sqlcmd.ExecuteScalar().ToString();

                                            if (!string.IsNullOrEmpty(dt.Rows[i]["EMailIds"].ToString()))
                                            {
                                                // The CC field receives the merged, de-duplicated CC
                                                // list of the whole group. The distributor text is
                                                // passed only so it appears in the log message.
                                                WriteToPendingXML(strEmailSubjectDNF, strMailBody, dt.Rows[i]["EMailIds"].ToString(), strMfgEmailIds, dt.Rows[i]["RuleLevel"].ToString(), " For Distributors:" + getDetailsDistIds, "", strStaticCategory, strStaticCategory + "_" + strPrimaryColValue);
                                            }
                                            else
                                            {
                                                WriteToLog("EMailId Missing ", "For RuleLevel=" + dt.Rows[i]["RuleLevel"].ToString() + " for " + getDetailsDistIds);
                                            }
                                            // Clearing both accumulators after sending makes the
                                            // next group start empty.
                                            strMfgEmailIds = string.Empty;//reset string
                                            getDetailsDistIds = "";
                                        }
                                        else
                                        {
                                            // The row continues into the next row's group. Its CC
                                            // value and id are queued for the mail that the last
                                            // row of the group will send.
                                            strMfgEmailIds += dt.Rows[i]["CCEmailId"].ToString() + ",";
                                            getDetailsDistIds = getDetailsDistIds + "''" + dt.Rows[i]["DistributorId"].ToString() + "'',";
                                        }
                                    }
                                    else
                                    {
                                        // Without its rule template, the row neither sends nor
                                        // adds to any group; only the expected path is logged.
                                        WriteToLog("Mail Body Format File Missing", MailBodyFormatPath + @"\" + strMailBodyFile);
                                    }
                                }
                            }
                        }
                    }
                    else if (strActivity.ToUpper().Equals("SMS") || strActivity.ToUpper().Equals("TELEGRAM"))
                    {
                        DataSet ds = new DataSet();
                        // The activity name is passed to the procedure as its second argument, so
                        // one procedure serves both SMS and TELEGRAM, with different columns.
                        string strQuery = "exec prDistributorFileUploadAlert '1:000000000000001','" + strActivity + "'";
                        OdbcDataAdapter da = new OdbcDataAdapter(strQuery, sqlcon);
                        da.SelectCommand.CommandTimeout = 0;
                        da.Fill(ds);

                        DataTable dt = new DataTable();
                        if (ds.Tables.Count > 0)
                        {
                            dt = ds.Tables[0];
                        }

                        if (dt.Rows.Count > 0)
                        {
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                if (strActivity.ToUpper().Equals("SMS"))
                                {
                                    // Each SMS row needs the SMSID, MOBILE and MSG columns. The
                                    // writer cuts MSG to 100 characters before appending the info
                                    // text.
                                    WriteToPendingSMSXML(dt.Rows[i]["SMSID"].ToString(), dt.Rows[i]["MOBILE"].ToString(), dt.Rows[i]["MSG"].ToString());
                                }
                                else if (strActivity.ToUpper().Equals("TELEGRAM"))
                                {
                                    // Telegram rows also carry TOKENID and CHATID, which go
                                    // straight into the pending entry.
                                    WriteToPendingTelegramXML(dt.Rows[i]["TelegramID"].ToString(), dt.Rows[i]["MOBILE"].ToString(), dt.Rows[i]["MSG"].ToString(), dt.Rows[i]["TOKENID"].ToString(), dt.Rows[i]["CHATID"].ToString());
                                }
                            }
                        }
                    }
                    else if (strActivity.ToUpper().Equals("API"))
                    {
                        // The base URL comes from the ActionBy column of the DNF/API rule.
                        // Endpoint names are appended directly to it, so the stored URL must end
                        // with a separator.
                        OdbcCommand SqlCmd1 = new OdbcCommand("select ActionBy from MailRuleMaster where Category='DNF' and Activity='API'", sqlcon);
                        string strDNFURL = SqlCmd1.ExecuteScalar().ToString();
                        // This builds a comma-separated list of the distinct insert dates of
                        // active issues. Style 106 yields "dd mon yyyy" and spaces become hyphens,
                        // for example 05-Mar-YYYY,. FOR XML PATH concatenates the rows and
                        // SUBSTRING caps the length. When there are no rows the result is DBNull,
                        // ToString gives an empty string, and the status step is skipped.
                        SqlCmd1 = new OdbcCommand("SELECT SUBSTRING((SELECT distinct cast( REPLACE(CONVERT(NVARCHAR, InsertDate, 106), ' ', '-') as varchar) + ',' FROM DNFIssues where IsActive='true' FOR XML PATH('')),0,200000)", sqlcon);
                        string strCreationDates = SqlCmd1.ExecuteScalar().ToString();
                        // Failures anywhere below, in the working-day check or in the bulk post,
                        // are logged here. Control still reaches Application.Exit through the
                        // normal path.
                        try
                        {
                            //Get Issue Status Update
                            if (!string.IsNullOrEmpty(strCreationDates))
                            {
                                try
                                {
                                    // The query string is built by plain concatenation. The dates
                                    // list goes through as-is, including its trailing comma.
                                    string strGetDNFIssuesDetailsURL = strDNFURL + "GetDNFIssuesDetails?ClientAlias=" + strClientAlias + "&CreatedDates=" + strCreationDates + "&Category=DNF";
                                    HttpWebRequest IssuesRequest = (HttpWebRequest)WebRequest.Create(strGetDNFIssuesDetailsURL);
                                    IssuesRequest.ContentType = "application/json";
                                    IssuesRequest.Method = "GET";
                                    IssuesRequest.KeepAlive = true;

                                    WriteToLog("SelsalixEscalationMail, GetDNFIssuesDetails:URL: ", strGetDNFIssuesDetailsURL);
                                    // GetResponse throws on a non-success status. The inner catch
                                    // logs it, so the working-day check below still runs.
                                    HttpWebResponse IssuesResponse = (HttpWebResponse)IssuesRequest.GetResponse();
                                    using (StreamReader reader = new StreamReader(IssuesResponse.GetResponseStream()))
                                    {
                                        WriteToLog("Download : ", "Response Received");
                                        string strResponse = reader.ReadToEnd();

                                        // The text is cut after the first '[' and the last two
                                        // characters are dropped, which expects a wrapper like
                                        // {"d":[...]}. For {"d":[{"a":"1"}]}, the first cut leaves
                                        // {"a":"1"}]} and the second leaves {"a":"1"}.
                                        if (strResponse.Contains("["))
                                        {
                                            strResponse = strResponse.Substring(strResponse.IndexOf('[') + 1);
                                            strResponse = strResponse.Substring(0, strResponse.Length - 2);

                                            // Every column of the resulting table is a string
                                            // named after a JSON key. The table goes in as a
                                            // table-valued parameter, so its column count and
                                            // order must match the procedure's table type.
                                            DataTable dtResponseDNFIssue = JsonStringToDataTable(strResponse);

                                            WriteToLog("Resonse Count: ", dtResponseDNFIssue.Rows.Count.ToString());
                                            DataSet Ds = new DataSet();

                                            SqlConnection SqlCon = new SqlConnection(SqlConnectionString);
                                            SqlCommand SqlCmd = new SqlCommand("dbo.prUpdateDNFAndTracker", SqlCon);
                                            SqlCmd.CommandTimeout = 0;

                                            SqlCmd.CommandType = CommandType.StoredProcedure;
                                            WriteToLog("prUpdateDNFAndTracker", "Before Setting Store Procedure Parameter");

                                            // SqlDbType.Structured makes ADO.NET send the
                                            // DataTable assigned below as a table-valued
                                            // parameter.
                                            SqlCmd.Parameters.Add(new SqlParameter("@TypeDNFTrackerDetails", SqlDbType.Structured, 2000,
                                                                                    ParameterDirection.Input.ToString()));

                                            SqlCmd.Parameters["@TypeDNFTrackerDetails"].Value = dtResponseDNFIssue;

                                            // This connection is opened separately from the shared
                                            // ODBC one and is closed right after the fill.
                                            SqlCon.Open();
                                            WriteToLog("prUpdateDNFAndTracker", "After Executing Store Procedure For User ");

                                            SqlDataAdapter Sqlda = new SqlDataAdapter();
                                            Sqlda.SelectCommand = SqlCmd;
                                            Sqlda.SelectCommand.CommandTimeout = 0;
                                            // Fill runs the stored procedure; the name DNFTRACKER
                                            // is only the name of the table added to Ds.
                                            Sqlda.Fill(Ds, "DNFTRACKER");
                                            SqlCon.Close();
                                            WriteToLog("Update DNFAndTracker : ", "Completed");
                                        }
                                        else
                                        {
                                            WriteToLog("Update DNFAndTracker : ", "Data not received from API");
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    WriteToLog("Error in GetDNFIssuesDetails API", ex.Message);
                                }
                            }
                            else
                            {
                                WriteToLog("Update DNFAndTracker : ", "No Dates pending for updates");
                            }

                            //Check Working Day
                            string strWorkingDayURL = strDNFURL + "IsWorkingDay";
                            WriteToLog("SelsalixEscalationMail, strWorkingDayURL:URL: ", strWorkingDayURL);

                            // The working date is sent in dd-MMM-yyyy form, the same shape used
                            // for the creation-date list above.
                            strWorkingDayURL = strWorkingDayURL + "?WorkingDate=" + DateTime.Today.Date.ToString("dd-MMM-yyyy");

                            HttpWebRequest WorkingDayRequest = (HttpWebRequest)WebRequest.Create(strWorkingDayURL);
                            WorkingDayRequest.ContentType = "application/json";
                            WorkingDayRequest.Method = "GET";
                            WorkingDayRequest.KeepAlive = true;

                            WriteToLog("SelsalixEscalationMail, GetDNFIssuesDetails:URL: ", strWorkingDayURL);

                            string strIsWorkingDay = string.Empty;
                            HttpWebResponse WorkingDayResponse = (HttpWebResponse)WorkingDayRequest.GetResponse();
                            using (StreamReader reader = new StreamReader(WorkingDayResponse.GetResponseStream()))
                            {
                                WriteToLog("Download : ", "Response Received");
                                strIsWorkingDay = reader.ReadToEnd();
                            }

                            // Any response text containing TRUE in any case counts as a working
                            // day. Anything else, including an empty body, skips issue creation
                            // and only logs the date.
                            if(strIsWorkingDay.ToUpper().Contains("TRUE"))
                            {
                                string strCreateBulkIssuesURL = strDNFURL + "CreateBulkIssues";
                                WriteToLog("SelsalixEscalationMail, CreateBulkIssues:URL: ", strCreateBulkIssuesURL);

                                DataSet dsIssues = new DataSet();
                                // The procedure returns one row per issue to create, with
                                // DistributorERPCode, TicketNo, Division, Remark and RequestFrom
                                // columns.
                                string strQuery = "exec prDistributorEscalationMail_API '1:000000000000001'";
                                OdbcDataAdapter da = new OdbcDataAdapter(strQuery, sqlcon);
                                da.SelectCommand.CommandTimeout = 0;
                                da.Fill(dsIssues);

                                DataTable dtIssues = new DataTable();
                                if (dsIssues.Tables.Count > 0)
                                {
                                    dtIssues = dsIssues.Tables[0];
                                }

                                WriteToLog("Issues Count: ", dtIssues.Rows.Count.ToString());
                                // With no rows, the list stays empty and "[]" is still posted to
                                // the bulk endpoint.
                                var Issues = new List<classJsonIssue>();
                                if (dtIssues.Rows.Count > 0)
                                {
                                    for (int i = 0; i < dtIssues.Rows.Count; i++)
                                    {
                                        classJsonIssue DNFIssue = new classJsonIssue();
                                        DNFIssue.ClientAlias = strClientAlias;
                                        DNFIssue.DistributorERPCode = dtIssues.Rows[i]["DistributorERPCode"].ToString();
                                        DNFIssue.TicketNo = dtIssues.Rows[i]["TicketNo"].ToString();
                                        DNFIssue.Division = dtIssues.Rows[i]["Division"].ToString();
                                        DNFIssue.Remark = dtIssues.Rows[i]["Remark"].ToString();
                                        DNFIssue.RequestFrom = dtIssues.Rows[i]["RequestFrom"].ToString();
                                        DNFIssue.CreatedBy = "";
                                        DNFIssue.Category = "DNF";
                                        Issues.Add(DNFIssue);
                                    }
                                }
                                // The serialized list is passed as a string, which
                                // PostJsonToGivenUrl sends unchanged. Only the reason phrase of
                                // the reply is logged.
                                PostJsonToGivenUrl(strCreateBulkIssuesURL, JsonConvert.SerializeObject(Issues), "");
                            }
                            else
                            {
                                WriteToLog("Not Working Day ", DateTime.Today.Date.ToString("dd-MMM-yyyy"));
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteToLog("Page_load Error " + strStaticCategory, ex.Message);
                        }
                    }
                }
                
                else if (strStaticCategory.ToUpper().Equals("UNMAPPEDITEM"))
                {
                    // The subfolder name is appended to the shared field itself, so later code in
                    // this run sees the extended path.
                    strMailUploadData = strMailUploadData + @"UnmappedItemExcel\";
                    if (!Directory.Exists(strMailUploadData)) //create directory for strMailUploadData
                    {
                        Directory.CreateDirectory(strMailUploadData);
                    }

                    if (strActivity.ToUpper().Equals("MAIL"))
                    {
                        // Each UnmappedItem rule runs the procedure with its own RuleLagDays, and
                        // each rule row's Id picks the mail template.
                        string strQuery = "select * from MailRuleMaster where Category='UnmappedItem'";
                        DataSet ds = new DataSet();
                        OdbcDataAdapter da = new OdbcDataAdapter(strQuery, sqlcon);
                        da.SelectCommand.CommandTimeout = 0;
                        da.Fill(ds);

                        if (ds.Tables.Count > 0)
                        {
                            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                            {
                                string strMailBody = "";
                                DataSet dsUnmapped = new DataSet();
                                strQuery = "exec prDistributorEscalationMail_UnmappedItem '1:000000000000001',?";
                                da = new OdbcDataAdapter(strQuery, sqlcon);
                                // ODBC binds ? markers by position, so the parameter name here has
                                // no effect; only the order in which parameters are added matters.
                                da.SelectCommand.Parameters.AddWithValue("@RuleLagDays", ds.Tables[0].Rows[i]["RuleLagDays"]?.ToString());
                                da.SelectCommand.CommandTimeout = 0;
                                da.Fill(dsUnmapped);

                                if (dsUnmapped.Tables.Count > 0)
                                {
                                    DataTable dt = dsUnmapped.Tables[0];

                                    DataView view = new DataView(dt);
                                    // Taking distinct EMailIds values gives one workbook and one
                                    // mail per recipient set within this rule.
                                    DataTable distinctEmailIds = view.ToTable(true, "EMailIds");

                                    for (int j = 0; j < distinctEmailIds.Rows.Count; j++)
                                    {
                                        String expression;
                                        if (!string.IsNullOrEmpty(distinctEmailIds.Rows[j]["EMailIds"].ToString()))
                                        {
                                            // The recipient value is placed inside single quotes
                                            // in a DataTable.Select filter, which selects all rows
                                            // for that recipient set.
                                            expression = "EMailIds = '" + distinctEmailIds.Rows[j]["EMailIds"].ToString() + "'";
                                            DataRow[] filteredRows = dt.Select(expression);

                                            // The file name combines the first row's ToName with a
                                            // timestamp to the second. Two workbooks for the same
                                            // name within one second would get the same path.
                                            var FilepathToPass = strMailUploadData + "UnmappedItem_" + filteredRows[0]["ToName"].ToString() + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx";

                                            // Besides writing the workbook, this call appends
                                            // column index 3 of each row to strDistributorList,
                                            // which the @DistList replacement below depends on.
                                            UnmappedItemsUsingExcelObject(filteredRows, FilepathToPass, "", "", "", "", "", true, true);

                                            WriteToLog("EscalationMail_Load", "UnmappedItemsUsingExcelObject completed, file created.");

                                            //Get mail Body and send
                                            strMailBodyFile = "MailBodyEscalation_" + ds.Tables[0].Rows[i]["Id"].ToString() + ".txt";


                                            // If the template file is absent, strMailBody stays
                                            // empty and the mail is still queued with the workbook
                                            // attached and no body text.
                                            if (File.Exists(MailBodyFormatPath + @"\" + strMailBodyFile))
                                            {
                                                using (StreamReader SR = File.OpenText(MailBodyFormatPath + @"\" + strMailBodyFile))
                                                {
                                                    strMailBody = SR.ReadToEnd();
                                                    strMailBody = strMailBody.Replace("<", "{{").Replace(">", "}}").Replace("\"", "'");
                                                    strMailBody = strMailBody.Replace("@Date", DateTime.Today.ToString("dd/MMM/yyyy"));
                                                    strMailBody = strMailBody.Replace("@ToName", filteredRows[0]["ToName"].ToString());
                                                    strMailBody = strMailBody.Replace("@LagDays", ds.Tables[0].Rows[i]["RuleLagDays"].ToString());
                                                    strMailBody = strMailBody.Replace("@DistList", strDistributorList);
                                                }
                                            }

                                            // The rule Id goes into the rule-level argument, which
                                            // only appears in the log. The attachment path makes
                                            // WriteToPendingXML mark the mail as HTML with an
                                            // attachment.
                                            WriteToPendingXML(strEmailSubjectUnmappedItem, strMailBody, filteredRows[0]["EMailIds"].ToString(), filteredRows[0]["CCEmailId"].ToString(), ds.Tables[0].Rows[i]["Id"].ToString(), "", FilepathToPass, strStaticCategory, "");
                                            WriteToLog("EscalationMail_Load", "WriteToPendingXML completed, XML entry added.");
                                            // Clearing the list keeps the next recipient's
                                            // @DistList from including this recipient's
                                            // distributors.
                                            strDistributorList = string.Empty;
                                        }
                                        else
                                        {
                                            // Rows whose EMailIds is null or empty land here. A
                                            // DBNull value becomes an empty string through
                                            // ToString, so the value that led here always matches
                                            // this filter.
                                            expression = "EMailIds is null or EMailIds = ''";
                                            DataRow[] filteredRows = dt.Select(expression);

                                            // CopyToDataTable throws on an empty array. At least
                                            // one row matches here, because the empty value was
                                            // taken from this same table.
                                            DataView viewMissingEMailIds = new DataView(filteredRows.CopyToDataTable());
                                            DataTable distinctDistCode = viewMissingEMailIds.ToTable(true, "DistributorCode");
                                            string strMissingEmailDistributor = ""; 
                                            foreach (DataRow row in distinctDistCode.Rows)
                                            {
                                                // The codes are collected with a trailing comma
                                                // after each and only logged; no mail is sent for
                                                // them.
                                                strMissingEmailDistributor = (strMissingEmailDistributor + (row["DistributorCode"]?.ToString() + ","));
                                            }
                                            WriteToLog("EMailId Missing For Distributors : ", strMissingEmailDistributor);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                else if (strStaticCategory.ToUpper().Equals("FILEUPLOAD"))
                {
                    // FILEUPLOAD/MAIL queues mails that the procedure supplies ready-made
                    // (subject, body, recipients, attachment path), then marks each source row as
                    // no longer pending.
                    if (strActivity.ToUpper().Equals("MAIL"))
                    {
                        DataSet ds = new DataSet();
                        string strQuery = "exec prDistributorFileUploadTriggerMails '1:000000000000001'";
                        OdbcDataAdapter da = new OdbcDataAdapter(strQuery, sqlcon);
                        da.SelectCommand.CommandTimeout = 0;
                        da.Fill(ds);
                        string Id = string.Empty;

                        // Id stays empty when no FileUpload rule exists. It is only passed into
                        // the rule-level argument, which appears in the log.
                        Sqlcmd = new OdbcCommand("select id from MailRuleMaster where Category='FileUpload' ", sqlcon);
                        if (Sqlcmd.ExecuteScalar() != null)
                        {
                            Id = Sqlcmd.ExecuteScalar().ToString();
                        }

                        if (ds.Tables.Count > 0)
                        {
                            DataTable dt = ds.Tables[0];
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                string strMailBody = dt.Rows[i]["MailBody"].ToString();
                                strMailBody = strMailBody.Replace("<", "{{").Replace(">", "}}").Replace("\"", "'");
                                WriteToPendingXML(dt.Rows[i]["MailSubjet"].ToString(), strMailBody, dt.Rows[i]["MailTo"].ToString(), dt.Rows[i]["MailCC"].ToString(), Id, "", dt.Rows[i]["MailAttachmentsPath"].ToString(), strStaticCategory, "");
                                // Sqlcmd is reused. Clearing its parameters leaves exactly one
                                // value for the single ? marker. WriteToPendingXML logs failures
                                // instead of throwing, so the flag is set whether or not the file
                                // was written.
                                strQuery = "update TORVOLORMailerTableEntry set PendingFlag='False' where id=?";
                                Sqlcmd.CommandText = strQuery;
                                Sqlcmd.Parameters.Clear();
                                Sqlcmd.Parameters.AddWithValue("@Id", dt.Rows[i]["Id"].ToString());
                                Sqlcmd.ExecuteNonQuery();
                            }
                        }
                    }

                    // WHATSAPP is checked separately from MAIL, but one activity string can match
                    // only one of them.
                    if (strActivity.ToUpper().Equals("WHATSAPP"))
                    {
                        DataSet ds = new DataSet();
                        // The procedure is called with '0' to read the entries, and with '1' plus
                        // a row Id after that entry has been written.
                        string strQuery = "exec PrGet_TORVOLORWhatsAppTableEntry '0',''";
                        OdbcDataAdapter da = new OdbcDataAdapter(strQuery, sqlcon);
                        da.SelectCommand.CommandTimeout = 0;
                        da.Fill(ds);

                        if (ds.Tables.Count > 0)
                        {
                            DataTable dt = ds.Tables[0];
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                // ScheduledDateTime is passed empty. Filename carries base64
                                // content that the node writer decodes into a file.
                                WriteToPendingWhatsAppXML(dt.Rows[i]["Id"].ToString(), "", dt.Rows[i]["MobileNumber"].ToString(), dt.Rows[i]["TemplateName"].ToString(),
                                    dt.Rows[i]["TemplateType"].ToString(), dt.Rows[i]["ParameterValues"].ToString(), dt.Rows[i]["Path"].ToString(), dt.Rows[i]["Filename"].ToString(), dt.Rows[i]["SentOn"].ToString());

                                // The row Id is placed between quotes in the SQL text. The command
                                // object is reused, and its type is switched to StoredProcedure
                                // for this call.
                                strQuery = "exec PrGet_TORVOLORWhatsAppTableEntry '1', '"+ dt.Rows[i]["Id"].ToString() + "'";
                                Sqlcmd.CommandText = strQuery;
                                Sqlcmd.CommandType = CommandType.StoredProcedure;
                                Sqlcmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
                else if (strStaticCategory.ToUpper().Equals("DNU"))
                {
                    // DNU/MAIL sends one mail per row; nothing is grouped. Each row with a
                    // distributor, ERP code and recipient is also appended to the daily CSV.
                    if (strActivity.ToUpper().Equals("MAIL"))
                    {
                        DataSet ds = new DataSet();
                        string strQuery = "exec prDistributorEscalationMail_DNU '1:000000000000001'";
                        OdbcDataAdapter da = new OdbcDataAdapter(strQuery, sqlcon);
                        da.SelectCommand.CommandTimeout = 0;
                        da.Fill(ds);

                        DataTable dt = new DataTable();
                        if (ds.Tables.Count > 0)
                        {
                            dt = ds.Tables[0];
                        }

                        string strNextEMailIdsLevel = "";
                        string getDetailsDistIds = "";
                        if (dt.Rows.Count > 0)
                        {
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                string Distributor = dt.Rows[i]["Distributor"].ToString();
                                string ERPCode = dt.Rows[i]["ERPCode"].ToString();
                                string DivisionName = dt.Rows[i]["DivisionName"].ToString();
                                string RuleLagDays = dt.Rows[i]["RuleLagDays"].ToString();
                                string LagDays = dt.Rows[i]["LagDays"].ToString();
                                string LastImportDate = dt.Rows[i]["LastImportDate"].ToString();
                                string EmailIds = dt.Rows[i]["EmailIds"].ToString();

                                if (!string.IsNullOrEmpty(Distributor) && !string.IsNullOrEmpty(ERPCode) && !string.IsNullOrEmpty(EmailIds))
                                {
                                    // The fields are joined with plain commas and written as one
                                    // line under the CSV header.
                                    WriteToPendingMailCSV(Distributor + "," + ERPCode + "," + DivisionName + "," + RuleLagDays + "," + LagDays + "," + LastImportDate + "," + EmailIds);
                                }

                                string strMailBody = "";
                                if (i == dt.Rows.Count - 1)
                                    strNextEMailIdsLevel = "";
                                else
                                    strNextEMailIdsLevel = dt.Rows[i + 1]["EMailIds"].ToString() + "-" + dt.Rows[i + 1]["RuleLevel"].ToString();

                                strMailBodyFile = "MailBodyEscalation_" + dt.Rows[i]["RuleId"].ToString() + ".txt";
                                // The per-rule template is opened without a check. A missing file
                                // throws and ends the run through the outer catch.
                                using (StreamReader SR = File.OpenText(MailBodyFormatPath + @"\" + strMailBodyFile))
                                {
                                    strMailBody = SR.ReadToEnd();
                                    strMailBody = strMailBody.Replace("<", "{{").Replace(">", "}}").Replace("\"", "'");
                                }
                                // In this branch @LagDays takes the LagDays column, whereas DNF
                                // uses RuleLagDays. @LastInvoiceDate uses the configured date
                                // format here.
                                strMailBody = strMailBody.Replace("@LagDays", dt.Rows[i]["LagDays"].ToString());
                                strMailBody = strMailBody.Replace("@Date", DateTime.Today.ToString("dd/MMM/yyyy"));
                                strMailBody = strMailBody.Replace("@ToName", dt.Rows[i]["ToName"].ToString());
                                strMailBody = strMailBody.Replace("@LastImportDate", DateTime.Parse(dt.Rows[i]["LastImportDate"].ToString()).ToString(strDateFormat));
                                strMailBody = strMailBody.Replace("@LastInvoiceDate", DateTime.Parse(dt.Rows[i]["LastInvoiceDate"].ToString()).ToString(strDateFormat));
                                // Only the current distributor is placed in the list, so a details
                                // table covers one distributor per mail.
                                getDetailsDistIds = "''" + dt.Rows[i]["DistributorId"].ToString() + "'',";
                                if (strMailBody.Contains("@Details"))
                                {
                                    strQuery = "exec prDistributorEscalationMailDetails '" + getDetailsDistIds.Substring(0, getDetailsDistIds.Length - 1) + "'";
                                    WriteToLog("getDetails ", strQuery);
                                    DataSet dsGetDetails = new DataSet();
                                    da = new OdbcDataAdapter(strQuery, sqlcon);
                                    da.SelectCommand.CommandTimeout = 0;
                                    da.Fill(dsGetDetails);
                                    DataTable dtGetDetails = dsGetDetails.Tables[0];
                                    String strTable = ConvertDataTableToHTML(dtGetDetails);
                                    strMailBody = strMailBody.Replace("@ToName", dt.Rows[i]["ToName"].ToString());
                                    strMailBody = strMailBody.Replace("@Details", strTable);
                                }
                                strMailBody = strMailBody.Replace("<", "{{").Replace(">", "}}").Replace("\"", "'");

                                // A MailRuleLog row is added for every row, before the recipient
                                // check, through its own connection.
                                strPrimaryColValue = AddEntryInMailRuleLogTable(dt.Rows[i]["DistributorId"].ToString(), dt.Rows[i]["ActionBy"].ToString());

                                // The mail ID is prefixed with DNF_ here, not with the category
                                // name.
                                if (!string.IsNullOrEmpty(dt.Rows[i]["EMailIds"].ToString()))
                                    WriteToPendingXML(strEmailSubjectDNF, strMailBody, dt.Rows[i]["EMailIds"].ToString(), dt.Rows[i]["CCEmailId"].ToString(), dt.Rows[i]["RuleLevel"].ToString(), "", "", strStaticCategory, "DNF_" + strPrimaryColValue);
                                else
                                    WriteToLog("EMailId Missing ", "For RuleLevel=" + dt.Rows[i]["RuleLevel"].ToString() + "For " + dt.Rows[i]["DistributorId"].ToString());
                                
                            }
                        }
                    }
                }
                else if (strStaticCategory.ToUpper().Equals("SALESVALIDATION"))
                {

                    if (strActivity.ToUpper().Equals("MAIL"))
                    {
                        // FILEUPLOAD mode repeats the FILEUPLOAD/MAIL queuing. Id stays empty
                        // because no rule is looked up in this path.
                        if (!string.IsNullOrEmpty(strExeRunningFor) && strExeRunningFor.ToUpper() == "FILEUPLOAD")
                        {
                            WriteToLog("Page_load Event", "Exe started in ExeRunningFor = FILEUPLOAD mode for writting mail details ");

                            DataSet ds = new DataSet();
                            string strQuery = "exec prDistributorFileUploadTriggerMails '1:000000000000001'";
                            WriteToLog("Page_load Event", "Befor procedure call exec prDistributorFileUploadTriggerMails '1:000000000000001'");
                            OdbcDataAdapter da = new OdbcDataAdapter(strQuery, sqlcon);
                            da.SelectCommand.CommandTimeout = 0;
                            da.Fill(ds);
                            string Id = string.Empty;

                            if (ds.Tables.Count > 0)
                            {
                                WriteToLog("Page_load Event", "After procedure called prDistributorFileUploadTriggerMails record count - '" + ds.Tables[0].Rows.Count.ToString() + "'");

                                DataTable dt = ds.Tables[0];
                                for (int i = 0; i < dt.Rows.Count; i++)
                                {
                                    string strMailBody = dt.Rows[i]["MailBody"].ToString();
                                    strMailBody = strMailBody.Replace("<", "{{").Replace(">", "}}").Replace("\"", "'");
                                    WriteToPendingXML(dt.Rows[i]["MailSubjet"].ToString(), strMailBody, dt.Rows[i]["MailTo"].ToString(), dt.Rows[i]["MailCC"].ToString(), Id, "", dt.Rows[i]["MailAttachmentsPath"].ToString(), strStaticCategory, "");
                                    strQuery = "update TORVOLORMailerTableEntry set PendingFlag='False' where id=?";
                                    Sqlcmd.CommandText = strQuery;
                                    Sqlcmd.Parameters.Clear();
                                    Sqlcmd.Parameters.AddWithValue("@Id", dt.Rows[i]["Id"].ToString());
                                    Sqlcmd.ExecuteNonQuery();
                                }
                                WriteToLog("Page_load Event", " PendingFlag = false updated in TORVOLORMailerTableEntry done");
                            }
                            WriteToLog("Page_load Event", "BriviBex exe Ended for writting mail details  ");
                        }
                        else
                        {
                            WriteToLog("Page_load Event", "SALESVALIDATION started ");
                            // The SALESVALIDATION rule must exist. ExecuteScalar returns null
                            // otherwise, and ToString throws into the outer catch.
                            Sqlcmd = new OdbcCommand("select id from MailRuleMaster where Category='SALESVALIDATION' ", sqlcon);
                            string Id = Sqlcmd.ExecuteScalar().ToString();

                            //Get sender MailID
                            Sqlcmd = new OdbcCommand("select name from settings where Id='MAILFROM' ", sqlcon);
                            string strMailSender = Sqlcmd.ExecuteScalar().ToString();

                            // Validation workbooks go into a subfolder appended to the shared
                            // upload folder path.
                            strMailUploadData = strMailUploadData + @"SecondaryValidation\";
                            WriteToLog("Page_load Event", "strMailUploadData " + strMailUploadData);

                            if (!Directory.Exists(strMailUploadData)) //create directory for strMailUploadData
                            {
                                Directory.CreateDirectory(strMailUploadData);
                            }
                            String strQuery = " exec prDistributorEscalationMail_Validation '1:000000000000001'";
                            DataSet dsDistributors = new DataSet();
                            OdbcDataAdapter da = new OdbcDataAdapter(strQuery, sqlcon);
                            da.SelectCommand.CommandTimeout = 0;
                            da.Fill(dsDistributors);

                            WriteToLog("dsDistributors", "Count " + dsDistributors.Tables.Count);
                            if (dsDistributors.Tables.Count > 0)
                            {
                                for (int j = 0; j < dsDistributors.Tables[0].Rows.Count; j++)
                                {
                                    // FIRST creates a validation mail with approve and reject
                                    // buttons. REMINDER re-sends a notice for an earlier mail. Any
                                    // other MailStatus value is skipped.
                                    if (dsDistributors.Tables[0].Rows[j]["MailStatus"].ToString().Equals("FIRST"))
                                    {
                                        string strMailBody = "";

                                        DataSet dsSalesValidation = new DataSet();
                                        // This procedure returns two tables: the first row of
                                        // table 0 supplies the sales period dates, and table 1
                                        // holds the rows exported to the workbook.
                                        strQuery = "exec prDistributorSnSValidationMails ?";
                                        da = new OdbcDataAdapter(strQuery, sqlcon);
                                        da.SelectCommand.Parameters.AddWithValue("@DistributorId", dsDistributors.Tables[0].Rows[j]["DistributorId"]?.ToString());
                                        da.SelectCommand.CommandTimeout = 0;
                                        da.Fill(dsSalesValidation);
                                        WriteToLog("dsSalesValidation", "Count " + dsSalesValidation.Tables.Count);
                                        // Rows[0] is read before the Tables.Count check below, so
                                        // an empty result throws into the outer catch.
                                        DateTime dtSNSFromDate = Convert.ToDateTime(dsSalesValidation.Tables[0].Rows[0]["SNSFromDate"].ToString());
                                        DateTime dtSNSToDate = Convert.ToDateTime(dsSalesValidation.Tables[0].Rows[0]["SNSToDate"].ToString());
                                        string strSNSDate = dtSNSFromDate.ToString("ddMMMyyyy") + "_" + dtSNSToDate.ToString("ddMMMyyyy");
                                        // The subject has the form Secondary_ERP_from_to, with
                                        // both dates in ddMMMyyyy. The reminder path later splits
                                        // this subject on '_' and parses parts 2 and 3 as dates,
                                        // so this layout must be kept.
                                        string strMailSubject = "Secondary_" + dsDistributors.Tables[0].Rows[j]["ErpCode"]?.ToString() + "_" + strSNSDate;
                                        WriteToLog("dsSalesValidation", "strMailSubject " + strMailSubject);

                                        if (dsSalesValidation.Tables.Count > 0)
                                        {
                                            WriteToLog("dsSalesValidation", "Inside loop ");
                                            var FilepathToPass = strMailUploadData + "Secondary_" + dsDistributors.Tables[0].Rows[j]["ErpCode"]?.ToString() + "_" + strSNSDate + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx";

                                            string strDistId = dsDistributors.Tables[0].Rows[j]["DistributorId"].ToString();
                                            // The distributor id is left-padded to 15 digits, so
                                            // 42 becomes 000000000000042.
                                            strDistId = strDistId.PadLeft(15, '0');
                                            WriteToLog("dsSalesValidation", "strDistId " + strDistId);

                                            // PendingRetryCount is inserted as the literal 2, and
                                            // the period dates are cast from text. SCOPE_IDENTITY
                                            // returns the new row id, which is used in the approve
                                            // and reject tokens and in the body update below.
                                            strQuery = "insert into DistributorSalesValidationMailStatus (DistributorId, IsActive, InsertedDate, FrommailId, TomailId, CCMailID, MailSubject, mailAttachmentPath, PendingRetryCount, SNSFromDate, SNSToDate)  values (?"
                                       + ",'true',getdate(), ?,?, ?"
                                       + ",?,?,2, CAST(?"
                                       + " AS DateTime), CAST(?"
                                       + " AS DateTime)); SELECT SCOPE_IDENTITY();";
                                            Sqlcmd.CommandText = strQuery;
                                            Sqlcmd.Parameters.Clear();
                                            Sqlcmd.Parameters.AddWithValue("@DistributorId", strDistId);
                                            Sqlcmd.Parameters.AddWithValue("@FrommailId", strMailSender);
                                            Sqlcmd.Parameters.AddWithValue("@TomailId", dsDistributors.Tables[0].Rows[j]["emailids"].ToString());
                                            Sqlcmd.Parameters.AddWithValue("@CCMailID", dsDistributors.Tables[0].Rows[j]["CCEmailId"].ToString());
                                            Sqlcmd.Parameters.AddWithValue("@MailSubject", strMailSubject);
                                            Sqlcmd.Parameters.AddWithValue("@mailAttachmentPath", FilepathToPass);
                                            Sqlcmd.Parameters.AddWithValue("@SNSFromDate", dsSalesValidation.Tables[0].Rows[0]["SNSFromDate"]?.ToString());
                                            Sqlcmd.Parameters.AddWithValue("@SNSToDate", dsSalesValidation.Tables[0].Rows[0]["SNSToDate"]?.ToString());
                                            WriteToLog("dsSalesValidation", "strQuery " + strQuery);
                                            string PrimaryKey = Sqlcmd.ExecuteScalar().ToString();
                                            // The workbook is written to the path already stored
                                            // in the status row. Excel errors are only logged, so
                                            // the mail below is queued even if the file was not
                                            // produced.
                                            SalesValidationUsingExcelObject(dsSalesValidation.Tables[1], FilepathToPass, "", "", "", "", "", true, true);

                                            WriteToLog("EscalationMail_Load", "SalesValidationUsingExcelObject completed, file created.");


                                            string strSubjectApprove = "Secondary Approved - " + dsDistributors.Tables[0].Rows[j]["erpcode"].ToString() + " (" + strSNSDate + ") ";
                                            string strSubjectReject = "Secondary Rejected - " + dsDistributors.Tables[0].Rows[j]["erpcode"].ToString() + " (" + strSNSDate + ") ";
                                            // The approve and reject tokens have the form Approve_
                                            // or Reject_, then the new row id, then the ERP code.
                                            // Encrypt turns each token into URL-escaped base64.
                                            string strApproveData = "Approve_" + PrimaryKey.Trim() + "_" + dsDistributors.Tables[0].Rows[j]["erpcode"].ToString();
                                            string strRejectData = "Reject_" + PrimaryKey.Trim() + "_" + dsDistributors.Tables[0].Rows[j]["erpcode"].ToString();

                                            // Each token is encrypted with the SecurityKey
                                            // setting, so the token in a returned subject can be
                                            // tied back to one status row and decision.
                                            string strApproveEncryption = Encrypt(strApproveData, true);
                                            string strRejectEncryption = Encrypt(strRejectData, true);

                                            // The FIRST mail template is named after the rule id;
                                            // the reminder template adds _REMINDER to the same
                                            // name.
                                            strMailBodyFile = "MailBodyEscalation_" + Id + ".txt";
                                            if (File.Exists(MailBodyFormatPath + @"\" + strMailBodyFile))
                                            {
                                                using (StreamReader SR = File.OpenText(MailBodyFormatPath + @"\" + strMailBodyFile))
                                                {
                                                    string StrLinkHtml = string.Empty;
                                                    // The mailto target is the sending mailbox, so
                                                    // pressing a button writes a reply back to the
                                                    // sender with the CC list kept.
                                                    string strEmailTo = strMailSender;
                                                    string strMainCC = dsDistributors.Tables[0].Rows[j]["CCEmailId"].ToString();

                                                    strMailBody = SR.ReadToEnd();
                                                    strMailBody = strMailBody.Replace("@Distributor", dsDistributors.Tables[0].Rows[j]["ToName"].ToString());
                                                    strMailBody = strMailBody.Replace("@FromDate", dtSNSFromDate.ToString("dd/MMM/yyyy"));
                                                    strMailBody = strMailBody.Replace("@ToDate", dtSNSToDate.ToString("dd/MMM/yyyy"));

                                                    if (!string.IsNullOrEmpty(strSubjectApprove))
                                                    {
                                                        // The encrypted token is placed in parentheses at
                                                        // the end of the subject of each button's prefilled
                                                        // reply.
                                                        strSubjectApprove = strSubjectApprove + "(" + strApproveEncryption + ")";
                                                    }
                                                    if (!string.IsNullOrEmpty(strSubjectReject))
                                                    {
                                                        strSubjectReject = strSubjectReject + "(" + strRejectEncryption + ")";
                                                    }

                                                    // The approve and reject body files are read with
                                                    // ReadAllText. A missing file throws and ends the
                                                    // run through the outer catch.
                                                    var strFilePath = MailBodyFormatPath + "\\DistributorApproveMailBody.txt";
                                                    string strApproveMailBody = File.ReadAllText(strFilePath);

                                                    var strRejectFilePath = MailBodyFormatPath + "\\DistributorRejectMailBody.txt";
                                                    string strRejectMailBody = File.ReadAllText(strRejectFilePath);

                                                    // Each button is an anchor styled as a coloured
                                                    // block. Its mailto link carries the subject, body
                                                    // and cc, inserted without further encoding.
                                                    StrLinkHtml = " <a class='t'  style='background-color: green; color: white; border: 2px solid green; width : 100px; text-align: center; text-decoration: none; display: inline-block;'  "
                                                     + " href='mailto:" + strEmailTo + "?subject=" + strSubjectApprove + "&body=" + strApproveMailBody + "&cc=" + strMainCC + "'>Approve</a> "
                                                    + "<a class='t1' style='background-color: red; color: white; border: 2px solid red; width : 100px; text-align: center; text-decoration: none; display: inline-block;' "
                                                    + "href='mailto:" + strEmailTo + "?subject=" + strSubjectReject + "&body=" + strRejectMailBody + "&cc=" + strMainCC + "'>Reject</a>";

                                                    // The @Table placeholder in the template is replaced
                                                    // by the two buttons.
                                                    strMailBody = strMailBody.Replace("@Table", StrLinkHtml.Trim());
                                                }
                                            }

                                            // The mail goes to the distributor's recipients with
                                            // the workbook attached. The rule-level and ID
                                            // arguments are empty, so the entry ID defaults to 1.
                                            WriteToPendingXML(strMailSubject, strMailBody, dsDistributors.Tables[0].Rows[j]["emailids"].ToString(), dsDistributors.Tables[0].Rows[j]["CCEmailId"].ToString(), "", "", FilepathToPass, strStaticCategory, "");

                                            // The final body, with its buttons, is stored on the
                                            // status row created above, using PrimaryKey.
                                            strQuery = "update DistributorSalesValidationMailStatus set MailBody = ? where id=?";

                                            Sqlcmd.CommandText = strQuery;
                                            Sqlcmd.Parameters.Clear();
                                            Sqlcmd.Parameters.AddWithValue("@MailBody", strMailBody);
                                            Sqlcmd.Parameters.AddWithValue("@Id", PrimaryKey);
                                            Sqlcmd.ExecuteNonQuery();
                                            WriteToLog("EscalationMail_Load", "WriteToPendingXML completed, XML entry added.");
                                            strDistributorList = string.Empty;
                                            }
                                    }
                                    else if (dsDistributors.Tables[0].Rows[j]["MailStatus"].ToString().Equals("REMINDER"))
                                    {
                                        string strMailBody = "";
                                        //Get id of reminder mails sent for validation mail id
                                        Sqlcmd = new OdbcCommand("select count(id)+1 from ReminderMailDetails where ValidationMailMasterId = ?", sqlcon);
                                        Sqlcmd.Parameters.AddWithValue("@ValidationMailMasterId", dsDistributors.Tables[0].Rows[j]["MailId"].ToString());
                                        string RemId = Sqlcmd.ExecuteScalar().ToString();

                                        string strMailSubject = dsDistributors.Tables[0].Rows[j]["MailSubject"].ToString();

                                        string strDistId = dsDistributors.Tables[0].Rows[j]["DistributorId"].ToString();
                                        strDistId = strDistId.PadLeft(15, '0');

                                        // The reminder subject prefixes the stored subject, for
                                        // example REMINDER 3: Secondary_E1_from_to.
                                        string RemSubject = "REMINDER " + RemId + ": " + dsDistributors.Tables[0].Rows[j]["MailSubject"].ToString();
                                        //Insert reminder execution log entry
                                        strQuery = "insert into ReminderMailDetails ([ValidationMailMasterId],[MailSentDateTime],[MailSubject])  values (?"
                                                                        + ",getdate(), ?); SELECT SCOPE_IDENTITY();";
                                        Sqlcmd.CommandText = strQuery;
                                        Sqlcmd.Parameters.Clear();
                                        Sqlcmd.Parameters.AddWithValue("@ValidationMailMasterId", dsDistributors.Tables[0].Rows[j]["MailId"].ToString());
                                        Sqlcmd.Parameters.AddWithValue("@MailSubject", RemSubject);
                                        string PrimaryKey = Sqlcmd.ExecuteScalar().ToString();

                                        // Splitting on '_' gives "REMINDER 3: Secondary", "E1",
                                        // the from date and the to date, so parts 2 and 3 feed
                                        // @Period.
                                        string[] RemSubjectParts = RemSubject.Split('_');

                                        strMailBodyFile = "MailBodyEscalation_" + Id + "_REMINDER" + ".txt";

                                        if (File.Exists(MailBodyFormatPath + @"\" + strMailBodyFile))
                                        {
                                            using (StreamReader SR = File.OpenText(MailBodyFormatPath + @"\" + strMailBodyFile))
                                            {
                                                strMailBody = SR.ReadToEnd();
                                                strMailBody = strMailBody.Replace("@Distributor", dsDistributors.Tables[0].Rows[j]["ToName"].ToString());
                                                strMailBody = strMailBody.Replace("@Period", DateTime.Parse(RemSubjectParts[2]).ToString("dd/MMM/yyyy") + " to " + DateTime.Parse(RemSubjectParts[3]).ToString("dd/MMM/yyyy"));
                                                strMailBody = strMailBody.Replace("@Subject", dsDistributors.Tables[0].Rows[j]["MailSubject"].ToString());
                                                strMailBody = strMailBody.Replace("@MailSentDate", dsDistributors.Tables[0].Rows[j]["MailSentDate"].ToString());
                                            }
                                        }

                                        // Reminders carry no attachment, so WriteToPendingXML
                                        // queues them as plain body mails.
                                        WriteToPendingXML(RemSubject, strMailBody, dsDistributors.Tables[0].Rows[j]["emailids"].ToString(), dsDistributors.Tables[0].Rows[j]["CCEmailId"].ToString(), "", "", "", strStaticCategory, "");

                                        // The reminder body is stored against the
                                        // ReminderMailDetails row inserted above.
                                        strQuery = "update ReminderMailDetails set MailBody = ? where id=?";

                                        Sqlcmd.CommandText = strQuery;
                                        Sqlcmd.Parameters.Clear();
                                        Sqlcmd.Parameters.AddWithValue("@MailBody", strMailBody);
                                        Sqlcmd.Parameters.AddWithValue("@Id", PrimaryKey);
                                        Sqlcmd.ExecuteNonQuery();
                                    }
                                }
                            }
                        }
                    }
                }

                WriteToLog("Page_load Event", "Application Ended");
                // Exiting here means the form never shows. The finally block below still closes
                // the shared connection.
                Application.Exit();
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack trace, and the application exits just
                // as on success.
                WriteToLog("Page_load Error " + strStaticCategory, ex.Message);
                Application.Exit();
            }
            finally
            {
                if (sqlcon.State == ConnectionState.Open)
                    sqlcon.Close();
            }
        }

        /// <summary>
        /// Opens its own connection, inserts one MailRuleLog row and returns the new identity as
        /// text. On any error it logs, returns the text "In Catch block - Error" and closes the
        /// connection. That text then becomes the suffix of the pending mail ID.
        /// </summary>
        private string AddEntryInMailRuleLogTable(string DistributorId, string ActionBy)
        {
            string strQuery = String.Empty;
            string strPrimaryColValue = String.Empty;
            OdbcConnection sqlcon = new OdbcConnection(ConfigurationSettings.AppSettings["ConnectionString"]);
            try
            {
                if (sqlcon.State == ConnectionState.Closed)
                {
                    sqlcon.Open();
                }
                DateTime Dtandtime = DateTime.Now;
                strQuery = "Insert into MailRuleLog(DistributorId,ActionBy,InsertedDate) Values(?,?,?);SELECT SCOPE_IDENTITY()";

                OdbcCommand Sqlcmd = new OdbcCommand(strQuery, sqlcon);
                Sqlcmd.Parameters.AddWithValue("@DistributorId", DistributorId);
                Sqlcmd.Parameters.AddWithValue("@ActionBy", ActionBy);
                // The insert time is sent as text in the yyyy-MM-dd HH:mm:ss format from
                // strDateTimeFormat.
                Sqlcmd.Parameters.AddWithValue("@InsertedDate", Dtandtime.ToString(strDateTimeFormat));
                strPrimaryColValue = Sqlcmd.ExecuteScalar().ToString();
            }
            catch (Exception ex)
            {
                WriteToLog("AddEntryInMailRuleLogTable Error " + strQuery, ex.Message);
                strPrimaryColValue = "In Catch block - Error";
            }
            finally
            {
                if (sqlcon.State == ConnectionState.Open)
                    sqlcon.Close();
            }
            return strPrimaryColValue;
        }

        /// <summary>
        /// Appends one line to a daily CSV under the IMPORTPATH setting, opening a short-lived
        /// connection on every call to read that setting. If the setting row is absent,
        /// strImportPath stays null and ToString throws to the caller.
        /// </summary>
        public void WriteToPendingMailCSV(string data)
        {
            OdbcConnection sqlcon = new OdbcConnection(ConfigurationSettings.AppSettings["ConnectionString"]);
            Object strImportPath = null;
            OdbcCommand Sqlcmd = new OdbcCommand("select name from settings where id='IMPORTPATH'", sqlcon);

            sqlcon.Open();
            if (Sqlcmd.ExecuteScalar() != null)
            {
                strImportPath = Sqlcmd.ExecuteScalar();
            }
            sqlcon.Close();

            string PathName = string.Empty;
            bool bWriteHeader = false;
            // The log folder is IMPORTPATH plus Log\EscalationMailLog\ and is created on first
            // use.
            string strLogPath = strImportPath.ToString() + "Log\\EscalationMailLog\\";

            if (!Directory.Exists(strLogPath))
            {
                Directory.CreateDirectory(strLogPath);

            }

            // One file per day, named DistributorDetails_ with the date in yyyyMMdd form and a
            // .csv extension.
            PathName = strLogPath + @"\DistributorDetails_" + DateTime.Now.Date.ToString("yyyyMMdd") + ".csv";
            TextWriter tw;


            // The header is written only when this call created the file, so each daily file
            // starts with exactly one header line.
            if (!File.Exists(PathName))
            {
                FileStream fs = File.Create(PathName);
                fs.Close();
                bWriteHeader = true;
            }

            tw = new StreamWriter(PathName, true);

            if (bWriteHeader)
                tw.WriteLine("Distributor,ERP Code,Division Name,RuleLagDays,LagDays,LastImportDate,EmailIds");

            tw.WriteLine(data);

            tw.Close();
        }

        /// <summary>
        /// Encrypts text with TripleDES and a key from the SecurityKey app setting, then returns
        /// base64 with the reserved characters percent-escaped. Equal input with the same key
        /// always gives equal output.
        /// </summary>
        public static string Encrypt(string toEncrypt, bool useHashing)
        {
            byte[] keyArray;
            byte[] toEncryptArray = UTF8Encoding.UTF8.GetBytes(toEncrypt);

            System.Configuration.AppSettingsReader settingsReader = new AppSettingsReader();
            string key = (string)settingsReader.GetValue("SecurityKey", typeof(string));
            if (useHashing)
            {
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                // MD5 turns the key text into 16 bytes, which TripleDES uses as a two-part key.
                // Without hashing, the raw UTF-8 key must be 16 or 24 bytes, or setting Key
                // throws.
                keyArray = hashmd5.ComputeHash(UTF8Encoding.UTF8.GetBytes(key));
                hashmd5.Clear();
            }
            else
                keyArray = UTF8Encoding.UTF8.GetBytes(key);

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = keyArray;
            // ECB with PKCS7 pads the input to whole 8-byte blocks. A 13-byte token such as
            // Approve_12_E1 becomes 16 bytes of ciphertext and 24 base64 characters.
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;

            ICryptoTransform cTransform = tdes.CreateEncryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            tdes.Clear();
            string strEncrypted = Convert.ToBase64String(resultArray, 0, resultArray.Length);
            // Base64 can contain '+', '/' and '=', which would change meaning inside a mailto
            // subject, so they are escaped here.
            return UrlEncode(strEncrypted);
        }

        /// <summary>
        /// Every character in this set is percent-escaped by UrlEncode; all other characters pass
        /// through unchanged.
        /// </summary>
        private static readonly String reservedCharacters = "!*'();:@&=+$,/?%#[]";
        /// <summary>
        /// Builds the result one character at a time, writing any reserved character as a percent
        /// sign plus two upper-case hex digits of its code. For example "a+b=" becomes "a%2Bb%3D".
        /// Null or empty input returns an empty string.
        /// </summary>
        public static String UrlEncode(String value)
        {
            if (String.IsNullOrEmpty(value))
                return String.Empty;

            var sb = new StringBuilder();

            foreach (char @char in value)
            {
                if (reservedCharacters.IndexOf(@char) == -1)
                    sb.Append(@char);
                else
                    sb.AppendFormat("%{0:X2}", (int)@char);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parses a flat list of JSON objects into a DataTable of string columns by splitting text,
        /// not with a JSON library. Nested objects, arrays and commas inside keys are not handled.
        /// Any parse error is logged and the table built so far is returned.
        /// </summary>
        public DataTable JsonStringToDataTable(string jsonString)
        {
            WriteToLog("JsonStringToDataTable : ", "Start");
            string ch = "\"";
            DataTable dt = new DataTable();
            try
            {
                // A value ending in a comma right before a field separator is trimmed:
                // "B":"x,","C" becomes "B":"x","C", so the later split on comma-quote does not see
                // an empty field.
                jsonString = jsonString.Replace(",\",", "\",");

                // Splitting on "},{" gives one text part per object. Only the first part keeps its
                // leading brace and only the last keeps its trailing one; both are removed below.
                string[] jsonParts = Regex.Split(jsonString, "},{");
                List<string> lstDt = new List<string>();

                foreach (string strDt in jsonParts)
                {
                    string sDt = strDt.Replace("{", "").Replace("}", "");
                    // Fields are split on a comma followed by a quote, so a comma inside a value
                    // that is not followed by a quote does not split that value.
                    string[] jsonFields = sDt.Split(new string[] { "," + ch }, StringSplitOptions.None);

                    foreach (string field in jsonFields)
                    {
                        try
                        {
                            // idx is the first colon, which ends the key. A value that itself
                            // contains colons keeps them, because the value is taken from after
                            // this first colon.
                            int idx = field.IndexOf(":");
                            if (!String.IsNullOrEmpty(field))
                            {
                                // The key is cut one character before the colon to drop its
                                // closing quote. For "A":"1", idx is 3, the cut gives "A with a
                                // quote, and removing quotes leaves A. The first pass only
                                // collects distinct column names in first-seen order.
                                string strColumn = field.Substring(0, idx - 1).Replace("\"", "");
                                if (!lstDt.Contains(strColumn))
                                {
                                    lstDt.Add(strColumn);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            throw new Exception(string.Format("Error Parsing Column Name : {0}", field));
                        }
                    }
                }

                foreach (string strDt in lstDt)
                {
                    dt.Columns.Add(strDt);
                }

                foreach (string strDt in jsonParts)
                {
                    // The second pass also removes newlines, tabs and runs of nine or six spaces,
                    // so indented JSON yields clean names and values.
                    string sDt = strDt.Replace("{", "").Replace("}", "").Replace("\n", "").Replace("\t", "").Replace("         ", "").Replace("      ", "");
                    string[] jsonFields = sDt.Split(new string[] { "," + ch }, StringSplitOptions.None);
                    DataRow dr = dt.NewRow();

                    foreach (string field in jsonFields)
                    {
                        try
                        {
                            int idx = field.IndexOf(":");
                            string strColumn = field.Substring(0, idx - 1).Replace("\"", "");
                            // Every quote is removed from the value, so "x" becomes x and numbers
                            // arrive as text.
                            string strValue = field.Substring(idx + 1).Replace("\"", "");
                            dr[strColumn] = strValue;
                        }
                        catch (Exception)
                        {
                            throw new Exception(string.Format("Error Parsing Column Value : {0}", field));
                        }
                    }
                    dt.Rows.Add(dr);
                }
                WriteToLog("JsonStringToDataTable : ", "End");
            }
            catch (Exception ex)
            {
                WriteToLog("JsonStringToDataTable():Exception ----  ", (ex.InnerException != null ? ex.InnerException.Message : ex.Message) + "");
            }
            return dt;
        }

        /// <summary>
        /// Posts the text of jsonObject as a UTF-8 JSON body and blocks on the result. It returns
        /// the reason phrase, such as OK, or an empty string if the call throws. A new HttpClient
        /// is created and disposed on each call.
        /// </summary>
        private string PostJsonToGivenUrl(string url, Object jsonObject, string strTicketNo)
        {
            string strMsg = string.Empty;
            try
            {
                using (var client = new HttpClient())
                {
                    //POST WEBSERVICE JSON Issues
                    var content = new StringContent(jsonObject.ToString(), Encoding.UTF8, "application/json");
                    var result = client.PostAsync(url, content).Result;
                    strMsg = result.ReasonPhrase.ToString();
                    WriteToLog("ResultOfPost = " + result.ReasonPhrase.ToString(), strTicketNo);
                }

            }
            catch (Exception ex)
            {
                WriteToLog("Exception = " + ex.Message, "PostJsonToGivenUrl()" + ex?.ToString());
            }
            return strMsg;
        }
        /// <summary>
        /// Exports a DataTable to a one-sheet workbook through Excel COM. Values are copied into a
        /// 2D object array so the whole block is written in one Value2 assignment, and closing the
        /// workbook with save writes it to fileName. Errors are logged, not thrown, and the finally
        /// block always closes Excel and releases the COM objects.
        /// </summary>
        public void SalesValidationUsingExcelObject(DataTable dtRows, String fileName, String CName, string ReportTitle, string Control, string WC, string Criteria, bool isColumnHeader, bool isSrno)
        {
            Excel.Application xlApp = null;
            Excel.Workbook xlWorkBook = null;
            Excel._Worksheet xlWorkSheet = null;

            try
            {
                WriteToLog("SalesValidationUsingExcelObject", "Start");

                object misValue = System.Reflection.Missing.Value;
                xlApp = new Excel.Application();
                xlApp.SheetsInNewWorkbook = 1;
                xlWorkBook = xlApp.Workbooks.Add(misValue);
                xlWorkSheet = (Excel._Worksheet)xlWorkBook.Worksheets[1];
                // Splitting the window at row 1 and freezing panes keeps the header row visible
                // while scrolling.
                xlWorkSheet.Application.ActiveWindow.SplitRow = 1;
                xlWorkSheet.Application.ActiveWindow.FreezePanes = true;
                WriteToLog("SalesValidationUsingExcelObject", "Excel Object Created");

                int OFFSET_COL = 0;
                int colOffset = 0;
                int arrCol = 0;
                int rowNumber = 0;
                string strVal = "";

                OFFSET_COL = dtRows.Columns.Count;

                // 2D array for exporting
                object[,] arrObj = new object[dtRows.Rows.Count + 1, OFFSET_COL];
                string[,] arrColHeader = new string[1, OFFSET_COL];
                int arrRow = 0;

                foreach (DataRow rw in dtRows.Rows)
                {
                    colOffset = 0;
                    arrCol = 0;
                    rowNumber++;

                    foreach (DataColumn dc in dtRows.Columns)
                    {
                        // Column names are captured while reading the first row only. With zero
                        // rows the header array stays null and the header cells are written empty.
                        if (rowNumber == 1) //to get colnames for 1 time only
                        {
                            arrColHeader[0, colOffset] = dc.ColumnName;
                            colOffset++;
                        }

                        strVal = rw[dc].ToString();
                        // A numeric-looking value with a dot is stored as a decimal rounded to 3
                        // places, so 12.34567 becomes 12.346. Without a dot it becomes a double,
                        // so 007 becomes 7, and under a culture whose group separator is a comma,
                        // 1,200 becomes 1200.
                        if (IsNumber(strVal))
                        {
                            if (strVal.Contains("."))
                            {
                                arrObj[arrRow, arrCol] = Math.Round(Convert.ToDecimal(strVal), 3);
                            }
                            else
                            {
                                arrObj[arrRow, arrCol] = Convert.ToDouble(strVal);
                            }
                        }
                        else
                        {
                            arrObj[arrRow, arrCol] = strVal.Trim();
                        }
                        arrCol++;
                    }
                    arrRow++;
                }

                if (isColumnHeader)
                {
                    // The header fills row 1 across all columns, in bold with a light cyan fill.
                    xlWorkSheet.get_Range(xlWorkSheet.Cells[1, 1], xlWorkSheet.Cells[1, OFFSET_COL]).Value2 = arrColHeader;
                    xlWorkSheet.get_Range(xlWorkSheet.Cells[1, 1], xlWorkSheet.Cells[1, OFFSET_COL]).Font.Bold = true;
                    xlWorkSheet.get_Range(xlWorkSheet.Cells[1, 1], xlWorkSheet.Cells[1, OFFSET_COL]).Interior.Color = System.Drawing.ColorTranslator.ToOle(Color.LightCyan);
                }

                // Data starts at row 2. The range spans Rows + 1 rows, matching the array's row
                // count exactly.
                xlWorkSheet.get_Range(xlWorkSheet.Cells[2, 1], xlWorkSheet.Cells[dtRows.Rows.Count + 2, OFFSET_COL]).Value2 = arrObj; 

                // Only the first column is auto-fitted; every other column gets a fixed width of
                // 20.
                xlWorkSheet.get_Range(xlWorkSheet.Cells[2, 1], xlWorkSheet.Cells[dtRows.Rows.Count + 2, 1]).Columns.AutoFit();
                xlWorkSheet.get_Range(xlWorkSheet.Cells[2, 2], xlWorkSheet.Cells[dtRows.Rows.Count + 2, OFFSET_COL]).ColumnWidth = 20;

                WriteToLog("SalesValidationUsingExcelObject", "Excel Created successfully, " + fileName);
            }
            catch (Exception ex)
            {
                WriteToLog("Excel Creation failed", ex.ToString());
            }
            finally
            {
                // Turning off alerts stops Excel from prompting when the save overwrites a file.
                // Close(true, fileName) saves the workbook to fileName even after an earlier
                // failure.
                if (xlApp != null) xlApp.DisplayAlerts = false;
                xlWorkBook?.Close(true, fileName, Type.Missing);
                xlApp?.Workbooks.Close();

                xlApp?.Quit();

                // COM references are released from sheet to workbook to application, after Quit,
                // so the Excel process can end.
                releaseObject(xlWorkSheet);
                releaseObject(xlWorkBook);
                releaseObject(xlApp);

                WriteToLog("SalesValidationUsingExcelObject", "Excel Object Released");
            }
        }

        /// <summary>
        /// Builds the unmapped-item workbook from filtered rows in the same way as the sales
        /// export. It also adds each row's column 3 value to strDistributorList. The header and
        /// data ranges are written three columns narrower than the table.
        /// </summary>
        public void UnmappedItemsUsingExcelObject(DataRow[] dtRows, String fileName, String CName, string ReportTitle, string Control, string WC, string Criteria, bool isColumnHeader, bool isSrno)
        {
            Excel.Application xlApp = null;
            Excel.Workbook xlWorkBook = null;
            Excel._Worksheet xlWorkSheet = null;

            try
            {
                WriteToLog("UnmappedItemsUsingExcelObject", "Start");

                object misValue = System.Reflection.Missing.Value;
                xlApp = new Excel.Application();
                xlApp.SheetsInNewWorkbook = 1;
                xlWorkBook = xlApp.Workbooks.Add(misValue);
                xlWorkSheet = (Excel._Worksheet)xlWorkBook.Worksheets[1];

                WriteToLog("UnmappedItemsUsingExcelObject", "Excel Object Created");

                int OFFSET_COL = 0;
                int colOffset = 0;
                int arrCol = 0;
                int rowNumber = 0;
                string strVal = "";

                // dtRows[0] throws on an empty array. The catch logs it, and the finally block
                // still saves the blank workbook. The caller always passes at least one row.
                OFFSET_COL = dtRows[0].Table.Columns.Count;

                // 2D array for exporting
                object[,] arrObj = new object[dtRows.Length + 1, OFFSET_COL];
                string[,] arrColHeader = new string[1, OFFSET_COL];
                int arrRow = 0;

                foreach (DataRow rw in dtRows)
                {
                    colOffset = 0;
                    arrCol = 0;
                    rowNumber++;

                    // The membership test is a substring check on the joined text. A value already
                    // contained in an earlier entry is skipped: with AB12 already listed, AB1 is
                    // not added.
                    if (!strDistributorList.Contains(rw[3].ToString()))
                        strDistributorList += rw[3].ToString() + ", ";

                    foreach (DataColumn dc in rw.Table.Columns)
                    {
                        if (rowNumber > 0) //to get colnames for 1 time only
                        {
                            arrColHeader[0, colOffset] = dc.ColumnName;
                            colOffset++;
                        }

                        strVal = rw[dc].ToString();
                        if (IsNumber(strVal))
                        {
                            if (strVal.Contains("."))
                            {
                                arrObj[arrRow, arrCol] = Math.Round(Convert.ToDecimal(strVal), 3);
                            }
                            else
                            {
                                arrObj[arrRow, arrCol] = Convert.ToDouble(strVal);
                            }
                        }
                        else
                        {
                            arrObj[arrRow, arrCol] = strVal.Trim();
                        }
                        arrCol++;
                    }
                    arrRow++;
                }
                // After the arrays are filled, the width is reduced by three. The last three
                // columns of each row stay in the arrays but fall outside the written ranges.
                OFFSET_COL = OFFSET_COL - 3;
                if (isColumnHeader)
                {
                    xlWorkSheet.get_Range(xlWorkSheet.Cells[1, 1], xlWorkSheet.Cells[1, OFFSET_COL]).Value2 = arrColHeader;
                    xlWorkSheet.get_Range(xlWorkSheet.Cells[1, 1], xlWorkSheet.Cells[1, OFFSET_COL]).Font.Bold = true;
                    xlWorkSheet.get_Range(xlWorkSheet.Cells[1, 1], xlWorkSheet.Cells[1, OFFSET_COL]).Interior.Color = System.Drawing.ColorTranslator.ToOle(Color.LightCyan);
                }

                xlWorkSheet.get_Range(xlWorkSheet.Cells[2, 1], xlWorkSheet.Cells[dtRows.Length + 2, OFFSET_COL]).Value2 = arrObj;

                WriteToLog("UnmappedItemsUsingExcelObject", "Excel Created successfully, " + fileName);
            }
            catch (Exception ex)
            {
                WriteToLog("Excel Creation failed", ex.ToString());
            }
            finally
            {
                if (xlApp != null) xlApp.DisplayAlerts = false;
                xlWorkBook?.Close(true, fileName, Type.Missing);
                xlApp?.Workbooks.Close();

                xlApp?.Quit();

                releaseObject(xlWorkSheet);
                releaseObject(xlWorkBook);
                releaseObject(xlApp);

                WriteToLog("UnmappedItemsUsingExcelObject", "Excel Object Released");
            }
        }

        /// <summary>
        /// Accepts any run of digits, commas and dots, optionally led by minus signs. For example
        /// -12.5 and 1,2,3 pass, while 12a and an empty string fail.
        /// </summary>
        public bool IsNumber(string strValue)
        {
            if (Regex.Match(strValue, @"^-*[0-9,\.]+$").Success)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Drops one runtime reference to a COM object and forces a garbage collection on every
        /// call. Any exception, including one for a null argument, is swallowed, so releasing never
        /// interrupts the caller.
        /// </summary>
        private void releaseObject(Object exbook)
        {
            try
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(exbook);
                exbook = null;
            }
            catch (Exception ex)
            {
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Builds an HTML table as a string: one row of column names in plain td cells, then one
        /// row per data row. Cell text is inserted without HTML encoding, and callers later rewrite
        /// the angle brackets to the {{ }} form.
        /// </summary>
        public static string ConvertDataTableToHTML(DataTable dt)
        {
            string html = "<table border='1' >";
            //add header row
            html += "<tr>";
            for (int i = 0; i < dt.Columns.Count; i++)
                html += "<td>" + dt.Columns[i].ColumnName + "</td>";
            html += "</tr>";
            //add rows
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                html += "<tr>";
                for (int j = 0; j < dt.Columns.Count; j++)
                    html += "<td>" + dt.Rows[i][j].ToString() + "</td>";
                html += "</tr>";
            }
            html += "</table>";
            return html;
        }

        /// <summary>
        /// Queues one Telegram message through ImportXmlData. Its text is cut to 100 characters and
        /// followed by a space and strSMSInfoMessage, so a 150-character message keeps its first
        /// 100. Scheduler and expiry times are both set to now, in MMMM dd yyyy hh:mm tt form, and
        /// errors are only logged.
        /// </summary>
        public void WriteToPendingTelegramXML(String strTelegramId, String strMobile, String strMessage, String strTokenId, String strChatId)
        {
            try
            {
                ImportXmlData.PenddingTelegram PendingTelegramSMSXml = new ImportXmlData.PenddingTelegram();
                PendingTelegramSMSXml.TelegramID = strTelegramId;
                PendingTelegramSMSXml.MOBILE = strMobile;
                if (strMessage.Length > 100)
                    strMessage = strMessage.Substring(0, 100);
                PendingTelegramSMSXml.MESSAGE = strMessage + " " + strSMSInfoMessage;

                PendingTelegramSMSXml.FLAG = "FALSE";
                PendingTelegramSMSXml.DATE = System.DateTime.Now.ToString("yyyy-MM-dd");
                // SCHEDULERDATE and EXPIRYDATE get the same timestamp, built from a long month
                // name and a 12-hour clock.
                PendingTelegramSMSXml.SCHEDULERDATE = string.Format("{0:MMMM dd yyyy}", DateTime.Now) + " " + string.Format("{0:hh:mm tt}", DateTime.Now);
                PendingTelegramSMSXml.PENDINGFLAG = "TRUE";
                PendingTelegramSMSXml.EXPIRYDATE = string.Format("{0:MMMM dd yyyy}", DateTime.Now) + " " + string.Format("{0:hh:mm tt}", DateTime.Now);
                PendingTelegramSMSXml.TOKENID = strTokenId;
                PendingTelegramSMSXml.CHATID = strChatId;
                // The insert result only decides which log line is written; a false result is not
                // retried.
                bool blnFlag = importXMLData.insertteleXmlNode("", PendingTelegramSMSXml);
                if (blnFlag)
                {
                    WriteToLog("WriteToPendingXML ", "Entry Added Successfully for ChatId= " + strChatId);
                }
                else
                {
                    WriteToLog("WriteToPendingXML ", "Entry Adding Failed");
                }

            }
            catch (Exception ex)
            {
                WriteToLog("WriteToPendingSMSXML Error ", ex.Message);
            }
        }
        /// <summary>
        /// Queues one SMS through ImportXmlData. It uses the same 100-character cut, appended info
        /// text and timestamps as the Telegram writer, and logs instead of throwing.
        /// </summary>
        public void WriteToPendingSMSXML(String strSMSId, String strMobile, String strMessage)
        {
            try
            {
                ImportXmlData.PenddingSMSXml PendingSMSXml = new ImportXmlData.PenddingSMSXml();
                PendingSMSXml.SMSID = strSMSId;
                PendingSMSXml.MOBILE = strMobile;
                if (strMessage.Length > 100)
                    strMessage = strMessage.Substring(0, 100);
                PendingSMSXml.MSG = strMessage + " " + strSMSInfoMessage;
                PendingSMSXml.FLAG = "FALSE";
                PendingSMSXml.DATE = System.DateTime.Now.ToString("yyyy-MM-dd");
                PendingSMSXml.SCHEDULERDATE = string.Format("{0:MMMM dd yyyy}", DateTime.Now) + " " + string.Format("{0:hh:mm tt}", DateTime.Now);
                PendingSMSXml.PENDINGFLAG = "TRUE";
                PendingSMSXml.EXPIRYDATE = string.Format("{0:MMMM dd yyyy}", DateTime.Now) + " " + string.Format("{0:hh:mm tt}", DateTime.Now);
                bool blnFlag = importXMLData.insertXmlNodePendingSMS("", PendingSMSXml);
                if (blnFlag)
                {
                    WriteToLog("WriteToPendingXML ", "Entry Added Successfully for Mobile No. " + strMobile);
                }
                else
                {
                    WriteToLog("WriteToPendingXML ", "Entry Adding Failed");
                }

            }
            catch (Exception ex)
            {
                WriteToLog("WriteToPendingSMSXML Error ", ex.Message);
            }
        }

        /// <summary>
        /// Maps mail fields onto a PendingMailXML entry and hands it to insertXmlNode. An empty
        /// strId becomes "1". An attachment path selects HTML and Attachment; no attachment selects
        /// TEXT and BODY. strRuleLevel and strDistIdsForDetails only appear in the log line.
        /// </summary>
        public void WriteToPendingXML(String strSubject, String strMailBody, String strEmailId, String strCCEmailId, String strRuleLevel, String strDistIdsForDetails, String MailAttachmentsPath, String strCategory, String strId)
        {
            try
            {
                WriteToLog("WriteToPendingXML ", "Start");
                PendingMailXML PendingmailXml = new PendingMailXML();
                if (!String.IsNullOrEmpty(strId))
                {
                    PendingmailXml.ID = strId;
                }
                else
                {
                    PendingmailXml.ID = "1";
                }
                // The schedule time is the current time in the current culture's default text
                // form.
                PendingmailXml.ScheduledDateTime = DateTime.Now.ToString();
                PendingmailXml.MailFrom = strMailFrom;
                PendingmailXml.MailTo = strEmailId;

                // Only an exact empty string is replaced; a null CC stays null.
                if (strCCEmailId != "")
                    PendingmailXml.MailCC = strCCEmailId;
                else
                    PendingmailXml.MailCC = "";

                PendingmailXml.MailBCC = "";
                WriteToLog("WriteToPendingXML ", "MailAttachmentsPath = " + MailAttachmentsPath);
                if (!string.IsNullOrEmpty(MailAttachmentsPath))
                {
                    PendingmailXml.MailBodyFormat = "HTML";
                    PendingmailXml.MailImportance = "NORMAL";
                    PendingmailXml.MailAs = "Attachment";
                    PendingmailXml.MailAttachmentsPath = MailAttachmentsPath;
                }
                else
                {
                    PendingmailXml.MailBodyFormat = "TEXT";
                    PendingmailXml.MailImportance = "NORMAL";
                    PendingmailXml.MailAs = "BODY";
                    PendingmailXml.MailAttachmentsPath = "";
                }

                PendingmailXml.MailSubjet = strSubject;
                PendingmailXml.MailBody = strMailBody;

                PendingmailXml.SentOn = "";
                PendingmailXml.ZipAttachement = "";
                bool blnFlag = insertXmlNode(PendingmailXml);
                if (blnFlag)
                {
                    WriteToLog("WriteToPendingXML ", "Entry Added Successfully for EmailId " + strEmailId + " for Rule " + strRuleLevel + strDistIdsForDetails);
                }
                else
                {
                    WriteToLog("WriteToPendingXML ", "Entry Adding Failed");
                }
            }
            catch (Exception ex)
            {
                WriteToLog("WriteToPendingXML Error ", ex.Message);
            }
        }


        /// <summary>
        /// Writes one Mail element into a new XML file in PendingMailRaw, then moves it into
        /// PendingMail, so the complete file appears there in a single step. Returns true only when
        /// the save and the move both succeed; on any exception it logs and returns false.
        /// </summary>
        public bool insertXmlNode(PendingMailXML createelement)
        {
            bool blnReturnFlag = false;
            try
            {
                WriteToLog("insertXmlNode", "Start");
                string filepath, pfilepath;
                string destPath = string.Empty;
                // The file name carries a millisecond timestamp from its own DateTime.Now call.
                // The raw path appends PendingMailRaw directly to TORVOLORMailerPath, so that
                // setting must end with a separator for the file to land in the folder created
                // below.
                filepath = TORVOLORMailerPath + "PendingMailRaw\\PendingMail_Raw_" + DateTime.Now.ToString("ddMMyyyyHHmmssfff") + ".xml";
                pfilepath = TORVOLORMailerPath + "\\PendingMail\\PendingMail_Raw_" + DateTime.Now.ToString("ddMMyyyyHHmmssfff") + ".xml";

                destPath = TORVOLORMailerPath + "\\PendingMailRaw";

                WriteToLog("insertXmlNode", "Maile Details write in File -" + filepath);

                if (!Directory.Exists(destPath)) //create directory for destpath
                {
                    Directory.CreateDirectory(destPath);
                }


                // A fresh timestamped name normally does not exist yet, so this branch runs. The
                // other branch appends to an existing file, with identical fields.
                if (File.Exists(filepath) == false)
                {
                    // CreateXMLfile writes a UTF-8 declaration and an empty PendingMail root, and
                    // that document is reloaded here. If creation failed, the Load call throws
                    // into this method's catch.
                    CreateXMLfile(filepath, "PendingMail");
                    System.Xml.XmlDocument Doc = new System.Xml.XmlDocument();
                    Doc.Load(filepath);
                    // Each Mail element always gets the same fourteen children in the same order.
                    System.Xml.XmlNode nodeincident = Doc.CreateNode(System.Xml.XmlNodeType.Element, "Mail", null);

                    System.Xml.XmlNode nodeID = Doc.CreateElement("ID");
                    nodeID.InnerText = createelement.ID;

                    System.Xml.XmlNode nodeScheduledDateTime = Doc.CreateElement("ScheduledDateTime");
                    nodeScheduledDateTime.InnerText = createelement.ScheduledDateTime;

                    System.Xml.XmlNode nodeMailFrom = Doc.CreateElement("MailFrom");
                    nodeMailFrom.InnerText = createelement.MailFrom;

                    System.Xml.XmlNode nodeMailTo = Doc.CreateElement("MailTo");
                    nodeMailTo.InnerText = createelement.MailTo;

                    System.Xml.XmlNode nodeMailCC = Doc.CreateElement("MailCC");
                    nodeMailCC.InnerText = createelement.MailCC;

                    System.Xml.XmlNode nodeMailBCC = Doc.CreateElement("MailBCC");
                    nodeMailBCC.InnerText = createelement.MailBCC;

                    System.Xml.XmlNode nodeMailBodyFormat = Doc.CreateElement("MailBodyFormat");
                    nodeMailBodyFormat.InnerText = createelement.MailBodyFormat;

                    System.Xml.XmlNode nodeMailImportance = Doc.CreateElement("MailImportance");
                    nodeMailImportance.InnerText = createelement.MailImportance;

                    System.Xml.XmlNode nodeMailSubjet = Doc.CreateElement("MailSubjet");
                    nodeMailSubjet.InnerText = createelement.MailSubjet;

                    System.Xml.XmlNode nodeMailBody = Doc.CreateElement("MailBody");
                    nodeMailBody.InnerText = createelement.MailBody;

                    System.Xml.XmlNode nodeMailAs = Doc.CreateElement("MailAs");
                    nodeMailAs.InnerText = createelement.MailAs;

                    System.Xml.XmlNode nodeMailAttachmentsPath = Doc.CreateElement("MailAttachmentsPath");
                    nodeMailAttachmentsPath.InnerText = createelement.MailAttachmentsPath;

                    System.Xml.XmlNode nodeSentOn = Doc.CreateElement("SentOn");
                    nodeSentOn.InnerText = createelement.SentOn;

                    System.Xml.XmlNode nodeZipAttachement = Doc.CreateElement("ZipAttachement");
                    nodeZipAttachement.InnerText = createelement.ZipAttachement;

                    nodeincident.AppendChild(nodeID);
                    nodeincident.AppendChild(nodeScheduledDateTime);
                    nodeincident.AppendChild(nodeMailFrom);
                    nodeincident.AppendChild(nodeMailTo);
                    nodeincident.AppendChild(nodeMailCC);
                    nodeincident.AppendChild(nodeMailBCC);
                    nodeincident.AppendChild(nodeMailBodyFormat);
                    nodeincident.AppendChild(nodeMailImportance);
                    nodeincident.AppendChild(nodeMailSubjet);
                    nodeincident.AppendChild(nodeMailBody);
                    nodeincident.AppendChild(nodeMailAs);
                    nodeincident.AppendChild(nodeMailAttachmentsPath);
                    nodeincident.AppendChild(nodeSentOn);
                    nodeincident.AppendChild(nodeZipAttachement);

                    Doc.DocumentElement.AppendChild(nodeincident);
                    Doc.Save(filepath);
                    blnReturnFlag = true;
                }
                else
                {
                    System.Xml.XmlDocument Doc = new System.Xml.XmlDocument();
                    Doc.Load(filepath);
                    System.Xml.XmlNode nodeincident = Doc.CreateNode(System.Xml.XmlNodeType.Element, "Mail", null);

                    System.Xml.XmlNode nodeID = Doc.CreateElement("ID");
                    nodeID.InnerText = createelement.ID;

                    System.Xml.XmlNode nodeScheduledDateTime = Doc.CreateElement("ScheduledDateTime");
                    nodeScheduledDateTime.InnerText = createelement.ScheduledDateTime;

                    System.Xml.XmlNode nodeMailFrom = Doc.CreateElement("MailFrom");
                    nodeMailFrom.InnerText = createelement.MailFrom;

                    System.Xml.XmlNode nodeMailTo = Doc.CreateElement("MailTo");
                    nodeMailTo.InnerText = createelement.MailTo;

                    System.Xml.XmlNode nodeMailCC = Doc.CreateElement("MailCC");
                    nodeMailCC.InnerText = createelement.MailCC;

                    System.Xml.XmlNode nodeMailBCC = Doc.CreateElement("MailBCC");
                    nodeMailBCC.InnerText = createelement.MailBCC;

                    System.Xml.XmlNode nodeMailBodyFormat = Doc.CreateElement("MailBodyFormat");
                    nodeMailBodyFormat.InnerText = createelement.MailBodyFormat;

                    System.Xml.XmlNode nodeMailImportance = Doc.CreateElement("MailImportance");
                    nodeMailImportance.InnerText = createelement.MailImportance;

                    System.Xml.XmlNode nodeMailSubjet = Doc.CreateElement("MailSubjet");
                    nodeMailSubjet.InnerText = createelement.MailSubjet;

                    System.Xml.XmlNode nodeMailBody = Doc.CreateElement("MailBody");
                    nodeMailBody.InnerText = createelement.MailBody;

                    System.Xml.XmlNode nodeMailAs = Doc.CreateElement("MailAs");
                    nodeMailAs.InnerText = createelement.MailAs;

                    System.Xml.XmlNode nodeMailAttachmentsPath = Doc.CreateElement("MailAttachmentsPath");
                    nodeMailAttachmentsPath.InnerText = createelement.MailAttachmentsPath;

                    System.Xml.XmlNode nodeSentOn = Doc.CreateElement("SentOn");
                    nodeSentOn.InnerText = createelement.SentOn;

                    System.Xml.XmlNode nodeZipAttachement = Doc.CreateElement("ZipAttachement");
                    nodeZipAttachement.InnerText = createelement.ZipAttachement;

                    nodeincident.AppendChild(nodeID);
                    nodeincident.AppendChild(nodeScheduledDateTime);
                    nodeincident.AppendChild(nodeMailFrom);
                    nodeincident.AppendChild(nodeMailTo);
                    nodeincident.AppendChild(nodeMailCC);
                    nodeincident.AppendChild(nodeMailBCC);
                    nodeincident.AppendChild(nodeMailBodyFormat);
                    nodeincident.AppendChild(nodeMailImportance);
                    nodeincident.AppendChild(nodeMailSubjet);
                    nodeincident.AppendChild(nodeMailBody);
                    nodeincident.AppendChild(nodeMailAs);
                    nodeincident.AppendChild(nodeMailAttachmentsPath);
                    nodeincident.AppendChild(nodeSentOn);
                    nodeincident.AppendChild(nodeZipAttachement);

                    Doc.DocumentElement.AppendChild(nodeincident);
                    Doc.Save(filepath);
                    blnReturnFlag = true;
                }
                WriteToLog("insertXmlNode", "End");
                // File.Move throws if the PendingMail folder does not exist or the target name is
                // taken. The method then returns false, and the raw file stays where it was saved.
                File.Move(filepath, pfilepath);
            }
            catch (Exception ex)
            {
                blnReturnFlag = false;
                WriteToLog("insertXmlNode method ", ex.ToString());
            }
            return blnReturnFlag;
        }

        /// <summary>
        /// Appends a separator line, the current time and "FunctionName ### message" to the dated
        /// file in a Log folder next to the executable. Any failure is swallowed, so logging never
        /// breaks a caller.
        /// </summary>
        public void WriteToLog(string FunctionName, string message)
        {
            try
            {
                logFilePath = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
                logFilePath += @"//Log//";

                if (!Directory.Exists(logFilePath)) //create directory for destpath
                {
                    Directory.CreateDirectory(logFilePath);
                }

                TextWriter logfile;
                if (!File.Exists(logFilePath + logFile))
                {
                    FileStream fs = File.Create(logFilePath + logFile);
                    fs.Close();
                }
                // The writer opens in append mode and is closed after each entry, so every entry
                // is on disk before the call returns.
                logfile = new StreamWriter(logFilePath + logFile, true);
                logfile.WriteLine(" ------------------------------------------- ");
                logfile.WriteLine(DateTime.Now);
                logfile.WriteLine(FunctionName + @" ### " + message);
                logfile.Close();
            }
            catch (Exception ex)
            {
                string s = ex.Message;
            }
        }
        /// <summary>
        /// Creates an XML file with a UTF-8 declaration and an empty root element with the given
        /// name, overwriting any file at that path. Errors are logged, not thrown.
        /// </summary>
        public void CreateXMLfile(string path, string RootNamestr)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
                XmlElement root = doc.CreateElement(RootNamestr);
                doc.InsertBefore(xmldecl, doc.DocumentElement);
                doc.AppendChild(root);
                doc.Save(path);
            }
            catch (Exception ex)
            {
                WriteToLog("Exception(CreateXMLfile()):", ex.ToString());
            }
        }

        /// <summary>
        /// Copies one WhatsApp row into a PendingWhatsAppXml entry, with the row Id in SMSID, and
        /// writes it under TORVOLORMailerPath. Errors are logged, not thrown.
        /// </summary>
        public void WriteToPendingWhatsAppXML(String strId, String ScheduledDateTime, String Mobile, String Template, String Type, String Parameter, String Path, String Filename, String SentOn)
        {
            try
            {
                WriteToLog("WriteToPendingWhatsAppXML ", "Start");
                ImportXmlData.PendingWhatsAppXml PendingWhatsAppXml = new ImportXmlData.PendingWhatsAppXml();
                PendingWhatsAppXml.SMSID = strId;
                PendingWhatsAppXml.ScheduledDateTime = ScheduledDateTime;
                PendingWhatsAppXml.Mobile = Mobile;
                PendingWhatsAppXml.Template = Template;
                PendingWhatsAppXml.Type = Type;
                PendingWhatsAppXml.Parameter = Parameter;
                PendingWhatsAppXml.Path = Path;
                PendingWhatsAppXml.Filename = Filename;
                PendingWhatsAppXml.SentOn = SentOn;
                bool blnFlag = insertXmlNodePendingWhatsApp(TORVOLORMailerPath,PendingWhatsAppXml);
                if (blnFlag)
                {
                    WriteToLog("WriteToPendingWhatsAppXML ", "Entry Added Successfully for Mobile " + Mobile);
                }
                else
                {
                    WriteToLog("WriteToPendingWhatsAppXML ", "Entry Adding Failed");
                }

            }
            catch (Exception ex)
            {
                WriteToLog("WriteToPendingWhatsAppXML Error ", ex.Message);
            }
        }

        /// <summary>
        /// Writes one WHATSAPPMSG element into a new timestamped file in PendingWhatsAppRaw and
        /// then moves it to PendingWhatsApp. When writing a new file it also decodes the base64
        /// Filename content into a file under the Settings:ImageFilePath folder. Returns false and
        /// logs on any exception.
        /// </summary>
        public bool insertXmlNodePendingWhatsApp(string path, ImportXmlData.PendingWhatsAppXml createelements)
        {
            bool blnReturnFlag = false;
            try
            {
                string destPath = string.Empty;
                string filepath = string.Empty;
                string pfilepath = string.Empty;
                if (String.IsNullOrEmpty(path))
                {
                    filepath = path + "\\PendingWhatsAppRaw\\PendingWhatsApp_Raw_" + DateTime.Now.ToString("ddMMyyyyHHmmssfff") + ".xml";
                    pfilepath = "\\PendingWhatsApp\\PendingWhatsApp_Raw_" + DateTime.Now.ToString("ddMMyyyyHHmmssfff") + ".xml";
                    destPath = path + "\\PendingWhatsAppRaw";
                    if (!Directory.Exists(destPath)) //create directory for destpath
                    {
                        Directory.CreateDirectory(destPath);
                    }
                    
                }
                else
                {
                    filepath = path + "PendingWhatsAppRaw\\PendingWhatsApp_Raw_" + DateTime.Now.ToString("ddMMyyyyHHmmssfff") + ".xml";
                    pfilepath = path + "\\PendingWhatsApp\\PendingWhatsApp_Raw_" + DateTime.Now.ToString("ddMMyyyyHHmmssfff") + ".xml";
                    destPath = path + "\\PendingWhatsAppRaw";
                    if (!Directory.Exists(destPath)) //create directory for destpath
                    {
                        Directory.CreateDirectory(destPath);
                    }
                }
                
                if (File.Exists(filepath) == false)
                {
                    CreateXMLfile(filepath, "PendingWhatsApp");
                    System.Xml.XmlDocument Doc = new System.Xml.XmlDocument();
                    Doc.Load(filepath);
                    System.Xml.XmlNode nodeincident = Doc.CreateNode(System.Xml.XmlNodeType.Element, "WHATSAPPMSG", null);

                    System.Xml.XmlNode nodeSMSId = Doc.CreateElement("SMSID");
                    nodeSMSId.InnerText = createelements.SMSID;

                    System.Xml.XmlNode nodeSCHEDULEDDATETIME = Doc.CreateElement("SCHEDULEDDATETIME");
                    nodeSCHEDULEDDATETIME.InnerText = createelements.ScheduledDateTime;

                    System.Xml.XmlNode nodeMOBILE = Doc.CreateElement("MOBILE");
                    nodeMOBILE.InnerText = createelements.Mobile;

                    System.Xml.XmlNode nodeTEMPLATE = Doc.CreateElement("TEMPLATE");
                    nodeTEMPLATE.InnerText = createelements.Template;

                    System.Xml.XmlNode nodeTYPE = Doc.CreateElement("TYPE");
                    nodeTYPE.InnerText = createelements.Type;

                    System.Xml.XmlNode nodePARAMETER = Doc.CreateElement("PARAMETER");
                    if (!string.IsNullOrWhiteSpace(createelements.Parameter))
                    {
                        // Parameter text is split on '|' into PARAM0, PARAM1 and so on. Blank
                        // pieces are skipped without using a number, so "a||b" gives PARAM0=a and
                        // PARAM1=b.
                        string[] ParamRec = createelements.Parameter.Split('|');
                        int v = 0;

                        foreach (string ParamRec1 in ParamRec)
                        {
                            if (!string.IsNullOrWhiteSpace(ParamRec1))
                            {
                                System.Xml.XmlNode nodePARAM = Doc.CreateElement("PARAM" + v);
                                nodePARAM.InnerText = ParamRec1.Trim();
                                nodePARAMETER.AppendChild(nodePARAM);
                                v++;
                            }
                        }
                    }
                    else
                    {
                        nodePARAMETER.InnerText = "";
                    }

                    System.Xml.XmlNode nodePATH = Doc.CreateElement("PATH");
                    // In a new file, PATH gets the image folder setting prepended, while FILENAME
                    // holds the bare Path value.
                    if(!string.IsNullOrEmpty(createelements.Path))
                        nodePATH.InnerText = ConfigurationManager.AppSettings["Settings:ImageFilePath"] + createelements.Path;
                    
                    System.Xml.XmlNode nodeFILENAME = Doc.CreateElement("FILENAME");
                    nodeFILENAME.InnerText = createelements.Path;

                    // Filename carries base64 data. Image templates are written through
                    // Base64ToImage, which may compress them; any other template is decoded and
                    // written byte for byte through UploadFileBytes.
                    if (createelements.Filename != "")
                    {
                        if (createelements.Template.ToLower().Equals("image_template"))
                        {
                            Base64ToImage(createelements.Path, createelements.Filename, ConfigurationManager.AppSettings["Settings:ImageFilePath"]);
                        }
                        else
                        {
                            UploadFileBytes(createelements.Path, System.Convert.FromBase64String(createelements.Filename), 0, ConfigurationManager.AppSettings["Settings:ImageFilePath"]);
                        }
                    }

                    System.Xml.XmlNode nodeSENTON = Doc.CreateElement("SENTON");
                    nodeSENTON.InnerText = createelements.SentOn;

                    nodeincident.AppendChild(nodeSMSId);
                    nodeincident.AppendChild(nodeSCHEDULEDDATETIME);
                    nodeincident.AppendChild(nodeMOBILE);
                    nodeincident.AppendChild(nodeTEMPLATE);
                    nodeincident.AppendChild(nodeTYPE);
                    nodeincident.AppendChild(nodePARAMETER);
                    nodeincident.AppendChild(nodePATH);
                    nodeincident.AppendChild(nodeFILENAME);
                    nodeincident.AppendChild(nodeSENTON);

                    Doc.DocumentElement.AppendChild(nodeincident);
                    Doc.Save(filepath);
                    blnReturnFlag = true;
                }
                else
                {
                    System.Xml.XmlDocument Doc = new System.Xml.XmlDocument();
                    Doc.Load(filepath);
                    System.Xml.XmlNode nodeincident = Doc.CreateNode(System.Xml.XmlNodeType.Element, "WHATSAPPMSG", null);

                    System.Xml.XmlNode nodeSMSId = Doc.CreateElement("SMSID");
                    nodeSMSId.InnerText = createelements.SMSID;

                    System.Xml.XmlNode nodeSCHEDULEDDATETIME = Doc.CreateElement("SCHEDULEDDATETIME");
                    nodeSCHEDULEDDATETIME.InnerText = createelements.ScheduledDateTime;

                    System.Xml.XmlNode nodeMOBILE = Doc.CreateElement("MOBILE");
                    nodeMOBILE.InnerText = createelements.Mobile;

                    System.Xml.XmlNode nodeTEMPLATE = Doc.CreateElement("TEMPLATE");
                    nodeTEMPLATE.InnerText = createelements.Template;

                    System.Xml.XmlNode nodeTYPE = Doc.CreateElement("TYPE");
                    nodeTYPE.InnerText = createelements.Type;

                    System.Xml.XmlNode nodePARAMETER = Doc.CreateElement("PARAMETER");
                    if (!string.IsNullOrWhiteSpace(createelements.Parameter))
                    {
                        string[] ParamRec = createelements.Parameter.Split('|');
                        int v = 0;

                        foreach (string ParamRec1 in ParamRec)
                        {
                            if (!string.IsNullOrWhiteSpace(ParamRec1))
                            {
                                System.Xml.XmlNode nodePARAM = Doc.CreateElement("PARAM" + v);
                                nodePARAM.InnerText = ParamRec1.Trim();
                                nodePARAMETER.AppendChild(nodePARAM);
                                v++;
                            }
                        }
                    }
                    else
                    {
                        nodePARAMETER.InnerText = "";
                    }


                    // When the file already exists, PATH and FILENAME take the raw values, and the
                    // base64 content is neither decoded nor written to disk.
                    System.Xml.XmlNode nodePATH = Doc.CreateElement("PATH");
                    nodePATH.InnerText = createelements.Path;

                    System.Xml.XmlNode nodeFILENAME = Doc.CreateElement("FILENAME");
                    nodeFILENAME.InnerText = createelements.Filename;

                    System.Xml.XmlNode nodeSENTON = Doc.CreateElement("SENTON");
                    nodeSENTON.InnerText = createelements.SentOn;

                    nodeincident.AppendChild(nodeSMSId);
                    nodeincident.AppendChild(nodeSCHEDULEDDATETIME);
                    nodeincident.AppendChild(nodeMOBILE);
                    nodeincident.AppendChild(nodeTEMPLATE);
                    nodeincident.AppendChild(nodeTYPE);
                    nodeincident.AppendChild(nodePARAMETER);
                    nodeincident.AppendChild(nodePATH);
                    nodeincident.AppendChild(nodeFILENAME);
                    nodeincident.AppendChild(nodeSENTON);

                    Doc.DocumentElement.AppendChild(nodeincident);
                    Doc.Save(filepath);
                    blnReturnFlag = true;
                }
                // The move to the pending folder makes the finished file appear there in one step.
                // It throws if that folder is absent, which leads to false.
                File.Move(filepath, pfilepath);
            }
            catch (Exception ex)
            {
                blnReturnFlag = false;
                WriteToLog("Exception(insertXmlNodePendingWhatsApp()):", ex.ToString());
            }
            return blnReturnFlag;
        }

        /// <summary>
        /// Decodes base64 image data and writes it to the folder path plus imageName, creating the
        /// folder first. Names are joined by concatenation, so the folder setting must end with a
        /// separator. With ImageCompression set to TRUE, the bytes are first passed through
        /// Resize2Max50Kbytes.
        /// </summary>
        public void Base64ToImage(string imageName, string base64ImageRepresentation, string strfilepath)
        {
            string filepath = strfilepath;
            try
            {
                if (!Directory.Exists(filepath)) //create directory for destpath
                {
                    Directory.CreateDirectory(filepath);
                }
                filepath = filepath + imageName;

                byte[] bytes = Convert.FromBase64String(base64ImageRepresentation);
                // A missing ImageCompression setting makes ToUpper throw, and the catch below logs
                // it, so nothing is written.
                if (ConfigurationManager.AppSettings["ImageCompression"].ToUpper().Equals("TRUE"))
                {
                    byte[] Finalimage = Resize2Max50Kbytes(bytes);
                    // If resizing failed, Finalimage is null and WriteAllBytes throws, which is
                    // logged the same way.
                    File.WriteAllBytes(filepath, Finalimage);
                }
                else
                {
                    File.WriteAllBytes(filepath, bytes);
                }
            }

            catch (Exception ex)
            {
                WriteToLog("Exception(Base64ToImage()):", ex.ToString());
            }
        }

        /// <summary>
        /// Writes a byte buffer into a file at the given offset. An offset of 0 first creates or
        /// truncates the file. The target folder is cut at its first underscore, so "Images_A"
        /// becomes "Images". An empty folder falls back to the upload_path setting. Returns true on
        /// success and false after logging any error.
        /// </summary>
        public bool UploadFileBytes(string FileName, byte[] buffer, long Offset, string strPassTargetFolderPath)
        {
            bool blnflag = false;
            try
            {
                String targetFilepath = "";
                WriteToLog("UploadFileBytes", "started");

                if (strPassTargetFolderPath != "")
                {
                    if (strPassTargetFolderPath.Contains("_"))
                    {
                        strPassTargetFolderPath = strPassTargetFolderPath.Substring(0, strPassTargetFolderPath.IndexOf('_'));
                    }
                    targetFilepath = Path.Combine(strPassTargetFolderPath, FileName); //For image use case
                }
                else
                {
                    targetFilepath = Path.Combine(ConfigurationManager.AppSettings["upload_path"], FileName);
                }

                WriteToLog("FilePath ", targetFilepath);

                // File.Create empties an existing file, so a write at offset 0 replaces any
                // previous content.
                if (Offset == 0) System.IO.File.Create(targetFilepath).Close();
                using (FileStream fs = new FileStream(targetFilepath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    fs.Seek(Offset, System.IO.SeekOrigin.Begin);
                    fs.Write(buffer, 0, buffer.Length);
                }

                blnflag = true;

                WriteToLog("UploadFileBytes ", " Ended" + System.Environment.NewLine);
            }
            catch (Exception ex)
            {
                blnflag = false;
                WriteToLog("UploadFileBytes ERROR : ", ex.Message);
            }
            return blnflag;
        }

        /// <summary>
        /// Shrinks an encoded image until its size is within the ImageSize setting. Each pass
        /// re-encodes the original in its own format at a smaller scale: 100%, then 95%, 90% and so
        /// on. An image already within the limit is returned unchanged. Any failure, including a
        /// scale that reaches zero width, returns null after logging.
        /// </summary>
        public byte[] Resize2Max50Kbytes(byte[] byteImageIn)
        {
            byte[] byteArrayImageOut = byteImageIn;

            try
            {
                double ratio = 1;
                MemoryStream msImgInBytes = new MemoryStream(byteImageIn, 0, byteImageIn.Length);
                Image imgIn = Image.FromStream(msImgInBytes);

                // The limit is read from configuration on every pass. A missing or non-numeric
                // ImageSize throws and leads to the null result.
                while (byteArrayImageOut.Length > Convert.ToInt32(ConfigurationManager.AppSettings["ImageSize"].ToString()))
                {
                    Bitmap imgOut = new Bitmap(imgIn, new Size((int)(imgIn.Width * ratio), (int)(imgIn.Height * ratio)));
                    MemoryStream msImgOutBytes = new MemoryStream();
                    imgOut.Save(msImgOutBytes, imgIn.RawFormat);
                    imgOut.Dispose();
                    byteArrayImageOut = msImgOutBytes.ToArray();
                    msImgOutBytes.Dispose();
                    msImgOutBytes.Close();
                    // The scale drops by five points per pass, so an image that needs 80% scale to
                    // fit takes five passes.
                    ratio = ratio - 0.05f;
                }
                imgIn.Dispose();
            }
            catch (Exception ex)
            {
                byteArrayImageOut = null;

                WriteToLog("Exception(Resize2Max50Kbytes()):", ex.ToString());
            }

            return byteArrayImageOut;
        }
    }
}
