/*
 * Stand-in for the two Steam web endpoints the launcher's SteamNotesSource reads, on 127.0.0.1 only.
 * POST /ISteamRemoteStorage/GetPublishedFileDetails/v1/ (form itemcount, publishedfileids[n])
 * answers each asked item's details in the shape of Steam's public web API, or result 9 (not
 * found) for an item it was not given. GET /sharedfiles/filedetails/changelog/<id> answers the
 * item's change-log page, newest first, one <p id="<unix time>"> per change note. The items and
 * their change notes are given through Publish and AddChange, or from the command line in the JSON
 * file named by SELRERA_STEAM_WEB_DATA: {items:[{id, manifest, updated, description,
 * changes:[{published, text}]}]}, times in Unix seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace SelreRa.Stubs
{
    /// <summary>
    /// Serves workshop item details and change-log pages over loopback from an in-memory table of
    /// items, filled by Publish and AddChange or, at construction, from a JSON file. Handle sends
    /// POST details requests to Details and GET change-log requests to Changelog, and both read the
    /// table under a lock on it, so items can be published while requests are being served.
    /// AddChange needs the item to be published first, because it indexes the table directly and
    /// throws for an unknown id.
    /// </summary>
    public sealed class SteamWebServer : LoopbackServer
    {
        sealed class Item { public string Manifest, Description; public long Updated; public readonly SortedDictionary<long, string> Changes = new SortedDictionary<long, string>(); }
        readonly Dictionary<string, Item> items = new Dictionary<string, Item>();

        public SteamWebServer()
        {
            string file = Environment.GetEnvironmentVariable("SELRERA_STEAM_WEB_DATA");
            if (string.IsNullOrEmpty(file)) return;
            foreach (IDictionary<string, object> item in (object[])((IDictionary<string, object>)Json.DeserializeObject(File.ReadAllText(file)))["items"])
            {
                Publish(Text(item, "id"), Text(item, "manifest"), long.Parse(Text(item, "updated")), Text(item, "description"));
                foreach (IDictionary<string, object> change in item.ContainsKey("changes") ? (object[])item["changes"] : new object[0]) AddChange(Text(item, "id"), long.Parse(Text(change, "published")), Text(change, "text"));
            }
        }

        /// <summary>
        /// Adds the item or gives it new details, as publishing an update does.
        /// </summary>
        public void Publish(string id, string manifest, long updatedUnix, string description)
        {
            lock (items)
            {
                Item item;
                if (!items.TryGetValue(id, out item)) items[id] = item = new Item();
                item.Manifest = manifest; item.Updated = updatedUnix; item.Description = description;
            }
        }

        public void AddChange(string id, long publishedUnix, string text)
        {
            lock (items) items[id].Changes[publishedUnix] = text;
        }

        protected override void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (path.TrimEnd('/') == "/ISteamRemoteStorage/GetPublishedFileDetails/v1" && context.Request.HttpMethod == "POST")
                Details(context, Form(Encoding.UTF8.GetString(ReadBody(context.Request))));
            else if (path.StartsWith("/sharedfiles/filedetails/changelog/") && context.Request.HttpMethod == "GET")
                Changelog(context, Uri.UnescapeDataString(path.Substring("/sharedfiles/filedetails/changelog/".Length)));
            else Reply(context, 404, "<html><body>Not Found</body></html>", "text/html; charset=utf-8");
        }

        void Details(HttpListenerContext context, Dictionary<string, string> form)
        {
            int count;
            if (!form.ContainsKey("itemcount") || !int.TryParse(form["itemcount"], out count) || count < 1)
            {
                Reply(context, 400, "<html><body>Bad Request: itemcount</body></html>", "text/html; charset=utf-8");
                return;
            }
            var details = new List<object>();
            lock (items)
                for (int i = 0; i < count; i++)
                {
                    string id; Item item;
                    form.TryGetValue("publishedfileids[" + i + "]", out id);
                    if (id == null || !items.TryGetValue(id, out item)) { details.Add(new Dictionary<string, object> { { "publishedfileid", id ?? "" }, { "result", 9 } }); continue; }
                    // Each item found gets only six fields, with consumer_app_id fixed at 570 for
                    // every item, whereas Steam's web API returns many more fields and the item's
                    // own app id.
                    details.Add(new Dictionary<string, object> {
                        { "publishedfileid", id }, { "result", 1 }, { "consumer_app_id", 570 }, { "hcontent_file", item.Manifest },
                        { "description", item.Description }, { "time_updated", item.Updated } });
                }
            Reply(context, 200, new Dictionary<string, object> { { "response", new Dictionary<string, object> { { "result", 1 }, { "resultcount", details.Count }, { "publishedfiledetails", details } } } });
        }

        void Changelog(HttpListenerContext context, string id)
        {
            var page = new StringBuilder("<html><body><div class=\"workshopItemChangeLog\">");
            lock (items)
            {
                Item item;
                if (!items.TryGetValue(id, out item)) { Reply(context, 404, "<html><body>There was a problem accessing the item.</body></html>", "text/html; charset=utf-8"); return; }
                foreach (var change in item.Changes.Reverse())
                    page.Append("<div class=\"detailBox workshopAnnouncement\"><div class=\"changelog headline\">Update: ")
                        .Append(DateTimeOffset.FromUnixTimeSeconds(change.Key).UtcDateTime.ToString("d MMM, yyyy @ h:mmtt", System.Globalization.CultureInfo.InvariantCulture))
                        .Append("</div><p id=\"").Append(change.Key).Append("\">").Append(WebUtility.HtmlEncode(change.Value).Replace("\n", "<br>")).Append("</p></div>");
            }
            Reply(context, 200, page.Append("</div></body></html>").ToString(), "text/html; charset=utf-8");
        }

        static Dictionary<string, string> Form(string body)
        {
            var form = new Dictionary<string, string>();
            foreach (string pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                string key = equals < 0 ? pair : pair.Substring(0, equals), value = equals < 0 ? "" : pair.Substring(equals + 1);
                form[Uri.UnescapeDataString(key.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
            }
            return form;
        }
    }
}
