/*
 * Authorizes notifications or stops them.
 */
namespace Hermes.Forms
{
	public interface INotificationsHelper
	{
		void AuthorizeNotifications();
		void StopNotifications ();
	}
}
