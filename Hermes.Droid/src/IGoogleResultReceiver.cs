/*
 * Contract for a component that supplies a GoogleApiClient and accepts a handler that receives the
 * result Intent.
 */
using Android.Content;
using Android.Gms.Common.Apis;

namespace Hermes.Droid
{
    public delegate void GoogleCallbackHandler(Intent data);

    public interface IGoogleResultReceiver
    {
        GoogleApiClient GetGoogleApiClient();
        
        void RegisterGoogleCallback(GoogleCallbackHandler callbackHandler);
    }
}
