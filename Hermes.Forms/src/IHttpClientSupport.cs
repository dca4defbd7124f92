/*
 * Reports whether a DELETE request can carry a body.
 */
namespace Hermes.Forms
{
	public interface IHttpClientSupport
	{
		bool SupportDeleteBody();
	}
}
