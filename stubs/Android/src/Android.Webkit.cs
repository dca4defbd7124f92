// Stand-in for Mono.Android's Android.Webkit: the web view keeps the address or HTML it was given and
// its settings. It runs no JavaScript: a script's result comes back as "null", as for an undefined
// value on Android.
using System;
using Android.Content;
using Android.Runtime;

namespace Android.Webkit
{
    public enum HitTestResult { Unknown = 0, Image = 5, SrcAnchor = 7, SrcImageAnchor = 8 }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public class WebSettings : Java.Lang.Object
    {
        public bool JavaScriptEnabled { get; set; }
        public bool BuiltInZoomControls { get; set; }
        public bool DisplayZoomControls { get; set; } = true;
    }

    public class WebView : Views.ViewGroup
    {
        public class HitTestResult : Java.Lang.Object
        {
            public HitTestResult(Android.Webkit.HitTestResult type, string extra)
            {
                Type = type;
                Extra = extra;
            }

            public Android.Webkit.HitTestResult Type { get; }
            public string Extra { get; }
        }

        public WebView(Context context) : base(context) { }

        public WebView(IntPtr javaReference, JniHandleOwnership transfer) : base(App.Application.Context) { }

        public WebSettings Settings { get; } = new WebSettings();
        public string Url { get; private set; }
        public string Data { get; private set; }
        public string BaseUrl { get; private set; }
        public int ContentHeight { get; set; }

        /// <summary>What lies under the last touch; whoever plays the user sets it before a long press.</summary>
        public HitTestResult LastHitTestResult { get; set; } = new HitTestResult(Android.Webkit.HitTestResult.Unknown, null);

        public HitTestResult GetHitTestResult() => LastHitTestResult;

        public void LoadUrl(string url)
        {
            Url = url;
            Data = null;
        }

        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl)
        {
            BaseUrl = baseUrl;
            Data = data;
            Url = historyUrl;
        }

        public void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
            resultCallback?.OnReceiveValue(new Java.Lang.String("null"));
        }
    }
}
