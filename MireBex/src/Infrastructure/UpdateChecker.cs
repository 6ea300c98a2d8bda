using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using MireBex.Core;

namespace MireBex.Infrastructure
{
    /// <summary>Reads the update manifest from the download server.</summary>
    public static class UpdateChecker
    {
        public static async Task<ReleaseInfo> GetLatestAsync(string baseUrl, string file, string currentVersion)
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("ElmeRen/" + currentVersion);
                var json = await http.GetStringAsync(new Uri(new Uri(baseUrl), file));
                var info = Json.Deserialize<ReleaseInfo>(json);
                if (info == null || string.IsNullOrWhiteSpace(info.Version))
                    throw new InvalidOperationException("The update manifest has no version.");
                return info;
            }
        }

        /// <summary>Whether version a is later than version b ("1.10.0" is later than "1.9.2").</summary>
        public static bool IsNewer(string a, string b)
        {
            if (Version.TryParse(a, out var va) && Version.TryParse(b, out var vb)) return va > vb;
            return string.CompareOrdinal(a, b) > 0;
        }
    }

    /// <summary>The update manifest: the latest version, its release notes per language and its installers per architecture.</summary>
    [DataContract]
    public class ReleaseInfo
    {
        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "notes")]
        public Dictionary<string, string> Notes { get; set; }

        [DataMember(Name = "downloads")]
        public Dictionary<string, string> Downloads { get; set; }

        /// <summary>Notes in the language, else its family, else English, else the first; never null.</summary>
        public string NotesFor(string language)
        {
            if (Notes == null || Notes.Count == 0) return "";
            var family = language?.Split('-')[0];
            var key = Notes.Keys.FirstOrDefault(k => string.Equals(k, language, StringComparison.OrdinalIgnoreCase))
                      ?? Notes.Keys.FirstOrDefault(k => string.Equals(k.Split('-')[0], family, StringComparison.OrdinalIgnoreCase))
                      ?? Notes.Keys.FirstOrDefault(k => k.StartsWith("en", StringComparison.OrdinalIgnoreCase))
                      ?? Notes.Keys.First();
            return Notes[key] ?? "";
        }

        /// <summary>The installer for the architecture, or null when there is none.</summary>
        public string DownloadFor(string architecture)
        {
            if (Downloads == null) return null;
            return Downloads.TryGetValue(architecture, out var url) && !string.IsNullOrWhiteSpace(url) ? url : null;
        }
    }
}
