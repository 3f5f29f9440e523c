/*
 * View helpers plus a process-wide cache of localized strings. RC and EC pick a key from the
 * current thread culture and look up an id in ResourceManager.Instance, returning the id itself
 * when no text is stored for it. ResourceManager is one shared dictionary keyed by resource name
 * with an optional language suffix, such as Resource or Resource_fr. Each entry maps ids to text
 * read from .resx files. Load has to fill it before RC or EC run. The other helpers truncate text,
 * emit Facebook markup with encoded arguments, and name a few time zone offsets.
 */
using System;
using System.Web.Mvc;
using System.Web;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;

namespace Web.Utility
{
    public static class HtmlHelpers
    {
        /// <summary>
        /// The length counts the characters kept before the ellipsis, so "abcdef" with length 3
        /// gives "abc...". Text of that length or shorter comes back unchanged. A null input
        /// throws.
        /// </summary>
        public static string Truncate(this HtmlHelper helper, string input, int length)
        {
            if (input.Length > length)
                return input.Substring(0, length) + "...";
            else
                return input;
        }

        /// <summary>
        /// English cultures use the key "Resource"; any other language adds an underscore and its
        /// two-letter code, so French gives "Resource_fr". A missing id returns the id, but a key
        /// that was never loaded throws from the dictionary indexer.
        /// </summary>
        public static string RC(this HtmlHelper helper, string resourceId)
        {
            var cultureInfo = Thread.CurrentThread.CurrentCulture;
            string fileName = "Resource";
            if (cultureInfo.TwoLetterISOLanguageName != "en")
                fileName = "Resource_" + cultureInfo.TwoLetterISOLanguageName;
            if (ResourceManager.Instance[fileName].ContainsKey(resourceId))
                return (ResourceManager.Instance[fileName][resourceId]);
            else
                return resourceId;

        }
        /// <summary>
        /// The same lookup as the extension form, for code that has no HtmlHelper.
        /// </summary>
        public static string RC(string resourceId)
        {
            var cultureInfo = Thread.CurrentThread.CurrentCulture;
            string fileName = "Resource";
            if (cultureInfo.TwoLetterISOLanguageName != "en")
                fileName = "Resource_" + cultureInfo.TwoLetterISOLanguageName;
            if (ResourceManager.Instance[fileName].ContainsKey(resourceId))
                return (ResourceManager.Instance[fileName][resourceId]);
            else
                return resourceId;

        }
        /// <summary>
        /// Works like RC on the ErrorMessages keys, but a lookup that throws, for example for a
        /// language whose file was never loaded, returns the id instead.
        /// </summary>
        public static string EC(this HtmlHelper helper, string resourceId)
        {
            var cultureInfo = Thread.CurrentThread.CurrentCulture;
            string fileName = "ErrorMessages";
            if (cultureInfo.TwoLetterISOLanguageName != "en")
                fileName = "ErrorMessages_" + cultureInfo.TwoLetterISOLanguageName;
            try
            {
                if (ResourceManager.Instance[fileName].ContainsKey(resourceId))
                    return (ResourceManager.Instance[fileName][resourceId]);
            }
            catch(Exception)
            {
                return resourceId;
            }
           return resourceId;
        }
        /// <summary>
        /// Unlike the extension form, this one lets a key that was never loaded throw.
        /// </summary>
        public static string EC(string resourceId)
        {
            var cultureInfo = Thread.CurrentThread.CurrentCulture;
            string fileName = "ErrorMessages";
            if (cultureInfo.TwoLetterISOLanguageName != "en")
                fileName = "ErrorMessages_" + cultureInfo.TwoLetterISOLanguageName;
            if (ResourceManager.Instance[fileName].ContainsKey(resourceId))
                return (ResourceManager.Instance[fileName][resourceId]);
            else
                return resourceId;

        }
        public static IHtmlString FacebookRoot(this HtmlHelper helper)
        {
            return new HtmlString("<div id=\"fb-root\"></div>");
        }
        public static IHtmlString FacebookLoginButton(this HtmlHelper helper, string returnURL)
        {
            // The URL is escaped for a JavaScript string literal. Then % becomes %25, because the
            // browser percent-decodes a javascript: href before running it. Finally the result is
            // encoded for the double-quoted attribute.
            string scriptArgument = HttpUtility.JavaScriptStringEncode(returnURL ?? string.Empty).Replace("%", "%25");
            return new HtmlString("<a href=\"javascript:signInFacebook('" + HttpUtility.HtmlAttributeEncode(scriptArgument) + "');\" class=\"fb-connect\"></a>");
        }

        public static IHtmlString FacebookLikeButton(this HtmlHelper helper, string url)
        {
            // The URL is percent-encoded as a query value and then attribute-encoded for the
            // single-quoted src.
            return new HtmlString(@"<iframe src='https://www.facebook.com/plugins/like.php?href=" + HttpUtility.HtmlAttributeEncode(HttpUtility.UrlEncode(url ?? string.Empty)) + @"'
                                        scrolling='no' frameborder='0'
                                        style='border:none; width:450px; height:80px'></iframe>");
        }

        /// <summary>
        /// Only offsets -5 to -8 have names; any other value, including 0, gives an empty string.
        /// </summary>
        public static string ShowTimeZone(this HtmlHelper helper, int timeZone)
        {
            string timeZoneName = string.Empty;
            if (timeZone == -5)
                timeZoneName = "Eastern";
            else if (timeZone == -6)
                timeZoneName = "Central";
            else if (timeZone == -7)
                timeZoneName = "Mountain";
            else if (timeZone == -8)
                timeZoneName = "PST";
            return timeZoneName;

        }
    }
    /// <summary>
    /// Outer keys are resource names with an optional language suffix. Each inner StringDictionary
    /// maps an id to its text and ignores the case of the id.
    /// </summary>
    public class ResourceManager : Dictionary<string, StringDictionary>
    {
        public static ResourceManager Instance { get { return _instance; } }
        /// <summary>
        /// Merges ready-made entries into the shared instance, whatever object it is called on. A
        /// key that already exists is kept, not replaced.
        /// </summary>
        public void Load(Dictionary<string, StringDictionary> Resources)
        {
            AddRange(_instance, Resources);
        }

        static void AddRange(Dictionary<string, StringDictionary> targetDictionary, Dictionary<string, StringDictionary> newEntries)
        {
            foreach (KeyValuePair<string, StringDictionary> dict in newEntries)
            {
                if (!targetDictionary.ContainsKey(dict.Key))
                {
                    targetDictionary.Add(dict.Key, dict.Value);
                }
            }
        }

        /// <summary>
        /// Reads ~/AppResources/, then folder/ if a folder is given, then name.resx for an empty
        /// language or name.resx.lang otherwise. Name "Resource" with "fr" reads Resource.resx.fr
        /// and stores it under "Resource_fr". Files are read in the order the languages are listed.
        /// </summary>
        public void Load(string name, string[] supportedLanguages, string folder = "")
        {
            try
            {
                if (folder != "") folder += "/";

                foreach (string lang in supportedLanguages)
                {

                    string fileName = name + ".resx";//Culture Indifferent
                    if (lang != "") fileName = fileName + "." + lang;
                    StringDictionary sd = new StringDictionary();
                    // MapPath needs HttpContext.Current, so this has to run inside a request;
                    // without one the load ends in the catch.
                    using (System.Xml.XmlReader rs = System.Xml.XmlReader.Create(HttpContext.Current.Server.MapPath("~/AppResources/" + folder + fileName)))
                    {
                        string MsgID = "";
                        string MsgStr = "";
                        while (rs.Read())
                        {
                            // Each value element is paired with the name of the data element read
                            // before it. Clearing MsgID afterwards means a value with no named
                            // data before it is skipped.
                            if (rs.IsStartElement() && rs.Name == "value")
                            {
                                if (MsgID != "")
                                {
                                    MsgStr = rs.ReadElementContentAsString();
                                    // A name repeated in one file makes Add throw, which ends the
                                    // whole load in the catch and drops the languages not yet
                                    // read.
                                    sd.Add(MsgID, MsgStr);
                                    MsgID = "";
                                }
                            }
                            if (rs.IsStartElement() && rs.Name == "data")
                            {
                                if (rs.GetAttribute("name") != null)
                                    MsgID = rs.GetAttribute("name");
                            }
                        }
                    }
                    // A language that is already present is replaced, as the neutral entry is.
                    if (lang != "") this[name + "_" + lang] = sd;
                    else
                    {
                        // The neutral entry is removed first because Add throws on a key that
                        // already exists.
                        if (this.Where(s => s.Key == name).Count() > 0)
                            this.Remove(name);
                        this.Add(name, sd);
                    }
                }
            }
            catch (Exception ex)
            {
                // A missing file stops the load here and is written to the trace; later lookups
                // fall back to ids or throw KeyNotFoundException.
                System.Diagnostics.Trace.TraceError(ex.Message);
                return;
            }
        }

        /// <summary>
        /// Created once with the type and returned by Instance. The dictionary overload of Load
        /// always writes here.
        /// </summary>
        private static ResourceManager _instance = new ResourceManager();
    }
}
