using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using DalviRel.Security;
using DalviRel.Security.JSON;

namespace Servers
{
    /// <summary>
    /// Stand-in for the membership service and the shots service, which can't be reached here.
    /// One HttpListener on 127.0.0.1 serves both: membership transactions under MMS.asmx/, shot
    /// rows under shots/. Members come from a members file (see members.txt).
    /// </summary>
    public class ServersStandIn : IDisposable
    {
        private static readonly string[] ShotColumns = { "esn", "deviceShotCount", "deviceShotCountDate", "clientShotCount", "clientshotCountDate", "clientDate", "clientUuid" };

        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, MMSData> _members = new Dictionary<string, MMSData>();
        private readonly Dictionary<string, string> _transactions = new Dictionary<string, string>();
        private readonly Dictionary<string, Dictionary<string, string>> _shotRows = new Dictionary<string, Dictionary<string, string>>();

        public ServersStandIn(int port, string membersFile)
        {
            Url = "http://127.0.0.1:" + port + "/";
            foreach (string line in File.ReadAllLines(membersFile))
            {
                string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 8 || f[0].StartsWith("#"))
                    continue;
                var record = new MMSData
                {
                    ESNVerificationCode = f[0],
                    Registered = f[1] == "yes",
                    MemberLastName = f[2],
                    MembershipPackDate = DateTime.Today.AddDays(int.Parse(f[3])),
                    MembershipExpireDate = DateTime.Today.AddDays(int.Parse(f[4])),
                    FirstUseDate = DateTime.Today.AddDays(int.Parse(f[5])),
                    TotalShotsTaken = short.Parse(f[6]),
                    TotalShotsTakenLastUpdatedDate = DateTime.Today.AddDays(int.Parse(f[7])),
                };
                if (f.Length > 8)
                    foreach (string bit in f[8].Split(','))
                        record.FeatureFlags.Set(int.Parse(bit), true);
                _members[f[0]] = record;
            }
            _listener.Prefixes.Add(Url);
        }

        public string Url { get; }

        public string MMSServiceUrl => Url + "MMS.asmx/";

        public string ShotsServiceUrl => Url + "shots/";

        public Action<string> Log { get; set; } = Console.WriteLine;

        public Dictionary<string, string> ShotRow(string esn)
        {
            lock (_members)
                return _shotRows.TryGetValue(esn, out var row) ? new Dictionary<string, string>(row) : null;
        }

        public void Start()
        {
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }
            var query = HttpUtility.ParseQueryString(context.Request.Url.Query);
            string call = context.Request.Url.Segments.Last();
            string answer;
            lock (_members)
                answer = Answer(call, query);
            Log("[servers] " + call + " " + context.Request.Url.Query + " -> " + (answer.Length > 200 ? answer.Substring(0, 200) + "..." : answer));
            byte[] body = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private string Answer(string call, System.Collections.Specialized.NameValueCollection query)
        {
            switch (call)
            {
                case "StartMobileTransaction":
                    string token = Guid.NewGuid().ToString("N");
                    _transactions[token] = query["esn"] ?? "";
                    return Base64Xml(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes("<Transaction><Token>" + token + "</Token></Transaction>")).ToArray());
                case "GetDalviRelData":
                    return Base64Xml(Encoding.UTF8.GetBytes(MembershipXml(query["SecurityToken"] ?? "")));
                case "StopMobileTransaction":
                    bool closed = _transactions.Remove(query["SecurityToken"] ?? "");
                    return Base64Xml(Encoding.UTF8.GetBytes("<Transaction><Closed>" + closed + "</Closed></Transaction>"));
                case "get_shot_count.php":
                case "add_shot_count.php":
                    if (string.IsNullOrEmpty(query["dev"]))
                        return "{\"code\":401,\"status\":\"error\",\"data\":{},\"message\":\"developer key missing\"}";
                    return call == "get_shot_count.php" ? GetShots(query["esn"] ?? "") : AddShots(query["data"]);
                default:
                    return "<error>unknown call " + call + "</error>";
            }
        }

        private string MembershipXml(string token)
        {
            if (!_transactions.TryGetValue(token, out string esn))
                return "<MembershipData><Error>unknown token</Error></MembershipData>";
            if (!_members.TryGetValue(esn, out MMSData record))
                return "<MembershipData><Error>unknown ESN</Error></MembershipData>";
            byte[] info = Convert.FromHexString(record.PackToString(1024));
            byte[] key = Encoding.UTF8.GetBytes(esn);
            Decode.GetMembershipInfo(ref info, ref key);
            return "<MembershipData><ESN>" + esn + "</ESN><MembershipInfo>0x" + Convert.ToHexString(info) + "</MembershipInfo></MembershipData>";
        }

        private string GetShots(string esn)
        {
            var columns = new JSONObject { type = JSONObject.Type.ARRAY };
            foreach (string column in ShotColumns)
                columns.list.Add(new JSONObject { type = JSONObject.Type.STRING, str = column });
            var rows = new JSONObject { type = JSONObject.Type.ARRAY };
            if (_shotRows.TryGetValue(esn, out var row))
            {
                var values = new JSONObject { type = JSONObject.Type.ARRAY };
                foreach (string column in ShotColumns)
                    values.list.Add(new JSONObject { type = JSONObject.Type.STRING, str = row[column] });
                rows.list.Add(values);
            }
            var table = new JSONObject();
            table.AddField("COLUMNS", columns);
            table.AddField("DATA", rows);
            var data = new JSONObject();
            data.AddField("data", table);
            return Success(data);
        }

        private string AddShots(string text)
        {
            Dictionary<string, string> fields = new JSONObject(text ?? "").GetField("data").ToDictionary();
            var row = new Dictionary<string, string>();
            foreach (string column in ShotColumns)
                row[column] = fields.TryGetValue(column == "clientshotCountDate" ? "clientShotCountDate" : column, out string value) ? value : "";
            _shotRows[row["esn"]] = row;
            return Success(new JSONObject());
        }

        private static string Success(JSONObject data)
        {
            var json = new JSONObject();
            json.AddField("code", "0");
            json.AddField("status", "success");
            json.AddField("data", data);
            json.AddField("message", (string)null);
            return json.ToString();
        }

        public static string Base64Xml(byte[] content)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Response><base64Binary>" + Convert.ToBase64String(content) + "</base64Binary></Response>";
        }
    }
}
