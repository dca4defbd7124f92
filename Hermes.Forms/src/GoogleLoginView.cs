/*
 * A Forms view that carries Google login options (Scopes, Silent) and relays the outcome by
 * raising Completed or Canceled; with no handler attached, nothing happens.
 */
using System;
using Xamarin.Forms;

namespace Hermes.Forms
{
    public class GoogleLoginView : View
    {
        public event EventHandler<GoogleLoginResult> Completed;

        public event EventHandler Canceled;

        public void SendCompleted(GoogleLoginResult result)
        {
            Completed?.Invoke(this, result);
        }

        public void SendCanceled()
        {
            Canceled?.Invoke(this, null);
        }

        public string[] Scopes = { };

        public bool Silent;
    }
}
