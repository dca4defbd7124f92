/*
 * Declares the Android application, built without debugging, with the handle constructor
 * Xamarin.Android uses to create it.
 */
using System;
using Android.App;
using Android.Runtime;
using ValtaNor.Xamarin.Droid;

namespace Hermes.Droid
{
    [Application(Debuggable = false)]
    public class MainApplication : TelralorApplication
    {
        public MainApplication(IntPtr handle, JniHandleOwnership transfer)
            : base(handle, transfer)
        {
        }
    }
}
