// Stand-in for the player web service, which can't be had here. An HttpListener that answers
// userPrograms.php, createPlaylist.php and getTemplate.php behind HTTP Basic auth from the data in
// player-service-data.json, each reply wrapped as callback(JSON) with a "successful" flag, and a
// failure's reason as "error". The tests' App.config points PlayerWebSvc's base URL at it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs
{
    public class PlayerWebServiceStub
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly Dictionary<string, object> _data;

        public PlayerWebServiceStub(string dataFile)
        {
            _data = _json.Deserialize<Dictionary<string, object>>(File.ReadAllText(dataFile));
        }

        /// <summary>
        /// Listens on the port, for example 8732, for requests to any host.
        /// </summary>
        public void Start(int port)
        {
            _listener.Prefixes.Add("http://*:" + port + "/");
            _listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var identity = (HttpListenerBasicIdentity)context.User.Identity;
            var user = Records("users").FirstOrDefault(u => (string)u["user"] == identity.Name && (string)u["password"] == identity.Password);
            if (user == null)
            {
                context.Response.StatusCode = 401;
                context.Response.Close();
                return;
            }

            var query = context.Request.QueryString;
            string page = context.Request.Url.Segments.Last();
            string reply;
            if (page == "userPrograms.php")
            {
                var owned = ((ArrayList)user["programs"]).Cast<int>();
                reply = Wrap(new Dictionary<string, object>
                {
                    { "successful", true },
                    { "PlayerPrograms", Records("programs").Where(p => owned.Contains((int)p["id"])).Select(p => new { id = p["id"], name = p["name"] }) },
                    { "OfflineExpiryDate", DateTime.Parse((string)user["OfflineExpiryDate"]).ToUniversalTime() },
                    { "ProgramVersion", user["ProgramVersion"] },
                });
            }
            else if (page == "createPlaylist.php")
            {
                var program = Program(user, query["prog_id"]);
                reply = program == null ? Failure("unknown program") : Wrap(new Dictionary<string, object>
                {
                    { "successful", true },
                    { "PlaylistItems", Playlist(program, query["order_by"], query["order"], int.Parse(query["duration"])) },
                });
            }
            else if (page == "getTemplate.php")
            {
                var program = Program(user, query["program_id"]);
                reply = program == null ? Failure("unknown program") : Wrap(new Dictionary<string, object>
                {
                    { "successful", true },
                    { "PlaylistItems", program["template"] },
                    { "ValidationErrors", new object[0] },
                });
            }
            else
            {
                reply = Failure("unknown call");
            }

            byte[] body = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "text/plain";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private string Wrap(object value)
        {
            return "callback(" + _json.Serialize(value) + ")";
        }

        private string Failure(string reason)
        {
            return Wrap(new Dictionary<string, object> { { "successful", false }, { "error", reason } });
        }

        private IEnumerable<Dictionary<string, object>> Records(string name)
        {
            return ((ArrayList)_data[name]).Cast<Dictionary<string, object>>();
        }

        /// <summary>
        /// The user's program with that id, or null.
        /// </summary>
        private Dictionary<string, object> Program(Dictionary<string, object> user, string id)
        {
            int programID;
            if (!int.TryParse(id, out programID) || !((ArrayList)user["programs"]).Contains(programID))
                return null;
            return Records("programs").FirstOrDefault(p => (int)p["id"] == programID);
        }

        /// <summary>
        /// The program's items sorted by orderBy, cut once they fill durationMins (0: all).
        /// </summary>
        private IEnumerable<object> Playlist(Dictionary<string, object> program, string orderBy, string order, int durationMins)
        {
            var items = ((ArrayList)program["items"]).Cast<Dictionary<string, object>>().OrderBy(i => Convert.ToDouble(i[orderBy])).ToList();
            if (order == "desc")
                items.Reverse();
            var playlist = new List<object>();
            int seconds = 0;
            foreach (var item in items)
            {
                if (durationMins > 0 && seconds >= durationMins * 60)
                    break;
                seconds += (int)item["length_sec"];
                playlist.Add(new { PlayableObject = item });
            }
            return playlist;
        }
    }
}
