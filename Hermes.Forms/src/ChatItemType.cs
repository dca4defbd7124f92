/*
 * Kinds of chat entries: session separators, user speech, bot speech and bot articles.
 */
namespace Hermes.Forms
{
	public enum ChatItemType
	{
		SessionSeparator,
		UserSpeech,
		BotSpeech,
		BotArticle
	}
}
