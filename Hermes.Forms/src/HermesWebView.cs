/*
 * Extends the web view with events that carry messages between shared code and the platform side.
 * Shared code asks for scrolls and script runs by raising events, and the platform side reports
 * scrolls and taps through the Notify methods. One string callback can be registered and later fed
 * data through InvokeAction.
 */
using System;
using Xamarin.Forms;

namespace Hermes.Forms
{
	public class HermesWebView: WebView
	{
		public delegate void ScrollRequestedHandler(double x, double y);
		public delegate void ScrolledHandler(object sender, double contentOffsetTop, double contentOffsetBottom, double contentHeight);
		public delegate void TappedHandler(object sender);
		public delegate string JavascriptRequestedHandler (string script, Action<string> callback);

		public event JavascriptRequestedHandler JavascriptRequested;
		public event ScrollRequestedHandler ScrollRequested;
		public event ScrolledHandler Scrolled;
		public event TappedHandler Tapped;
		/// <summary>
		/// Holds only one callback. Each RegisterAction call replaces the previous one, and Cleanup
		/// drops it.
		/// </summary>
		Action<string> action;

		public void RegisterAction (Action<string> callback)
		{
			action = callback;
		}

		public void Cleanup()
		{
			action = null;
		}

		public void InvokeAction (string data)
		{
			// Null data is dropped rather than passed on, and nothing happens after Cleanup.
			if (action == null || data == null)
				return;
			action.Invoke (data);
		}

		public string EvalWithResult(string script, Action<string> callback)
		{
			// Returns null when no handler is attached to JavascriptRequested. With several
			// handlers, the last handler's return value is the one returned.
			return JavascriptRequested?.Invoke(script, callback);
		}

		public void NotifyScrolled(double contentOffsetTop, double contentOffsetBottom, double contentHeight)
		{
			this.Scrolled?.Invoke (this, contentOffsetTop, contentOffsetBottom, contentHeight);
		}

		public void NotifyTapped()
		{
			this.Tapped?.Invoke (this);
		}

		public void ScrollTo(double x, double y)
		{
			this.ScrollRequested?.Invoke (x, y);
		}
	}
}
