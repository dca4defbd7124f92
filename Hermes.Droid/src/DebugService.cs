/*
 * Lets a debug action run the article notification flow at once, using the application context.
 */
using Android.App;
using Android.Content;
using Hermes.Forms;

namespace Hermes.Droid
{
    public class DebugService : IDebugService
    {
        public void CreateNotification()
        {
            var context = Application.Context;
            ArticleNotificationSender.SendNotification(context);
        }
    }
}
