// Stand-in for Mono.Android's Java.* types: Java.Lang.Object as a plain .NET base, exceptions, Locale.
using System;
using System.Globalization;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public Object() { }
        public Object(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) { }
        public IntPtr Handle => IntPtr.Zero;
        public virtual void Dispose() => Dispose(true);
        protected virtual void Dispose(bool disposing) { }
    }

    public class Throwable : System.Exception
    {
        public Throwable() { }
        public Throwable(string message) : base(message) { }
    }

    public class Exception : Throwable
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
    }

    public interface ICharSequence
    {
    }

    /// <summary>A Java string, as Android's APIs hand text back.</summary>
    public class String : Object, ICharSequence
    {
        readonly string value;
        public String(string value) => this.value = value;
        public override string ToString() => value;
    }
}

namespace Java.Util
{
    public class Locale
    {
        readonly CultureInfo culture;
        Locale(CultureInfo culture) => this.culture = culture;

        /// <summary>The system locale: LANG of this machine, as the phone's language setting.</summary>
        public static Locale Default => new Locale(CultureInfo.CurrentUICulture);

        public override string ToString() => culture.Name.Length == 0 ? "en_US" : culture.Name.Replace('-', '_');
    }
}
