/*
 * Gathers device profiles into one dictionary keyed by id, ignoring case. The constructor loads
 * the embedded defaults first and then the user folder's *.json files, so a user file whose id
 * matches an earlier profile replaces it. Loaded and saved profiles must pass Validate; rejected
 * or unreadable ones are recorded as text in Errors instead of throwing. Save writes a validated
 * profile to the user folder, using Indent to format it, and adds it to the dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MireBex.Core.Printing;

namespace MireBex.Core.Devices
{
    /// <summary>
    /// Profiles from: the built-ins (embedded in the binary), then every *.json
    /// dropped in the user folder. Errors collects load and validation failures.
    /// </summary>
    public class ProfileCatalog
    {
        public string UserFolder { get; }
        /// <summary>
        /// Filled during construction and never cleared here; each entry names a file or id, then
        /// the reason.
        /// </summary>
        public List<string> Errors { get; } = new List<string>();
        private readonly Dictionary<string, DeviceProfile> _profiles =
            new Dictionary<string, DeviceProfile>(StringComparer.OrdinalIgnoreCase);

        public ProfileCatalog(string userFolder)
        {
            UserFolder = userFolder;
            LoadBuiltIn();
            LoadUser();
        }

        /// <summary>
        /// Re-sorted by display name on every enumeration, using the current culture; ids play no
        /// part in the order.
        /// </summary>
        public IEnumerable<DeviceProfile> All
            => _profiles.Values.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase);

        public IEnumerable<DeviceProfile> ForRole(string role)
            => All.Where(p => string.Equals(p.Role, role, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Null for a null id or an id that isn't loaded; the lookup ignores case.
        /// </summary>
        public DeviceProfile Get(string id)
            => id != null && _profiles.TryGetValue(id, out var p) ? p : null;

        /// <summary>The loaded device profile definitions embedded in this version.</summary>
        public static List<DeviceProfile> BuiltIn(List<string> errors = null)
        {
            var list = new List<DeviceProfile>();
            foreach (var p in DefaultFiles.Load<DeviceProfile>("devices", errors))
            {
                var why = Validate(p);
                // Without an errors list, invalid built-ins are dropped silently.
                if (why != null) errors?.Add("defaults\\devices\\" + p.Id + ": " + why);
                else list.Add(p);
            }
            return list;
        }

        private void LoadBuiltIn()
        {
            foreach (var p in BuiltIn(Errors)) Add(p);
        }

        private void LoadUser()
        {
            if (string.IsNullOrEmpty(UserFolder) || !Directory.Exists(UserFolder)) return;
            // Files are taken in sorted path order, so when two user files share an id, the one
            // that sorts later is kept.
            foreach (var path in Directory.GetFiles(UserFolder, "*.json").OrderBy(f => f))
            {
                try
                {
                    // A read, deserialize or validation failure skips only this file; the loop
                    // goes on to the next.
                    var p = Json.Deserialize<DeviceProfile>(File.ReadAllText(path, Encoding.UTF8));
                    p.Source = path;
                    var why = Validate(p);
                    if (why != null)
                    {
                        Errors.Add(Path.GetFileName(path) + ": " + why);
                        continue;
                    }
                    Add(p);     // same id as a built-in -> the file wins (site override)
                }
                catch (Exception x) { Errors.Add(Path.GetFileName(path) + ": " + x.Message); }
            }
        }

        private void Add(DeviceProfile p)
        {
            // Profiles without an id are ignored; an existing id is overwritten, not duplicated.
            if (string.IsNullOrWhiteSpace(p?.Id)) return;
            _profiles[p.Id] = p;
        }

        /// <summary>Adds an unsaved profile.</summary>
        public void AddInMemory(DeviceProfile p) => Add(p);

        /// <summary>Returns null when the profile is usable, otherwise why not.</summary>
        public static string Validate(DeviceProfile p)
        {
            if (p == null) return "Empty file";
            if (string.IsNullOrWhiteSpace(p.Id)) return "\"id\" is required";
            if (string.IsNullOrWhiteSpace(p.Role)) return "\"role\" is required";
            if (string.IsNullOrWhiteSpace(p.Driver)) return "\"driver\" is required";
            if (string.IsNullOrWhiteSpace(p.Name)) return "\"name\" is required";
            var fieldIssue = DeviceFields.Validate(p);
            if (fieldIssue != null) return fieldIssue;
            // Checks stop at the first problem. Every non-blank template string (tare, zero, poll
            // command, frame start and end, and each named command) must pass
            // CommandTemplate.Validate, and the failing text is appended to the message.
            var all = new List<string> { p.Tare, p.Zero, p.Poll?.Command, p.Frame?.Start, p.Frame?.End };
            if (p.Commands != null) all.AddRange(p.Commands.Values);
            foreach (var t in all.Where(t => !string.IsNullOrWhiteSpace(t)))
            {
                var e = CommandTemplate.Validate(t);
                if (e != null) return e + " (" + t + ")";
            }
            // Driver-specific checks; a driver not listed here passes on the common checks alone.
            // For scale.generic, constructing a WeightParser compiles the pattern and requires its
            // weight group.
            switch (p.Driver)
            {
                case "scale.generic":
                    try { new WeightParser(p.Parse); }
                    catch (ArgumentException x) { return x.Message; }
                    break;
                case "display.generic":
                    if (p.Cols <= 0 || p.Rows <= 0) return "\"cols\" and \"rows\" are required";
                    break;
                case "drawer.generic":
                    if (p.Command("open") == null) return "\"commands.open\" is required";
                    break;
                case "printer.raw":
                    return ReceiptEncoder.Validate(p);
            }
            return null;
        }

        /// <summary>Writes the profile to the user folder (pretty printed; file name = id).</summary>
        public string Save(DeviceProfile p)
        {
            var why = Validate(p);
            if (why != null) throw new InvalidOperationException(why);
            Directory.CreateDirectory(UserFolder);
            // Characters not allowed in file names become '_'; e.g. id "a/b" is written as
            // a_b.json.
            var name = new string(p.Id.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            var path = Path.Combine(UserFolder, name + ".json");
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(path, Indent(Json.Serialize(p)), new UTF8Encoding(false));
            p.Source = path;
            Add(p);
            return path;
        }

        /// <summary>Pretty-prints our own Json output; string-aware, doesn't reformat values.</summary>
        public static string Indent(string json)
        {
            var sb = new StringBuilder();
            int depth = 0;
            bool inString = false;
            // Single pass with one in-string flag. Inside strings, characters are copied
            // unchanged, and each escape pair is copied together so an escaped quote doesn't end
            // the string; the one exception is "\/", which becomes "/". Outside strings,
            // whitespace is copied as is. E.g. {"a":[1,2]} puts "a": [ at two spaces and 1, and 2
            // at four, with each closing bracket on its own line one level out.
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    if (c == '\\' && i + 1 < json.Length && json[i + 1] == '/') { sb.Append('/'); i++; continue; }
                    sb.Append(c);
                    if (c == '\\' && i + 1 < json.Length) sb.Append(json[++i]);
                    else if (c == '"') inString = false;
                    continue;
                }
                switch (c)
                {
                    case '"': inString = true; sb.Append(c); break;
                    case '{': case '[': sb.Append(c).AppendLine().Append(new string(' ', ++depth * 2)); break;
                    case '}': case ']': sb.AppendLine().Append(new string(' ', --depth * 2)).Append(c); break;
                    case ',': sb.Append(c).AppendLine().Append(new string(' ', depth * 2)); break;
                    case ':': sb.Append(": "); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
