/*
 * Loads the sample store catalog from a JSON resource embedded in this assembly and maps it onto
 * the nested File, StoreType, SampleCategory and SampleProduct classes. Text picks one display
 * string from a per-language name dictionary. Load reads and parses the whole resource on every
 * call, with no caching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace MireBex.Core.Services {
    /// <summary>The sample store catalogs, read from the embedded <c>sample-catalog.json</c> —
    /// one source for every language.</summary>
    public static class SampleCatalog {

        /// <summary>
        /// This must match the embedded file's manifest resource name exactly; otherwise
        /// GetManifestResourceStream returns null and the StreamReader below cannot be built.
        /// </summary>
        private const string Resource = "MireBex.Core.Data.Samples.sample-catalog.json";

        public static File Load() {
            Assembly assembly = typeof( SampleCatalog ).Assembly;
            using ( Stream stream = assembly.GetManifestResourceStream( Resource ) )
            using ( var reader = new StreamReader( stream, Encoding.UTF8 ) )
                return Json.Deserialize<File>( reader.ReadToEnd() );
        }


        /// <summary>A sample name, with exact-culture, neutral-culture and English fallbacks.</summary>
        public static string Text( Dictionary<string, string> names, string language ) {
            if ( names == null || names.Count == 0 )
                return "";
            // A null language is treated as English.
            language = language ?? "en";
            if ( names.TryGetValue( language, out string value ) )
                return value;
            // Falls back from a regional code to its neutral one, e.g. with names for "en" and
            // "pt", language "pt-BR" has no exact key and returns the "pt" entry; dash > 0 skips a
            // leading dash.
            int dash = language.IndexOf( '-' );
            if ( dash > 0 && names.TryGetValue( language.Substring( 0, dash ), out value ) )
                return value;
            // As a last resort, the first value the dictionary yields is returned, so a name set
            // without English still gives some text.
            return names.TryGetValue( "en", out value ) ? value : names.Values.First();
        }


        public class File {
            public Dictionary<string, string> Units { get; set; }
            public List<StoreType> StoreTypes { get; set; }
        }


        public class StoreType {
            public string Id { get; set; }
            public List<SampleCategory> Categories { get; set; }
        }


        public class SampleCategory {
            public Dictionary<string, string> Names { get; set; }
            public string Color { get; set; }
            public bool AgeRestricted { get; set; }
            public List<SampleProduct> Products { get; set; }
        }


        public class SampleProduct {
            public Dictionary<string, string> Names { get; set; }
            public decimal Price { get; set; }
            /// <summary>
            /// Null counts as tracked: SetupService reads this with ?? true.
            /// </summary>
            public bool? Track { get; set; }
            public bool Favorite { get; set; }
            public bool SoldByWeight { get; set; }
        }
    }
}
