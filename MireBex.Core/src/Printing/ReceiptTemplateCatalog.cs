/*
 * Builds a case-insensitive map of receipt templates. Built-in templates from the defaults folder
 * are loaded and validated first; then each *.json file in the user folder is validated against a
 * sample context and replaces any entry with the same Id. Validation failures and exceptions are
 * added to Errors as "file: message" instead of being thrown. A static BuiltIn catalog with no
 * user folder is cached and rebuilt when DefaultFiles.Root changes, and Get falls back to it
 * before throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MireBex.Core.Pricing;
using MireBex.Core.Models;
namespace MireBex.Core.Printing
{
    /// <summary>
    /// Loads JSON templates. The built-ins live in defaults\templates; anything
    /// with the same Id in the user folder replaces it. User templates that are
    /// broken do not stop the built-ins from loading.
    /// </summary>
    public class ReceiptTemplateCatalog
    {
        /// <summary>
        /// Ids compare case-insensitively, so a user template with Id "Sale" replaces a built-in
        /// "sale".
        /// </summary>
        private readonly Dictionary<string, ReceiptTemplate> _templates
            = new Dictionary<string, ReceiptTemplate>(StringComparer.OrdinalIgnoreCase);

        public List<string> Errors { get; } = new List<string>();

        public ReceiptTemplateCatalog(string userFolder, Func<string, TemplateContext> sampleContext = null)
        {
            UserFolder = userFolder;

            // Built-ins are added first so that user files with the same Id overwrite them below.
            foreach (var t in LoadBuiltIn(Errors, sampleContext)) _templates[t.Id] = t;

            if (string.IsNullOrEmpty(userFolder) || !Directory.Exists(userFolder)) return;

            // Files are taken in sorted path order, so when two user files share an Id, the one
            // sorting last wins.
            foreach (var file in Directory.GetFiles(userFolder, "*.json").OrderBy(f => f))
            {
                try
                {
                    var t = Json.Deserialize<ReceiptTemplate>(File.ReadAllText(file, Encoding.UTF8));
                    // The sample context comes from the caller's factory when one is given,
                    // otherwise from ReceiptBuilder.Describe, keyed by the template Id.
                    var err = TemplateRenderer.Validate(t, t?.Id != null ? (sampleContext ?? ReceiptBuilder.Describe)(t.Id) : null);
                    if (err != null) { Errors.Add(Path.GetFileName(file) + ": " + err); continue; }
                    t.Source = file;
                    _templates[t.Id] = t;
                }
                catch (Exception ex)
                {
                    // When the exception has an inner exception, its message is recorded instead
                    // of the outer one.
                    Errors.Add(Path.GetFileName(file) + ": " + (ex.InnerException ?? ex).Message);
                }
            }
        }

        private static ReceiptTemplateCatalog _builtIn;
        private static string _builtInRoot;
        public static ReceiptTemplateCatalog BuiltIn
        {
            get
            {
                // The cache is rebuilt whenever the defaults root differs from the one it was
                // built from, so templates from an earlier root are not served.
                if (_builtIn == null || _builtInRoot != DefaultFiles.Root)
                {
                    _builtInRoot = DefaultFiles.Root;
                    _builtIn = new ReceiptTemplateCatalog(null);
                }
                return _builtIn;
            }
        }

        /// <summary>The user folder; <see cref="ExportBuiltIn"/> writes the
        /// built-ins there.</summary>
        public string UserFolder { get; }

        public IEnumerable<ReceiptTemplate> All => _templates.Values.OrderBy(t => t.Id);

        /// <summary>Throws when missing — a terminal without its templates should
        /// not start, not silently print something.</summary>
        public ReceiptTemplate Get(string id)
        {
            if (_templates.TryGetValue(id, out var t)) return t;
            // The fallback is skipped when this catalog is BuiltIn itself, which has already
            // searched those templates.
            if (!ReferenceEquals(this, BuiltIn) && BuiltIn._templates.TryGetValue(id, out t)) return t;
            throw new InvalidOperationException(
                "Receipt template \"" + id + "\" not found in " + DefaultFiles.Folder("templates") +
                ". Please reinstall ELLETOR Retail.");
        }

        private static List<ReceiptTemplate> LoadBuiltIn(List<string> errors,
            Func<string, TemplateContext> sampleContext = null)
        {
            var result = new List<ReceiptTemplate>();
            foreach (var t in DefaultFiles.Load<ReceiptTemplate>("templates", errors))
            {
                var err = TemplateRenderer.Validate(t, t.Id != null ? (sampleContext ?? ReceiptBuilder.Describe)(t.Id) : null);
                // When errors is null, as ExportBuiltIn passes it, invalid built-ins are skipped
                // without any record.
                if (err != null) { errors?.Add("defaults\\templates\\" + t.Id + ": " + err); continue; }
                result.Add(t);
            }
            return result;
        }

        /// <summary>Copies the built-in templates into the user folder so they can
        /// be edited. Existing files are *not* overwritten.</summary>
        public int ExportBuiltIn()
        {
            Directory.CreateDirectory(UserFolder);
            int n = 0;
            foreach (var t in LoadBuiltIn(null))
            {
                var path = Path.Combine(UserFolder, t.Id + ".json");
                // An existing file is left as it is and not counted, so a repeated export returns
                // 0 for templates already written.
                if (File.Exists(path)) continue;
                File.WriteAllText(path, Devices.ProfileCatalog.Indent(Json.Serialize(t)), new UTF8Encoding(false));
                n++;
            }
            return n;
        }
    }
}
