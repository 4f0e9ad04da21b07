/*
 * Talks to the trend service's JSON API. Fetch gets a session token through Token, calls the
 * realtime keywords endpoint with it and turns the reply into at most ten KeywordItem objects
 * ordered by rank, along with the collection time. The token and base address live in Settings, so
 * a token obtained once is reused across runs. When the server answers 401, one fresh token is
 * requested and the call is repeated. Open builds a browser link for a keyword, or for the general
 * realtime page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace SelroDex
{
    internal static class Api
    {
        /// <summary>
        /// Read on every access, so a changed "api" setting applies to the next request without a
        /// restart.
        /// </summary>
        public static string BASE { get { return Settings.Get("api", "https://app.trendwatch.example"); } }
        private const string UA = "TrendDesktopWidget/1.0 (Windows)";

        private static JavaScriptSerializer js = new JavaScriptSerializer();

        /// <summary>
        /// Sends a request with no body and returns the whole response as UTF-8 text; a non-success
        /// status comes out of GetResponse as a WebException, which Fetch inspects for 401.
        /// </summary>
        private static string Req(string method, string path, string token)
        {
            HttpWebRequest h = (HttpWebRequest)WebRequest.Create(BASE + path);
            h.Method = method;
            h.UserAgent = UA;
            h.Timeout = 15000;
            h.Accept = "application/json";
            if (token != null) h.Headers["Authorization"] = "Bearer " + token;
            // A POST with no body still needs an explicit zero length so the request carries a
            // Content-Length header.
            if (method == "POST") h.ContentLength = 0;
            using (HttpWebResponse r = (HttpWebResponse)h.GetResponse())
            using (StreamReader s = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
            {
                return s.ReadToEnd();
            }
        }

        /// <summary>
        /// Returns the stored token unless force is set or no token is stored. Otherwise it opens a
        /// session without authorization, reads data.authToken, saves it and throws if it is
        /// missing or empty.
        /// </summary>
        private static string Token(bool force)
        {
            string t = Settings.Get("token", String.Empty);
            if (!force && t != String.Empty) return t;
            Dictionary<string, object> j = (Dictionary<string, object>)js.DeserializeObject(
                Req("POST", "/api/v1/sessions", null));
            Dictionary<string, object> d = (Dictionary<string, object>)j["data"];
            t = Convert.ToString(d["authToken"]);
            if (String.IsNullOrEmpty(t)) throw new Exception("no token");
            Settings.Set("token", t);
            return t;
        }

        public static List<KeywordItem> Fetch(out DateTime? collected)
        {
            string body;
            try
            {
                body = Req("GET", "/api/v1/realtime-keywords?hoursAgo=0", Token(false));
            }
            catch (WebException e)
            {
                // Only a 401 triggers the single retry with a newly issued token; any other
                // failure, including a 401 on the retry, propagates to the caller.
                HttpWebResponse resp = e.Response as HttpWebResponse;
                if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    body = Req("GET", "/api/v1/realtime-keywords?hoursAgo=0", Token(true));
                }
                else
                {
                    throw;
                }
            }
            Dictionary<string, object> j = (Dictionary<string, object>)js.DeserializeObject(body);
            object ok;
            // A missing or non-boolean success flag is accepted; only an explicit false counts as
            // failure.
            if (j.TryGetValue("success", out ok) && ok is bool && !(bool)ok)
                throw new Exception("api fail");
            Dictionary<string, object> d = (Dictionary<string, object>)j["data"];
            collected = null;
            // collectedAt is preferred and anchorAt is the fallback. Times without an offset are
            // read as UTC and converted to local time, so 12:00 with no offset becomes 21:00 on a
            // UTC+9 machine.
            foreach (string k in new[] { "collectedAt", "anchorAt" })
            {
                object o;
                if (d.TryGetValue(k, out o) && o != null)
                {
                    DateTime dt;
                    if (DateTime.TryParse(Convert.ToString(o), null,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
                    {
                        collected = dt.ToLocalTime();
                        break;
                    }
                }
            }
            List<KeywordItem> r = new List<KeywordItem>();
            // Entries that are not objects or have no keyword are skipped. A missing rank becomes
            // the item's position among the kept items, so the third kept entry gets rank 3. A
            // missing state defaults to STEADY.
            foreach (object o in (object[])d["keywords"])
            {
                Dictionary<string, object> m = o as Dictionary<string, object>;
                if (m == null) continue;
                object kw;
                if (!m.TryGetValue("keyword", out kw) || kw == null) continue;
                object st;
                m.TryGetValue("state", out st);
                object id;
                m.TryGetValue("keywordId", out id);
                object rk;
                m.TryGetValue("rank", out rk);
                r.Add(new KeywordItem
                {
                    Keyword = Convert.ToString(kw),
                    Id = Convert.ToString(id),
                    Rank = (rk == null) ? (r.Count + 1) : Convert.ToInt32(rk),
                    State = (st == null) ? "STEADY" : Convert.ToString(st).ToUpperInvariant()
                });
            }
            // Sorting before trimming keeps the ten lowest ranks; an empty result throws, so
            // callers never receive an empty list.
            r.Sort(delegate(KeywordItem a, KeywordItem b) { return a.Rank.CompareTo(b.Rank); });
            if (r.Count > 10) r.RemoveRange(10, r.Count - 10);
            if (r.Count == 0) throw new Exception("empty");
            return r;
        }

        public static void Open(KeywordItem k)
        {
            // An item with an id links to that keyword's discussion page, with the id escaped for
            // the path; otherwise, including for a null item, the realtime overview opens.
            string u = (k != null && !String.IsNullOrEmpty(k.Id))
                ? BASE + "/service/explore/" + Uri.EscapeDataString(k.Id) + "/discussion"
                  + "?utm_source=desktop_widget&utm_medium=widget&utm_campaign=windows"
                : BASE + "/service/realtime"
                  + "?utm_source=desktop_widget&utm_medium=widget&utm_campaign=windows";
            // The URL goes to the shell's default handler; failures are swallowed so a click never
            // crashes the widget.
            try { System.Diagnostics.Process.Start(u); }
            catch { }
        }
    }
}
