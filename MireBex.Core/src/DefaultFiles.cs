using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MireBex.Core
{
    /// <summary>The built-in definition files shipped beside the program (defaults/…).</summary>
    public static class DefaultFiles
    {
        /// <summary>The catalogs reload their built-ins when this changes.</summary>
        public static string Root { get; set; } = Path.Combine(AppContext.BaseDirectory, "defaults");

        public static string Folder(string name) => Path.Combine(Root, name);

        /// <summary>
        /// Every *.json in the folder, in file-name order. A file that cannot be read or is empty
        /// is skipped and reported as "file: message".
        /// </summary>
        public static List<T> Load<T>(string folder, List<string> errors, Func<T, string> validate = null) where T : class
        {
            var list = new List<T>();
            var dir = Folder(folder);
            if (!Directory.Exists(dir)) return list;
            foreach (var path in Directory.GetFiles(dir, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    var item = Json.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8))
                        ?? throw new InvalidDataException("Empty file");
                    list.Add(item);
                }
                catch (Exception x) { errors?.Add(Path.GetFileName(path) + ": " + x.Message); }
            }
            return list;
        }
    }
}
