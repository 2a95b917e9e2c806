// Stand-in for the DNF issue-tracker web API (the tracker can't be had here): HTTP on 127.0.0.1:5080
// under /api/DNF/, issues kept in memory. CreateBulkIssues opens issues, GetDNFIssuesDetails lists those
// of a client and category created on the given dates, IsWorkingDay answers false on Sundays.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

record Issue(int IssueId, string ClientAlias, string TicketNo, string Category, string Remark, string Summary, DateTime Created);

record PostedIssue(string ClientAlias, string DistributorERPCode, string TicketNo, string Division, string Remark, string RequestFrom, string CreatedBy, string Category);

static class DnfTracker
{
    static readonly List<Issue> Issues = new List<Issue>();
    static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static void Main(string[] args)
    {
        string prefix = "http://127.0.0.1:" + (args.Length > 0 ? args[0] : "5080") + "/api/DNF/";
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine("DNF tracker stand-in listening on " + prefix);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try
            {
                Answer(context);
            }
            catch (Exception e) when (e is JsonException || e is FormatException)
            {
                Reply(context, 400, e.Message);
            }
        }
    }

    static void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        string action = request.Url.AbsolutePath.Substring(request.Url.AbsolutePath.LastIndexOf('/') + 1);
        Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
        if (action == "CreateBulkIssues" && request.HttpMethod == "POST")
        {
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            lock (Issues)
                foreach (PostedIssue posted in JsonSerializer.Deserialize<List<PostedIssue>>(body))
                    Issues.Add(new Issue(1001 + Issues.Count, posted.ClientAlias, posted.TicketNo, posted.Category, posted.Remark,
                        posted.Category + " " + posted.DistributorERPCode + " " + posted.Division + " (" + posted.RequestFrom + ")", DateTime.Today));
            Reply(context, 200, "true");
        }
        else if (action == "GetDNFIssuesDetails" && request.HttpMethod == "GET")
        {
            var dates = (request.QueryString["CreatedDates"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(d => DateTime.ParseExact(d, "dd-MMM-yyyy", CultureInfo.InvariantCulture)).ToList();
            lock (Issues)
            {
                var data = Issues.Where(i => i.ClientAlias == request.QueryString["ClientAlias"] && i.Category == request.QueryString["Category"] && dates.Contains(i.Created))
                    .Select(i => new { TicketId = i.TicketNo, IssueId = i.IssueId.ToString(), i.Remark, i.Summary });
                Reply(context, 200, JsonSerializer.Serialize(new { Data = data }, Json));
            }
        }
        else if (action == "IsWorkingDay" && request.HttpMethod == "GET")
        {
            DateTime day = DateTime.ParseExact(request.QueryString["WorkingDate"] ?? "", "dd-MMM-yyyy", CultureInfo.InvariantCulture);
            Reply(context, 200, day.DayOfWeek == DayOfWeek.Sunday ? "false" : "true");
        }
        else
        {
            Reply(context, 404, "Not found");
        }
    }

    static void Reply(HttpListenerContext context, int status, string text)
    {
        byte[] body = Encoding.UTF8.GetBytes(text);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }
}
