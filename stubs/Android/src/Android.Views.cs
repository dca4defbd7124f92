// Stand-in for Mono.Android's Android.Views: a View keeps what is set on it (size, scroll, padding,
// listeners) and draws nothing; a ViewGroup keeps its children. Touches reach a view only when whoever
// plays the user calls DispatchTouchEvent.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Android.Views
{
    /// <summary>
    /// Keeps the view tree as plain state: AddView and RemoveView set Parent and carry attachment
    /// down the subtree, which IsShown and TextView's logging read, and touches travel only through
    /// explicit DispatchTouchEvent calls, from a group to its children and then to the group
    /// itself.
    /// </summary>
    public interface IViewParent { }

    public enum LayerType { Software = 1 }

    public enum ViewStates { Visible = 0, Gone = 8 }

    public enum MeasureSpecMode { Unspecified = 0, AtMost = -2147483648 }

    public enum MotionEventActions { Down = 0, Up = 1, Cancel = 3 }

    public enum Keycode { Enter = 66 }

    [Flags]
    public enum StatusBarVisibility { Visible = 0, Hidden = 4 }

    [Flags]
    public enum SystemUiFlags { LowProfile = 1, HideNavigation = 2, Fullscreen = 4, Immersive = 2048 }

    public class MotionEvent : Java.Lang.Object
    {
        public MotionEvent(MotionEventActions action, float x = 0, float y = 0, long eventTime = -1)
        {
            Action = action;
            this.x = x;
            this.y = y;
            EventTime = eventTime >= 0 ? eventTime : Environment.TickCount;
        }

        readonly float x, y;

        public MotionEventActions Action { get; }
        /// <summary>Milliseconds, on the same clock for every event.</summary>
        public long EventTime { get; }
        /// <summary>Where the finger is, relative to the view that gets the event.</summary>
        public float GetX() => x;
        public float GetY() => y;
    }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(Keycode keyCode) => KeyCode = keyCode;
        public Keycode KeyCode { get; }
    }

    public interface IContextMenu { }

    public class View : Java.Lang.Object
    {
        public View(Context context) => Context = context;

        public static class MeasureSpec
        {
            public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & 0x3FFFFFFF) | (int)mode;
            public static int GetSize(int measureSpec) => measureSpec & 0x3FFFFFFF;
            public static MeasureSpecMode GetMode(int measureSpec) => (MeasureSpecMode)(measureSpec & unchecked((int)0xC0000000));
        }

        public interface IOnTouchListener
        {
            bool OnTouch(View v, MotionEvent e);
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e)
            {
                Handled = handled;
                Event = e;
            }

            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }

        public class LongClickEventArgs : EventArgs
        {
            public bool Handled { get; set; } = true;
        }

        public class ScrollChangeEventArgs : EventArgs
        {
            public ScrollChangeEventArgs(int scrollX, int scrollY)
            {
                ScrollX = scrollX;
                ScrollY = scrollY;
            }

            public int ScrollX { get; }
            public int ScrollY { get; }
        }

        IOnTouchListener touchListener;
        int scrollX, scrollY;

        public Context Context { get; }
        public virtual Content.Res.Resources Resources => Content.Res.Resources.System;
        public IViewParent Parent { get; internal set; }
        public Java.Lang.Object Tag { get; set; }
        /// <summary>The right and bottom edges in the parent; the left and top edges stay at 0, so these are the size.</summary>
        public int Right { get; set; }
        public int Bottom { get; set; }
        public int Width => Right;
        public int Height => Bottom;
        public int MeasuredWidth { get; private set; }
        public int MeasuredHeight { get; private set; }
        public float ScaleX { get; set; } = 1;
        public float ScaleY { get; set; } = 1;
        public bool HorizontalScrollBarEnabled { get; set; } = true;
        public bool VerticalScrollBarEnabled { get; set; } = true;
        public bool LongClickable { get; set; }
        public StatusBarVisibility SystemUiVisibility { get; set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public Drawable Background { get; set; }
        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }
        public int MinimumWidth { get; private set; }
        public int MinimumHeight { get; private set; }
        public LayerType LayerType { get; private set; }
        public bool IsAttachedToWindow { get; private set; }
        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; } = true;

        /// <summary>Attached, and visible along with every parent.</summary>
        public bool IsShown => IsAttachedToWindow && Visibility == ViewStates.Visible && (!(Parent is View parent) || parent.IsShown);

        public int ScrollX
        {
            get => scrollX;
            set => ScrollTo(value, scrollY);
        }

        public int ScrollY
        {
            get => scrollY;
            set => ScrollTo(scrollX, value);
        }

        public event EventHandler Click;
        public event EventHandler<LongClickEventArgs> LongClick;
        public event EventHandler<TouchEventArgs> Touch;
        public event EventHandler<ScrollChangeEventArgs> ScrollChange;

        public virtual void ScrollTo(int x, int y)
        {
            int oldX = scrollX, oldY = scrollY;
            scrollX = x;
            scrollY = y;
            if (oldX != x || oldY != y)
                ScrollChange?.Invoke(this, new ScrollChangeEventArgs(x, y));
        }

        public void Measure(int widthMeasureSpec, int heightMeasureSpec) => OnMeasure(widthMeasureSpec, heightMeasureSpec);

        protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            SetMeasuredDimension(Math.Max(MinimumWidth, MeasureSpec.GetMode(widthMeasureSpec) == MeasureSpecMode.Unspecified ? 0 : MeasureSpec.GetSize(widthMeasureSpec)),
                Math.Max(MinimumHeight, MeasureSpec.GetMode(heightMeasureSpec) == MeasureSpecMode.Unspecified ? 0 : MeasureSpec.GetSize(heightMeasureSpec)));
        }

        protected void SetMeasuredDimension(int width, int height)
        {
            MeasuredWidth = width;
            MeasuredHeight = height;
        }

        /// <summary>
        /// Does nothing here, while Android schedules a redraw, so OnDraw runs only when something
        /// calls Draw.
        /// </summary>
        public void Invalidate() { }
        public void SetLayerType(LayerType layerType, Paint paint) => LayerType = layerType;
        public void SetBackgroundColor(Color color) => Background = new ColorDrawable(color);
        public void SetMinimumWidth(int minWidth) => MinimumWidth = minWidth;
        public void SetMinimumHeight(int minHeight) => MinimumHeight = minHeight;

        public void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left;
            PaddingTop = top;
            PaddingRight = right;
            PaddingBottom = bottom;
        }

        public void SetOnTouchListener(IOnTouchListener listener) => touchListener = listener;

        /// <summary>
        /// A touch as the system delivers it: the listener, then Touch, while the view is enabled;
        /// then OnTouchEvent.
        /// </summary>
        public virtual bool DispatchTouchEvent(MotionEvent e)
        {
            if (Enabled && touchListener != null && touchListener.OnTouch(this, e))
                return true;
            if (Enabled && Touch != null)
            {
                var args = new TouchEventArgs(true, e);
                Touch(this, args);
                if (args.Handled)
                    return true;
            }
            return OnTouchEvent(e);
        }

        /// <summary>
        /// Always false here, and no touch ever raises Click or LongClick, unlike Android, whose
        /// default handles presses on a clickable view by raising those events and returning true.
        /// </summary>
        public virtual bool OnTouchEvent(MotionEvent e) => false;

        protected virtual void OnCreateContextMenu(IContextMenu menu) { }

        /// <summary>
        /// Passes null for the menu, so an override gets no menu to fill, unlike Android, which
        /// passes one.
        /// </summary>
        public void ShowContextMenu() => OnCreateContextMenu(null);

        internal void Attach(bool attached)
        {
            if (IsAttachedToWindow == attached)
                return;
            IsAttachedToWindow = attached;
            if (attached)
                OnAttachedToWindow();
            else
                OnDetachedFromWindow();
            if (this is ViewGroup group)
                foreach (var child in group.Children)
                    child.Attach(attached);
        }

        protected virtual void OnAttachedToWindow() { }
        protected virtual void OnDetachedFromWindow() { }

        public virtual void Draw(Canvas canvas) => OnDraw(canvas);
        protected virtual void OnDraw(Canvas canvas) { }
    }

    public class ViewGroup : View, IViewParent
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context) { }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }
            public int MarginEnd { get; set; }
        }

        internal IReadOnlyList<View> Children => children;
        public int ChildCount => children.Count;
        public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;

        /// <summary>
        /// No check for an existing parent, unlike Android, which throws when the child already has
        /// one.
        /// </summary>
        public void AddView(View child)
        {
            children.Add(child);
            child.Parent = this;
            child.Attach(IsAttachedToWindow);
        }

        public void RemoveView(View child)
        {
            if (children.Remove(child))
            {
                child.Parent = null;
                child.Attach(false);
            }
        }

        public void RemoveAllViews()
        {
            foreach (var child in children.ToArray())
                RemoveView(child);
        }

        public override void Draw(Canvas canvas)
        {
            base.Draw(canvas);
            DispatchDraw(canvas);
        }

        protected virtual void DispatchDraw(Canvas canvas)
        {
            foreach (var child in children)
                DrawChild(canvas, child, 0);
        }

        protected virtual bool DrawChild(Canvas canvas, View child, long drawingTime)
        {
            child.Draw(canvas);
            return true;
        }

        public virtual bool OnInterceptTouchEvent(MotionEvent ev) => false;

        /// <summary>
        /// Every child is offered the event in the order it was added, whatever the touch position,
        /// and with unchanged coordinates; Android hit-tests the children, tries the last added
        /// first and shifts the coordinates into the child's space.
        /// </summary>
        public override bool DispatchTouchEvent(MotionEvent e)
        {
            if (OnInterceptTouchEvent(e))
                return base.DispatchTouchEvent(e);
            foreach (var child in children)
                if (child.DispatchTouchEvent(e))
                    return true;
            return base.DispatchTouchEvent(e);
        }
    }

    /// <summary>Detects taps and long presses in a stream of touches.</summary>
    public class GestureDetector : Java.Lang.Object
    {
        public interface IOnGestureListener
        {
            bool OnDown(MotionEvent e);
            bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY);
            void OnLongPress(MotionEvent e);
            bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY);
            void OnShowPress(MotionEvent e);
            bool OnSingleTapUp(MotionEvent e);
        }

        public class SimpleOnGestureListener : Java.Lang.Object, IOnGestureListener
        {
            public virtual bool OnDown(MotionEvent e) => false;
            public virtual bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY) => false;
            public virtual void OnLongPress(MotionEvent e) { }
            public virtual bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY) => false;
            public virtual void OnShowPress(MotionEvent e) { }
            public virtual bool OnSingleTapUp(MotionEvent e) => false;
            public virtual bool OnSingleTapConfirmed(MotionEvent e) => false;
        }

        readonly IOnGestureListener listener;
        MotionEvent down;

        public GestureDetector(Context context, IOnGestureListener listener) => this.listener = listener;

        public const int LongPressTimeout = 500;

        /// <summary>Down then Up is a tap, or a long press when Up comes LongPressTimeout or more after Down.</summary>
        public bool OnTouchEvent(MotionEvent e)
        {
            // Long presses are judged only when Up arrives, and OnSingleTapConfirmed fires right
            // after OnSingleTapUp; on Android a timer fires OnLongPress while the finger is still
            // down, tap confirmation waits out the double-tap timeout, and OnScroll, OnFling and
            // OnShowPress are also raised.
            switch (e.Action)
            {
                case MotionEventActions.Down:
                    down = e;
                    return listener.OnDown(e);
                case MotionEventActions.Up when down != null:
                    var pressed = down;
                    down = null;
                    if (e.EventTime - pressed.EventTime >= LongPressTimeout)
                    {
                        listener.OnLongPress(pressed);
                        return true;
                    }
                    var handled = listener.OnSingleTapUp(e);
                    if (listener is SimpleOnGestureListener simple)
                        handled |= simple.OnSingleTapConfirmed(e);
                    return handled;
                case MotionEventActions.Cancel:
                    down = null;
                    break;
            }
            return false;
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction { ImeNull = 0, Go = 2, Search = 3, Send = 4, Done = 6 }
}
