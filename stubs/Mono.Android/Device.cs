// Stand-in for an Android phone: it launches one activity and runs its UI thread. The console is the
// touch screen, and each redraw of the content view is saved as screen.png in the device folder.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using SkiaSharp;

namespace Android.App;

public class Device(TextWriter output, string dir)
{
    private readonly BlockingCollection<Action> _uiThread = new();
    internal readonly TextWriter Out = output;
    internal readonly string Dir = Directory.CreateDirectory(dir).FullName;
    private Activity _activity;
    private AlertDialog.Builder _dialog;
    private bool _inputEnded, _left, _finished, _dirty;

    /// <summary>Runs the activity until it calls Finish.</summary>
    public void Run(Activity activity, TextReader input)
    {
        _activity = activity;
        activity.Device = this;
        activity.OnCreate(null);
        Out.WriteLine("Window: " + activity.Window.Set);
        activity.OnResume();
        new Thread(() =>
        {
            while (input.ReadLine() is { } line)
                Post(() => Typed(line));
            Post(() => Typed(null));
        }) { IsBackground = true }.Start();
        while (!_finished)
            _uiThread.Take()();
    }

    internal void Post(Action action) => _uiThread.Add(action);

    /// <summary>A line answers the open dialog (empty keeps its text), else leaves or comes back; null is end of input.</summary>
    private void Typed(string line)
    {
        var dialog = _dialog;
        _dialog = null;
        _inputEnded |= line == null;
        if (dialog != null && line == null)
            dialog.Negative(dialog, EventArgs.Empty);
        else if (dialog != null)
        {
            dialog.Field.Text = line == "" ? dialog.Field.Text : line;
            dialog.Positive(dialog, EventArgs.Empty);
        }
        else if (line != null && (_left = !_left))
            _activity.OnPause();
        else if (line != null)
            _activity.OnResume();
    }

    internal void Show(AlertDialog.Builder dialog)
    {
        _dialog = dialog;
        Out.WriteLine(dialog.Title + ": " + dialog.Field.Text);
        if (_inputEnded)
            Post(() => Typed(null));
    }

    internal void Finish()
    {
        _activity.OnPause();
        _finished = true;
    }

    internal void Invalidate()
    {
        if (!_dirty)
            Post(Redraw);
        _dirty = true;
    }

    private void Redraw()
    {
        _dirty = false;
        using var screen = new SKBitmap(1280, 800);
        using (var canvas = new SKCanvas(screen))
        {
            canvas.Clear(SKColors.Black);
            _activity.ContentView?.Draw(new(canvas));
        }
        var path = Path.Combine(Dir, "screen.png");
        File.WriteAllBytes(path + ".tmp", screen.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        File.Move(path + ".tmp", path, true);
    }
}
