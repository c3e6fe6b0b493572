/*
 * Connects over TCP to a host:port the user enters, then receives a stream of length-prefixed
 * images and paints each one on a full-screen view. Each resume opens the dialog, whose OK starts
 * a background task that connects, reads frames and hands toasts and drawing back through
 * RunOnUiThread. A failed connect or lost connection waits one second and retries with
 * askAgainOnFail set, and a second failure reopens the dialog. A target that connects is saved to
 * a file that pre-fills the next dialog, and _isRunning, cleared on pause, ends the read loop.
 */
using System;
using System.Net.Sockets;
using Android.App;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using System.IO;
using System.Threading.Tasks;

namespace ScrExtDroid
{
    [Activity(Label = "ScrExtDroid", MainLauncher = true, Icon = "@drawable/icon")]
    public class MainActivity : Activity
    {
        private FlushView _view;
        private bool _isRunning;
        private string _target;

        /// <summary>
        /// Each read of this property creates the app files directory if it is missing, so the file
        /// calls that use it do not fail on a missing directory.
        /// </summary>
        private string ConfigFilePath
        {
            get
            {
                var dir = Application.FilesDir.AbsolutePath;

                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                return Path.Combine(dir, "sxd_config.txt");
            }
        }

        private void AskAndConnect()
        {
            var edText = new EditText(this);
            // Pre-fills the last target that connected, or the default when none has been saved.
            edText.Text = File.Exists(ConfigFilePath) ? File.ReadAllText(ConfigFilePath) : "192.168.233.233:61234";
            var builder = new AlertDialog.Builder(this);
            builder.SetTitle("Connect");
            builder.SetView(edText);
            builder.SetPositiveButton("OK", (w, e) =>
            {
                _target = edText.Text;
                StartDisplay();
            });
            builder.SetNegativeButton("Cancel", (w, e) => Finish());
            builder.Show();
        }

        /// <summary>
        /// askAgainOnFail chooses what a failure does: false sleeps and retries once, true reopens
        /// the dialog.
        /// </summary>
        private void StartDisplay(bool askAgainOnFail = false)
        {

            // Set before the task starts so that an OnPause arriving during the connect still
            // stops the loop.
            _isRunning = true;
            Task.Run(() =>
            {
                var sock = new Socket(SocketType.Stream, ProtocolType.Tcp);
                BinaryReader reader;
                try
                {
                    // Expects "host:port", for example "myhost:5000" gives host "myhost" and port
                    // 5000. A missing or non-numeric port throws here and takes the connect-fail
                    // path.
                    var t = _target.Split(':');
                    int port = Int32.Parse(t[1]);
                    RunOnUiThread(() => { Toast.MakeText(this, "Connecting...", ToastLength.Short).Show(); });
                    var r = sock.BeginConnect(t[0], port, null, null);
                    // A 2000 ms wait that times out raises TimeoutException, leaving the pending
                    // connect as it is; a completed connect is ended, so a refused one raises here.
                    r.AsyncWaitHandle.WaitOne(2000, true);
                    if (!r.IsCompleted)
                        throw new TimeoutException("Time out");
                    sock.EndConnect(r);

                    RunOnUiThread(() => { Toast.MakeText(this, "Connected", ToastLength.Short).Show(); });
                    // Written only after EndConnect succeeds, so only a reachable target is
                    // remembered.
                    File.WriteAllText(ConfigFilePath, _target);
                }
                catch (Exception exc)
                {
                    RunOnUiThread(() =>
                    {
                        Toast.MakeText(this, 
                            "Connect fail:" + exc.Message, ToastLength.Short).Show();
                    });


                    // First failure: wait a second and call StartDisplay(true). A failure on that
                    // retry opens the dialog instead.
                    RunOnUiThread(() =>
                    {
                        if (askAgainOnFail)
                        {
                            AskAndConnect();
                            return;
                        }

                        System.Threading.Thread.Sleep(1000);
                        StartDisplay(true);
                    });
                    sock.Close();
                    return;
                }
                // 连接时发送一个字节以表明
                sock.Send(new byte[1]);
                // With 1000 ms timeouts, a sender that stays silent for a second makes ReadInt32
                // throw, which is handled as a lost connection.
                sock.ReceiveTimeout = 1000;
                var ns = new NetworkStream(sock);
                ns.ReadTimeout = 1000;
                reader = new BinaryReader(ns);
                try
                {
                    while (true)
                    {
                        // Each frame is a little-endian Int32 byte count followed by that many
                        // encoded image bytes, and a count of 0 ends the session.
                        int size = reader.ReadInt32();
                        if (size == 0)
                        {
                            // 强行关闭
                            RunOnUiThread(() => Finish());
                            break;
                        }
                        var bm = BitmapFactory.DecodeStream(ReadFrame(reader, size));

                        RunOnUiThread(() =>
                        {
                            _view.DrawBitmap(bm);
                        });
                        // Cleared after any received frame, so a later drop gets one silent retry
                        // before the dialog appears.
                        askAgainOnFail = false;

                        // Checked only after a frame, so a pause takes effect after the next frame
                        // or the next read timeout.
                        if (!_isRunning)
                            break;
                    }
                }
                catch (Exception exc)
                {
                    RunOnUiThread(() =>
                    {
                        // After a pause, the error is neither shown nor retried.
                        if (!_isRunning)
                            return;
                        Toast.MakeText(this, "Lost Connection:" + exc.Message, ToastLength.Short).Show();

                        if (askAgainOnFail)
                        {
                            AskAndConnect();
                            return;
                        }

                        System.Threading.Thread.Sleep(1000);
                        StartDisplay(true);
                    });
                }

                sock.Close();


            });
        }


        /// <summary>
        /// Copies exactly size bytes into memory in chunks of at most 81920. For example, 200000
        /// bytes take reads of 81920, 81920 and 36160 when each read fills its request. The stream
        /// is rewound so the decoder starts at the first byte.
        /// </summary>
        private static MemoryStream ReadFrame(BinaryReader reader, int size)
        {
            if (size < 0)
                throw new ArgumentOutOfRangeException("size");

            var frame = new MemoryStream();
            var chunk = new byte[Math.Min(size, 81920)];
            int remaining = size;
            while (remaining > 0)
            {
                int read = reader.Read(chunk, 0, Math.Min(remaining, chunk.Length));
                // A zero read means the stream ended, so the frame is returned short and decoding
                // it may fail.
                if (read == 0)
                    break;
                frame.Write(chunk, 0, read);
                remaining -= read;
            }
            frame.Position = 0;
            return frame;
        }


        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // No title and keep-screen-on let the view take the whole screen without the display
            // sleeping.
            RequestWindowFeature(WindowFeatures.NoTitle);
            Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            _view = new FlushView(this);
            SetContentView(_view);
        }


        protected override void OnResume()
        {
            base.OnResume();
            AskAndConnect();
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Only stops the read loop and the retries, and the socket closes when the loop exits.
            _isRunning = false;
        }

        /// <summary>
        /// Holds at most one pending bitmap between its arrival and the next draw.
        /// </summary>
        private class FlushView : View
        {
            private readonly MainActivity context;

            public FlushView(MainActivity context)
                : base(context)
            {
                this.context = context;
            }

            private Bitmap _bmp;

            public void DrawBitmap(Bitmap bmp)
            {
                // A frame that arrives before the previous one is drawn replaces it, and the older
                // bitmap is disposed.
                _bmp?.Dispose();
                _bmp = bmp;
                Invalidate();
            }

            /// <summary>
            /// Draws unscaled at the top-left corner, then disposes the bitmap, so a redraw without
            /// a new frame paints nothing.
            /// </summary>
            public override void Draw(Canvas canvas)
            {
                var bmp= _bmp;
                if (bmp != null)
                {
                    canvas.DrawBitmap(bmp, 0, 0, new Paint());
                    _bmp = null;
                    bmp.Dispose();
                }
            }
        }
    }
}
