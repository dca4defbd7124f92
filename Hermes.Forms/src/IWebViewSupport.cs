/*
 * Reports whether the web view supports JavaScript template literals.
 */
namespace Hermes.Forms
{
	public interface IWebViewSupport
	{
		bool SupportTemplateLiterals ();
	}
}
