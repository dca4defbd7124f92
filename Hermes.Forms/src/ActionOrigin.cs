/*
 * Lists the places an action can start from: the bookmarks page, the article page or a long-press
 * menu.
 */
namespace Hermes.Forms
{
	public enum ActionOrigin
	{
		BookmarksPage,
		ArticlePage,
		LongPressMenu
	}
}
