/*
 * Routes JSON work through a converter that Init stores; until Init runs, JsonConverter is null
 * and every Serialize or Deserialize call throws NullReferenceException.
 */
namespace ValtaNor.Core
{
	public interface IJsonConverter
	{
		string SerializeObject(object o);
        T DeserializeObject<T>(string json) where T : class;
    }

    public static class JsonConvert
    {
		public static IJsonConverter JsonConverter { get; private set; }

		public static void Init(IJsonConverter converter)
		{
			JsonConverter = converter;
		}

		public static string SerializeObject(object o) => JsonConverter.SerializeObject(o);

        public static T DeserializeObject<T>(string json) where T : class => JsonConverter.DeserializeObject<T>(json);
    }
}
