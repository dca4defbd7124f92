/*
 * Shapes for the chat exchange: a request sends a query with its topic, and a response names the
 * result type and carries a HermesTrainResponse as its result.
 */
namespace Hermes.Forms
{
	public class HermesChatRequest
	{
		public string query { get; set; }
		public string topic { get; set; }

		public override string ToString()
		{
			return string.Format("[HermesChatRequest: query={0}, topic={1}]", query, topic);
		}
	}

	public class HermesChatResponse
	{
		public string resultType { get; set; }
		public HermesTrainResponse result { get; set; }

		public override string ToString()
		{
			return string.Format("[HermesChatResponse: resultType={0}, result={1}]", resultType, result);
		}
	}
}
