using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MireBex.Core.Devices;

namespace MireBex.Core.Printing
{
    /// <summary>
    /// Label templates: the layouts built in, and the ones a user saved in
    /// his own folder.
    ///
    /// Saving never overwrites a built-in one: the file in the user's folder
    /// is the user's copy, the built-in one stays as it is.
    /// </summary>
    public class LabelTemplateCatalog
    {
        /// <summary>
        /// This is shared by all callers. It is rebuilt when DefaultFiles.Root changes.
        /// </summary>
        private static LabelTemplateCatalog _builtIn;

        private static string _builtInRoot;

        /// <summary>
        /// Ids compare without regard to case, so "Label.Shelf" and "label.shelf" are one entry and
        /// a later load replaces an earlier one.
        /// </summary>
        private readonly Dictionary<string, LabelTemplate> _templates =
            new Dictionary<string, LabelTemplate>(StringComparer.OrdinalIgnoreCase);

        public List<string> Errors { get; } = new List<string>();

        public LabelTemplateCatalog(string userFolder)
        {
            UserFolder = userFolder;

            // Built-in templates go in first, so a user file with the same id overrides them.
            // Errors from the defaults end up in the same list as user-file errors.
            foreach (var t in LoadBuiltIn(Errors)) _templates[t.Id] = t;

            // The layout the POS asks for when it asks for nothing by name.
            if (!_templates.ContainsKey("label.shelf")) _templates["label.shelf"] = LabelTemplate.Fallback();

            // A missing or empty user folder still leaves a working catalog of built-in templates.
            if (string.IsNullOrEmpty(userFolder) || !Directory.Exists(userFolder)) return;
            // Files load in ordinal path order. With duplicate ids, the last file wins.
            foreach (var path in Directory.GetFiles(userFolder, "*.json").OrderBy(f => f))
            {
                try
                {
                    var t = Json.Deserialize<LabelTemplate>(File.ReadAllText(path, Encoding.UTF8));
                    string problem = LabelFields.Validate(t);
                    if (problem != null)
                    {
                        Errors.Add(Path.GetFileName(path) + ": " + problem);
                        continue;
                    }
                    // Source marks where the template came from. Delete uses it to know there is a
                    // file to remove.
                    t.Source = path;
                    _templates[t.Id] = t;
                }
                catch (Exception e)
                {
                    // The inner exception is shown when present, because it usually carries the
                    // parser's actual message.
                    Errors.Add(Path.GetFileName(path) + ": " + (e.InnerException ?? e).Message);
                }
            }
        }

        public static LabelTemplateCatalog BuiltIn
        {
            get
            {
                // Re-read if the config folder changes.
                if (_builtIn == null || _builtInRoot != DefaultFiles.Root)
                {
                    _builtInRoot = DefaultFiles.Root;
                    _builtIn = new LabelTemplateCatalog(null);
                }
                return _builtIn;
            }
        }

        /// <summary>The folder a user-made template is saved to, for
        /// display; needs not exist.</summary>
        public string UserFolder { get; }

        /// <summary>
        /// Built-in templates are listed first, with "label.shelf" at the top of each group, then
        /// by name in the current culture.
        /// </summary>
        public IEnumerable<LabelTemplate> All =>
            _templates.Values.OrderBy(t => !t.IsBuiltIn ? 1 : 0).ThenBy(t => !string.Equals(t.Id, "label.shelf", StringComparison.OrdinalIgnoreCase) ? 1 : 0).ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase);

        public LabelTemplate Get(string id)
        {
            LabelTemplate t;
            // An unknown id falls back to "label.shelf", and then to the hard-coded fallback. Get
            // never returns null from this path.
            if (!_templates.TryGetValue(LabelTemplate.Normalize(id), out t)
                && !_templates.TryGetValue("label.shelf", out t))
                return LabelTemplate.Fallback();
            return t;
        }

        /// <summary>A copy of a built-in template, to change without
        /// touching the original.</summary>
        public static LabelTemplate BuiltInCopy(string id) => Json.Deserialize<LabelTemplate>(Json.Serialize(BuiltIn.Get(id)));

        private static List<LabelTemplate> LoadBuiltIn(List<string> errors)
        {
            var list = new List<LabelTemplate>();
            // Every load reads the default files again. Delete depends on this to get an
            // unmodified built-in template back.
            foreach (var t in DefaultFiles.Load<LabelTemplate>("label-templates", errors, null))
            {
                string problem = LabelFields.Validate(t);
                if (problem != null)
                {
                    // errors is null when called from Delete, so problems found there are dropped.
                    errors?.Add("defaults\\label-templates\\" + t.Id + ": " + problem);
                    continue;
                }
                list.Add(t);
            }
            return list;
        }

        /// <summary>Saves into the user's folder under the template's id
        /// (its file "id" field), so a copy can live next to the original.
        /// Returns the path.</summary>
        public string Save(LabelTemplate t)
        {
            string problem = LabelFields.Validate(t);
            // Validation runs before any directory or file is touched, so an invalid template
            // leaves nothing on disk.
            if (problem != null) throw new InvalidOperationException(problem);

            Directory.CreateDirectory(UserFolder);
            // Characters not allowed in file names become '_'. Two ids that differ only in such
            // characters therefore share one file.
            string name = new string(t.Id.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            string path = Path.Combine(UserFolder, name + ".json");
            // The file is written as UTF-8 without a BOM.
            File.WriteAllText(path, ProfileCatalog.Indent(Json.Serialize(t)), new UTF8Encoding(false));
            t.Source = path;
            _templates[t.Id] = t;
            return path;
        }

        /// <summary>Removes a user-made template; for a built-in one it puts
        /// the built-in layout back.</summary>
        public void Delete(LabelTemplate t)
        {
            // Only a template with a Source can be deleted. Built-in templates and the fallback
            // are ignored.
            if (t?.Source == null) return;
            if (File.Exists(t.Source)) File.Delete(t.Source);
            _templates.Remove(t.Id);
            // If the id is also a built-in one, the built-in entry comes back in place of the
            // deleted copy.
            var builtIn = LoadBuiltIn(null).FirstOrDefault(b => string.Equals(b.Id, t.Id, StringComparison.OrdinalIgnoreCase));
            if (builtIn != null) _templates[builtIn.Id] = builtIn;
        }
    }
}
