/*
 * Adapts an Action<string> to Android's IValueCallback, passing the value on as a string, or as
 * null when Android passes null.
 */
using System;
using Android.Runtime;
using Android.Webkit;
using Java.Lang;
using Object = Java.Lang.Object;

namespace Hermes.Droid
{
    class JavascriptCallback : Object, IValueCallback
    {
        private readonly Action<string> Callback;

        public JavascriptCallback(Action<string> callback)
        {
            Callback = callback;
        }

        public void OnReceiveValue(Object value)
        {
            Callback?.Invoke(value?.ToString());
        }
    }
}
