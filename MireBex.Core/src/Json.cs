using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace MireBex.Core
{
    /// <summary>
    /// JSON through DataContractJsonSerializer: [DataContract]/[DataMember] names where a type has
    /// them, public read/write members otherwise; dictionaries are plain JSON objects.
    /// </summary>
    public static class Json
    {
        private static readonly DataContractJsonSerializerSettings Settings =
            new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };

        /// <summary>Written as the runtime type of the value.</summary>
        public static string Serialize(object value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(value.GetType(), Settings).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>Null or empty text gives the default value.</summary>
        public static T Deserialize<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default(T);
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (T)new DataContractJsonSerializer(typeof(T), Settings).ReadObject(stream);
        }
    }
}
