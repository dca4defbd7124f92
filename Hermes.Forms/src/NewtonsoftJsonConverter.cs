using ValtaNor.Core;

namespace Hermes.Forms
{
    /// <summary>
    /// The app's IJsonConverter, on Json.NET. Fields keep their exact names, so the lowercase
    /// names of the server's JSON map one to one; empty text reads as null.
    /// </summary>
    public class NewtonsoftJsonConverter : IJsonConverter
    {
        public string SerializeObject(object o) => Newtonsoft.Json.JsonConvert.SerializeObject(o);

        public T DeserializeObject<T>(string json) where T : class
        {
            return string.IsNullOrWhiteSpace(json) ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
        }
    }
}
