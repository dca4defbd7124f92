/*
 * Fullscreen states: two settled ones (visible and hidden) and two transitional ones (showing and
 * hiding).
 */
namespace Hermes.Forms
{
	public enum FullscreenState
	{
		Visible,
		Hidden,
		Showing,
		Hiding
	}
}
