// Stand-in for the Android framework (Mono.Android): only the types and members that ScrExtDroid
// calls. Bitmaps decode and draw with SkiaSharp; Device plays the phone.
using System;
using System.IO;
using SkiaSharp;

namespace Android.Content.PM { public enum ScreenOrientation { Unspecified } }
namespace Android.OS { public class Bundle { } }
namespace Java.IO { public record File(string AbsolutePath); }

namespace Android.Content
{
    public class Context
    {
        internal App.Device Device;
        public Java.IO.File FilesDir => new(Path.Combine(Device.Dir, "files"));
    }
}

namespace Android.Graphics
{
    public class Paint { }

    public class Bitmap(SKBitmap image) : IDisposable
    {
        internal readonly SKBitmap Image = image;
        public void Dispose() => Image.Dispose();
    }

    public static class BitmapFactory
    {
        public static Bitmap DecodeStream(Stream stream) => SKBitmap.Decode(stream) is { } image ? new(image) : null;
    }

    public class Canvas(SKCanvas target)
    {
        /// <summary>
        /// The paint is ignored here, while Android applies it when drawing.
        /// </summary>
        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint) => target.DrawBitmap(bitmap.Image, left, top, SKSamplingOptions.Default, null);
    }
}

namespace Android.Views
{
    public enum WindowFeatures { NoTitle }
    public enum WindowManagerFlags { KeepScreenOn }

    public class Window
    {
        internal string Set = "";
        public void AddFlags(WindowManagerFlags flags) => Set += flags + " ";
    }

    public class View(Content.Context context)
    {
        public void Invalidate() => context.Device.Invalidate();
        public virtual void Draw(Graphics.Canvas canvas) { }
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short }

    public class EditText(Content.Context context) : Views.View(context)
    {
        public string Text { get; set; }
    }

    public class Toast(Content.Context context, string text)
    {
        public static Toast MakeText(Content.Context context, string text, ToastLength duration) => new(context, text);
        /// <summary>
        /// Prints the text at once as a console line instead of showing it on screen for a short
        /// time.
        /// </summary>
        public void Show() => context.Device.Out.WriteLine(text);
    }
}

namespace Android.App
{
    public class ActivityAttribute : Attribute
    {
        public string Label, Icon;
        public bool MainLauncher;
    }

    public class Activity : Content.Context
    {
        internal Views.View ContentView;
        public Content.Context Application => this;
        public Views.Window Window { get; } = new();
        public void RequestWindowFeature(Views.WindowFeatures feature) => Window.Set += feature + " ";
        public void SetContentView(Views.View view) => ContentView = view;
        public void RunOnUiThread(Action action) => Device.Post(action);
        public void Finish() => Device.Finish();
        protected internal virtual void OnCreate(OS.Bundle bundle) { }
        protected internal virtual void OnResume() { }
        protected internal virtual void OnPause() { }
    }

    public class AlertDialog
    {
        public class Builder(Content.Context context)
        {
            internal string Title;
            internal Widget.EditText Field;
            internal EventHandler Positive, Negative;
            public void SetTitle(string title) => Title = title;
            public void SetView(Widget.EditText view) => Field = view;
            /// <summary>
            /// The button text is dropped; Android shows it as the button's label.
            /// </summary>
            public void SetPositiveButton(string text, EventHandler handler) => Positive = handler;
            public void SetNegativeButton(string text, EventHandler handler) => Negative = handler;
            public void Show() => context.Device.Show(this);
        }
    }
}
