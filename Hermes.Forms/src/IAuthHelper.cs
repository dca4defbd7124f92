/*
 * Signs the user out of the named provider.
 */
using ValtaNor.Core;

namespace Hermes.Forms
{
	public interface IAuthHelper
	{
		void SignOut(string provider);
	}
}
