/*
 * Fetches a program list, a generated playlist or a template from a remote PHP web service,
 * sending HTTP credentials through a WebClient. Each public method builds a URL from BaseURL,
 * which is read once when the class is first used, and downloads the body as a string. It then
 * checks for the text "successful", cuts the body down to what lies between the first '(' and the
 * last ')', and deserializes that with JavaScriptSerializer into the nested data classes below. If
 * the check fails, each method returns an empty object instead. The methods share no state beyond
 * BaseURL, so they can be called in any order.
 */
using System;
using System.Configuration;
using System.Linq;
using CommonServices.Models;
using System.Net;
using System.Web.Script.Serialization;

namespace CommonServices
{
    public static class PlayerWebSvc
    {
        // appSettings can point it at another server, as the tests do at their stand-in.
        static readonly string BaseURL = ConfigurationManager.AppSettings["PlayerWebSvc.BaseURL"] ?? @"https://lb.player-service.example/login/v10/websvc/";

        #region PlayerPrograms
        /// <summary>
        /// Sends the given user and password to userPrograms.php and copies the programs, offline
        /// expiry date and program version into a new Programs. If the body lacks "successful", the
        /// new Programs is returned without any of its fields set here.
        /// </summary>
        public static Programs GetPlayerPrograms(string user, string password)
        {
            WebClient wc = new WebClient();
            wc.Credentials = new NetworkCredential(user, password);
            string url = BaseURL + @"userPrograms.php";
            string response;
            // The using block disposes the client once the download ends. Errors from
            // DownloadString, such as a WebException for network or HTTP failures, propagate to
            // the caller.
            using (wc)
                response = wc.DownloadString(url);
            Programs pg = new Programs();

            // This is a case-sensitive substring test on the whole body. It matches the key name,
            // not its value, so a body carrying "successful":false also reaches deserialization.
            if (response.Contains("successful"))
            {
                // removing wrappers and stuff
                int start = response.IndexOf('(');
                int end = response.LastIndexOf(')');
                // Example: for cb({"a":1}), start is 2 and end is 10, so Substring(3, 7) leaves
                // {"a":1}. A body without a matching pair of parentheses is deserialized
                // unchanged.
                if (start >= 0 && end > start)
                    response = response.Substring(start + 1, end - start - 1);

                JavaScriptSerializer js = new JavaScriptSerializer();
                var programs = js.Deserialize<PlayerProgramData>(response);
                // ToList throws ArgumentNullException if the JSON has no PlayerPrograms array.
                pg.Items = programs.PlayerPrograms.ToList();
                pg.OfflineExpiryDate = programs.OfflineExpiryDate;
                pg.ProgramVersion = programs.ProgramVersion;
            }
            return pg;
        }
        /// <summary>
        /// structure for player programs list
        /// </summary>
        public class PlayerProgramData
        {
            /// <summary>
            /// The serializer sets these through the public properties below. OfflineExpiryDate
            /// reads and writes expiryDate.
            /// </summary>
            bool successful;
            ProgramItem[] playerPrograms;
            DateTime expiryDate;
            int programVersion;
            public bool Successful
            {
                get { return successful; }
                set { successful = value; }
            }
            public ProgramItem[] PlayerPrograms
            {
                get { return playerPrograms; }
                set { playerPrograms = value; }
            }
            public DateTime OfflineExpiryDate
            {
                get { return expiryDate; }
                set { expiryDate = value; }
            }
            public int ProgramVersion
            {
                get { return programVersion; }
                set { programVersion = value; }
            }


        }
        #endregion
        #region PlaylistGeneration
        /// <summary>
        /// Asks createPlaylist.php for a playlist of the program, sorted ascending by
        /// ordering_value. durationMins goes into the query as it is, so the default sends
        /// duration=0.
        /// </summary>
        public static PlaylistData GeneratePlaylistFromServer(int programID, string user, string password, out string json, int durationMins = 0)
        {
            WebClient wc = new WebClient();
            wc.Credentials = new NetworkCredential(user, password);
            string url = string.Format(BaseURL + @"createPlaylist.php?prog_id={0}&duration={1}&order_by=ordering_value&order=asc", programID, durationMins);
            string response;
            using (wc)
                response = wc.DownloadString(url);
            // The out parameter receives the raw body before unwrapping, on both the success and
            // the failure path, so callers can keep or inspect the exact text.
            json = response;
            if (response.Contains("successful"))
            {
                // removing wrappers and stuff
                int start = response.IndexOf('(');
                int end = response.LastIndexOf(')');
                if (start >= 0 && end > start)
                    response = response.Substring(start + 1, end - start - 1);

                JavaScriptSerializer js = new JavaScriptSerializer();
                var playlist = js.Deserialize<PlaylistData>(response);
                return playlist;
            }
            else return new PlaylistData();
        }
        /// <summary>
        /// Structure for the playlist items
        /// </summary>
        public class PlaylistData
        {
            /// <summary>
            /// Mirrors the JSON nesting, in which each playlist entry wraps its PlayableObject.
            /// </summary>
            public class PlayableObjectInfo
            {
                public PlayableObject PlayableObject { get; set; }

            
            }
            /// <summary>
            /// The property names follow the service's lower snake-case JSON keys, so renaming one
            /// stops it from being filled. Hashes, in and out points and dates stay strings; only
            /// rating, bpm, mmserial and on_disk are typed.
            /// </summary>
            public class PlayableObject
            {
                public string audio_file_hash { get; set; }
                public string explicit_audio_file_hash { get; set; }
                public string video_file_hash { get; set; }
                public string explicit_video_file_hash { get; set; }
                public string legacy_in_point { get; set; }
                public string explicit_audio_out_point { get; set; }
                public string video_out_point { get; set; }
                public float rating { get; set; }
                public string explicit_video_out_point { get; set; }
                public int bpm { get; set; }
                public string feat { get; set; }
                public int mmserial { get; set; }
                public string[] all_cats { get; set; }
                public string audio_in_point { get; set; }
                public string video_in_point { get; set; }
                public string name { get; set; }
                public string audio_out_point { get; set; }
                public string regen_mode { get; set; }
                public string legacy_out_point { get; set; }
                public string explicit_audio_in_point { get; set; }
                public string artist { get; set; }
                public string legacy_file { get; set; }
                public string date_added { get; set; }
                public string explicit_video_in_point { get; set; }
                public string type { get; set; }
                public string explicit_mmserial { get; set; }
                public bool on_disk { get; set; }
                public string content_type { get; set; }
                public string media { get; set; }
                public string description { get; set; }
            }
            public PlayableObjectInfo[] PlaylistItems { get; set; }

            public bool Successful { get; set; }
        }
        #endregion
        #region TemplateGeneration
        /// <summary>
        /// Works like the playlist call but against getTemplate.php, and takes a long program id.
        /// It hands back no raw body.
        /// </summary>
        public static TemplateData GetTemplateFromServer(long programID, string user, string password)
        {
            WebClient wc = new WebClient();
            wc.Credentials = new NetworkCredential(user, password);
            string url = string.Format(BaseURL + @"getTemplate.php?program_id={0}", programID);
            string response;
            using (wc)
                response = wc.DownloadString(url);
            if (response.Contains("successful"))
            {
                // removing wrappers and stuff
                int start = response.IndexOf('(');
                int end = response.LastIndexOf(')');
                if (start >= 0 && end > start)
                    response = response.Substring(start + 1, end - start - 1);

                JavaScriptSerializer js = new JavaScriptSerializer();
                var template = js.Deserialize<TemplateData>(response);
                return template;
            }
            else return new TemplateData();
        }

        public class TemplateData
        {
            public PlaylistItemArray[] PlaylistItems { get; set; }

            public ValidationError[] ValidationErrors { get; set; }

            public bool Successful { get; set; }

            /// <summary>
            /// One slot of the template: the object to generate, any per-slot validation error, and
            /// its regen mode.
            /// </summary>
            public class PlaylistItemArray
            {
                public int id { get; set; }
                public GeneratableObject GeneratableObject { get; set; }
                public ValidationError ValidationError { get; set; }
                public string regen_mode { get; set; }
               

            }
            public class GeneratableObject
            {
                public int id {get;set;} // these are *not* the media id 
                public string name {get;set;}
                public string type {get;set;}
                public int bpm_min {get;set;}
                public int bpm_max {get;set;}
                public int? rating_min {get;set;}
                public int? rating_max {get;set;}
                /// <summary>
                /// cat_rpt and artist_rpt are plain ints, so a missing key leaves them 0, while the
                /// rating bounds stay null when absent.
                /// </summary>
                public int cat_rpt {get;set;}
                public int artist_rpt {get;set;}
                public string regen_mode { get; set; }

                /// <summary>
                /// Builds a JSON string by hand and leaves out artist_rpt and regen_mode.
                /// </summary>
                public override string ToString()
                {

                    // Strings and nullable numbers go through the serializer, which quotes and
                    // escapes them or writes null.
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    // The doubled braces in the format string produce literal { and }. Ints are
                    // written bare, while serialized strings arrive quoted. Example: id 3, name
                    // A"B, rating_min null gives {
                    // "id":3,"name":"A\"B",...,"rating_min":null,...}.
                    string json = string.Format("{{ \"id\":{0}," +
                    "\"name\":{1}," +
                    "\"type\":{2}," +
                    "\"bpm_min\":{3}," +
                    "\"bpm_max\":{4}," +
                    "\"rating_min\":{5}," +
                    "\"rating_max\":{6}," +
                    "\"cat_rpt\":{7}}}",
                    id, js.Serialize(name), js.Serialize(type), bpm_min, bpm_max, js.Serialize(rating_min), js.Serialize(rating_max), cat_rpt);
                    return json;
                }
            }
            /// <summary>
            /// This shape is used both for the template-wide ValidationErrors array and for the
            /// single error on each slot. count arrives as a string, not a number.
            /// </summary>
            public class ValidationError
            {
                public int id { get; set; }
                public string name { get; set; }
                public string description { get; set; }
                public string count { get; set; }

            }
        }
        #endregion
    }
}
