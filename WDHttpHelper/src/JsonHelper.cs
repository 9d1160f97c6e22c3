/*
 * Converts between objects and JSON text with DataContractJsonSerializer, using UTF-8 in both
 * directions. Deserialize reads into the requested type T, while Serialize uses the object's
 * runtime type, so a derived instance is written with its own members.
 */
using System.Text;
using System.Runtime.Serialization.Json;
using System.IO;

namespace WDHttpHelper
{
    public static class JsonHelper
    {
        public static T Deserialize<T>(string json)
        {
            using (MemoryStream memStream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));

                return (T)serializer.ReadObject(memStream);
            }
        }

        public static string Serialize(object objectToSerialize)
        {
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(objectToSerialize.GetType());
                serializer.WriteObject(stream, objectToSerialize);

                // Rewinds to the first written byte; without this, ReadToEnd would start at the
                // end and return an empty string.
                stream.Position = 0;

                using (var sr = new StreamReader(stream))
                {
                    return sr.ReadToEnd();
                }
            }
        }
    }
}
