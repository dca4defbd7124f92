// Stand-in for Mono.Android's Android.Graphics: colours, paints, paths and drawables keep what is set on
// them; a canvas draws nothing. Text is measured from the font size alone.
using System;

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;

        public Color(int argb) => this.argb = argb;

        public Color(byte r, byte g, byte b, byte a) => argb = (a << 24) | (r << 16) | (g << 8) | b;

        public byte A => (byte)(argb >> 24);
        public byte R => (byte)(argb >> 16);
        public byte G => (byte)(argb >> 8);
        public byte B => (byte)argb;

        public static Color Transparent => new Color(0);
        public static Color White => new Color(unchecked((int)0xFFFFFFFF));
        public static Color Black => new Color(unchecked((int)0xFF000000));

        public int ToArgb() => argb;

        public static implicit operator int(Color color) => color.argb;

        public override string ToString() => $"#{argb:X8}";
    }

    public enum TypefaceStyle { Normal = 0 }

    public class Typeface : Java.Lang.Object
    {
        public static Typeface Default { get; } = new Typeface();
        public static Typeface Create(string familyName, TypefaceStyle style) => new Typeface();
    }

    public static class PorterDuff
    {
        public enum Mode { SrcIn = 5, SrcAtop = 9 }
    }

    public class ColorFilter : Java.Lang.Object
    {
    }

    public class PorterDuffColorFilter : ColorFilter
    {
        public PorterDuffColorFilter(Color color, PorterDuff.Mode mode)
        {
            Color = color;
            Mode = mode;
        }

        public Color Color { get; }
        public PorterDuff.Mode Mode { get; }
    }

    public class Bitmap : Java.Lang.Object
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class Rect : Java.Lang.Object
    {
        public int Left, Top, Right, Bottom;
        public int Width() => Right - Left;
        public int Height() => Bottom - Top;
    }

    public class RectF : Java.Lang.Object
    {
        public RectF(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public float Left, Top, Right, Bottom;
    }

    public class Paint : Java.Lang.Object
    {
        public enum Style { Fill = 0, Stroke = 1 }

        public bool AntiAlias { get; set; }
        public float StrokeWidth { get; set; }
        public Color Color { get; set; }
        public float TextSize { get; set; } = 12;
        /// <summary>
        /// The style is ignored, unlike Android's Paint, which keeps it and fills or strokes
        /// accordingly.
        /// </summary>
        public void SetStyle(Style style) { }

        /// <summary>An estimate: each character half the text size wide, the text size high.</summary>
        public void GetTextBounds(string text, int start, int end, Rect bounds)
        {
            bounds.Left = 0;
            bounds.Top = (int)-TextSize;
            bounds.Right = (int)Math.Ceiling((end - start) * TextSize * 0.5);
            bounds.Bottom = 0;
        }
    }

    public class Path : Java.Lang.Object
    {
        public enum Direction { Cw = 0, Ccw = 1 }

        /// <summary>
        /// These Path methods record nothing, unlike Android, where they add to the path's
        /// geometry.
        /// </summary>
        public void AddCircle(float x, float y, float radius, Direction dir) { }
        public void AddRoundRect(RectF rect, float rx, float ry, Direction dir) { }
        public void AddRoundRect(RectF rect, float[] radii, Direction dir) { }
        public void MoveTo(float x, float y) { }
        public void LineTo(float x, float y) { }
        public void Close() { }
    }

    public class Canvas : Java.Lang.Object
    {
        /// <summary>
        /// Save always returns 1 and ClipPath always returns true, unlike Android, where Save
        /// returns the current save count and ClipPath reports whether the clip is non-empty.
        /// </summary>
        public int Save() => 1;
        public bool ClipPath(Path path) => true;
        public void Restore() { }
        public void DrawPath(Path path, Paint paint) { }
        public void DrawCircle(float cx, float cy, float radius, Paint paint) { }
        public void DrawRoundRect(RectF rect, float rx, float ry, Paint paint) { }
        public void DrawArc(RectF oval, float startAngle, float sweepAngle, bool useCenter, Paint paint) { }
        public void DrawOval(RectF oval, Paint paint) { }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public ColorFilter ColorFilter { get; private set; }
        public void SetColorFilter(Color color, PorterDuff.Mode mode) => ColorFilter = new PorterDuffColorFilter(color, mode);
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) => Color = color;
        public Color Color { get; }
    }

    public class GradientDrawable : Drawable
    {
        public int Color { get; private set; }
        public float CornerRadius { get; private set; }
        public void SetColor(int argb) => Color = argb;
        public void SetCornerRadius(float radius) => CornerRadius = radius;
    }

    public class ShapeDrawable : Drawable
    {
        public ShapeDrawable(Shapes.Shape shape) => Shape = shape;
        public Shapes.Shape Shape { get; }
        public Paint Paint { get; } = new Paint();
        public void SetIntrinsicWidth(int width) { }
        public void SetIntrinsicHeight(int height) { }
    }

    public class LayerDrawable : Drawable
    {
        /// <summary>
        /// The layers and their insets are dropped, unlike Android's LayerDrawable, which draws
        /// each layer at its inset.
        /// </summary>
        public LayerDrawable(Drawable[] layers) { }
        public void SetLayerInset(int index, int l, int t, int r, int b) { }
    }
}

namespace Android.Graphics.Drawables.Shapes
{
    public class Shape : Java.Lang.Object
    {
    }

    public class RoundRectShape : Shape
    {
        public RoundRectShape(float[] outerRadii, RectF inset, float[] innerRadii) { }
    }
}
