/*
 * Plain property bags exchanged with the server as JSON, each with a ToString for logging. They
 * cover sign-up, guest sign-up, authentication, training on text, the import of a provider's URLs
 * with progress reports, article views, similar-article lookups, ratings, bookmarks and language
 * settings.
 */
using ValtaNor.Core;

namespace Hermes.Forms
{
	public class HermesSignUpRequest
	{
		public string userName { get; set; }
		public string externalToken { get; set; }
		public string provider { get; set; }

		public override string ToString()
		{
			return string.Format("[HermesSignUpRequest: userName={0}, externalToken={1}, provider={2}]", userName, externalToken, provider);
		}
	}

	/// <summary>
	/// Holds only the authToken from a regular sign-up; the guest variant below also returns an
	/// externalToken.
	/// </summary>
	public class HermesSignUpResponse
	{
		public string authToken { get; set; }

		public override string ToString()
		{
			return string.Format("[HermesSignUpResponse: authToken={0}]", authToken);
		}
	}

	public class HermesGuestSignUpResponse
	{
		public string authToken { get; set; }
		public string externalToken { get; set; }

		public override string ToString()
		{
			return string.Format("[HermesGuestSignUpResponse: authToken={0}, externalToken={1}]", authToken, externalToken);
		}
	}

	/// <summary>
	/// HermesWSClient.Connect fills this from Settings.ExternalToken and
	/// Settings.ExternalTokenProvider before authenticating.
	/// </summary>
	public class HermesAuthenticateRequest
	{
		public string externalToken { get; set; }
		public string provider { get; set; }

		public override string ToString()
		{
			return string.Format("[HermesAuthenticateRequest: externalToken={0}, provider={1}]", externalToken, provider);
		}
	}

	public class HermesAuthenticateResponse
	{
		public string authToken { get; set; }
		public string refreshToken { get; set; }

		public override string ToString()
		{
			return string.Format("[HermesAuthenticateResponse: authToken={0}, refreshToken={1}]", authToken, refreshToken);
		}
	}

	public class HermesTrainRequest
	{
		public string text { get; set; }
		public string topic { get; set; }

		public override string ToString()
		{
			return string.Format("[HermesTrainRequest: text={0}, topic={1}]", text, topic);
		}
	}

	/// <summary>
	/// HermesChatResponse.result carries this type; its article compares equal to another by url
	/// alone.
	/// </summary>
	public class HermesTrainResponse
	{
		public string[] topics { get; set; }
		public HermesArticle article { get; set; }
		public string query { get; set; }
		public bool newTopic { get; set; }

		public override string ToString()
		{
			// topics is an array, so string.Format shows its type name rather than its items;
			// HermesImportCompleteRequest renders the items through Array2String.
			return string.Format("[HermesTrainResponse: topics={0}, article={1}, query={2}, newTopic={3}]", topics, article, query, newTopic);
		}
	}

	/// <summary>
	/// Wraps a lone query string, without the topic that HermesChatRequest has.
	/// </summary>
	public class PendingQuery {
		public string query { get; set; }

		public override string ToString() {
			return string.Format("[PendingQuery: query={0}]", query);
		}
	}

	/// <summary>
	/// provider and externalId accompany the list of urls to import.
	/// </summary>
	public class HermesImportStartRequest
	{
		public string provider { get; set; }
		public string externalId { get; set; }
		public string[] urls { get; set; }

		public override string ToString()
		{
			return string.Format("[HermesImportStartRequest: provider={0}, externalId={1}, urls={2}]", provider, externalId, urls);
		}
	}

	public class HermesImportState
	{
		public double progress { get; set; }
		public string[] topics { get; set; }

		public override string ToString()
		{
			return string.Format("[HermesImportState: progress={0}, topics={1}]", progress, topics);
		}
	}

	public class HermesImportCompleteRequest
	{
		public string[] topics { get; set; }

		public override string ToString()
		{
			return string.Format("[HermesImportCompleteRequest: topics={0}]", topics.Array2String());
		}
	}

	/// <summary>
	/// HermesWSClient.RegisterArticleView sends this as the data of an articleView message.
	/// </summary>
	public class HermesArticleViewRequest
	{
		public string url { get; set; }

		public override string ToString()
		{
			// The log label reads HermesViewRequest, not the class name, so search logs for that
			// label.
			return string.Format("[HermesViewRequest: url={0}]", url);
		}
	}

	public class HermesSimilarArticleRequest
	{
		public string url { get; set; }

		public override string ToString()
		{
			return string.Format("[HermesSimilarArticleRequest: url={0}]", url);
		}
	}

	public class HermesArticleRateRequest
	{
		public string url { get; set; }
		public bool isPositive { get; set; }

		public override string ToString()
		{
			// Logged as HermesRateRequest; isPositive carries the direction of the rating.
			return string.Format("[HermesRateRequest: url={0}, isPositive={1}]", url, isPositive);
		}
	}

	public class HermesBookmarkAddRequest
	{
		/// <summary>
		/// Carries the whole article, whereas the delete request carries only its url.
		/// </summary>
		public HermesArticle article { get; set; }

		public override string ToString()
		{
			return string.Format("[HermesBookmarkAddRequest: article={0}]", article);
		}
	}

	public class HermesBookmarkDeleteRequest
	{
		public string url { get; set; }

		public override string ToString()
		{
			return string.Format("[HermesBookmarkDeleteRequest: url={0}]", url);
		}
	}

	/// <summary>
	/// Request and response below share one language field.
	/// </summary>
	public class HermesLanguageRequest
	{
		public string language { get; set; }

		public override string ToString()
		{
			return string.Format("[HermesLanguageRequest: language={0}]", language);
		}
	}

	public class HermesLanguageResponse
	{
		public string language { get; set; }

		public override string ToString()
		{
			return string.Format("[HermesLanguageResponse: language={0}]", language);
		}
	}
}
