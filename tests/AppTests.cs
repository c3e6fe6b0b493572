using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using Android.App;
using ScrExtDroid;
using SkiaSharp;
using Xunit;

// Each use, run on the stand-in device as a person would, with the PC played here.
public sealed class AppTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter _out = new();
    private TextWriter _output;
    private StreamWriter _in;
    private Task _running;

    private void Launch(string saved)
    {
        // A saved address goes under the device folder's files directory before launch, where the
        // app's FilesDir points.
        if (saved != null)
            File.WriteAllText(Directory.CreateDirectory(_dir + "/files") + "/sxd_config.txt", saved);
        var pipe = new AnonymousPipeServerStream(PipeDirection.Out);
        var input = new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, pipe.ClientSafePipeHandle));
        _in = new StreamWriter(pipe) { AutoFlush = true };
        // The device thread writes while the test thread reads, so output goes through a
        // synchronized wrapper and Count locks that same object.
        _output = TextWriter.Synchronized(_out);
        // Run blocks until the activity calls Finish, so it gets its own thread, and _running
        // completes only then.
        _running = Task.Factory.StartNew(() => new Device(_output, _dir).Run(new MainActivity(), input), TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// Closing the pipe ends the device's input, which cancels any open dialog.
    /// </summary>
    public void Dispose() => _in.Dispose();
    private string Saved => File.ReadAllText(_dir + "/files/sxd_config.txt");
    private void Type(string line) => _in.WriteLine(line);
    private void Wait(string text, int times = 1) => Until(() => Count(text) >= times);

    private int Count(string text)
    {
        lock (_output)
            return _out.ToString().Split(text).Length - 1;
    }

    private SKColor Screen()
    {
        using var screen = SKBitmap.Decode(_dir + "/screen.png");
        // Samples one pixel; while no screen.png decodes this gives default, which equals none of
        // the colors the tests wait for.
        return screen?.GetPixel(10, 10) ?? default;
    }

    private static void Until(Func<bool> done)
    {
        for (var end = DateTime.Now.AddSeconds(10); !done(); Thread.Sleep(20))
            Assert.True(DateTime.Now < end, "timed out");
    }

    // The PC listens; the app is pointed at it, saved or typed, and OK is pressed.
    private TcpListener Connect(bool saved = true)
    {
        // Port 0 lets the system pick a free port, which Address reads back.
        var pc = new TcpListener(IPAddress.Loopback, 0);
        pc.Start();
        Launch(saved ? Address(pc) : null);
        // An empty line keeps the dialog's text, so OK is pressed on the saved address.
        Type(saved ? "" : Address(pc));
        return pc;
    }

    private static string Address(TcpListener pc) => "127.0.0.1:" + ((IPEndPoint)pc.LocalEndpoint).Port;

    private static NetworkStream Accept(TcpListener pc)
    {
        var client = pc.AcceptTcpClientAsync();
        Until(() => client.IsCompleted);
        var link = client.Result.GetStream();
        link.ReadTimeout = 10000;
        // The app's first byte on each new connection must be 0.
        Assert.Equal(0, link.ReadByte());
        return link;
    }

    private static void Send(Stream link, byte[] frame)
    {
        // A four-byte length in the machine's byte order, then the frame in 30000-byte pieces 20
        // ms apart, so the app must gather one frame across several reads; 100000 bytes go as
        // three 30000-byte pieces plus one of 10000.
        link.Write(BitConverter.GetBytes(frame.Length));
        foreach (var part in frame.Chunk(30000))
        {
            link.Write(part);
            Thread.Sleep(20);
        }
    }

    private static byte[] Png(SKColor color)
    {
        using var image = new SKBitmap(300, 400);
        image.Erase(color);
        var random = new Random(1);
        // Rows 100 to 399 get random pixels seeded with 1, so the PNG is large and the same on
        // each run; the solid color shows only in the top 100 rows.
        for (int y = 100; y < 400; y++)
            for (int x = 0; x < 300; x++)
                image.SetPixel(x, y, new((uint)random.Next()));
        return image.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    [Fact]
    public void Start_SetsUpWindowAndOffersDefaultAddress()
    {
        Launch(null);
        Wait("Connect: 192.168.233.233:61234");
        Assert.Equal(1, Count("Window: NoTitle KeepScreenOn"));
    }

    [Fact]
    public void Connect_SendsOneByteSavesAddressAndMirrorsFramesInTurn()
    {
        byte[] large = Png(SKColors.Red), blue = Png(SKColors.Blue);
        var pc = Connect(saved: false);
        var link = Accept(pc);
        Wait("Connected");
        Send(link, [1, 2, 3]); // not an image: the screen stays blank and the stream goes on
        Until(() => Screen() == SKColors.Black);
        Assert.Equal(Address(pc), Saved);
        Assert.True(large.Length > 81920);
        Send(link, large);
        Until(() => Screen() == SKColors.Red);
        Send(link, blue);
        Until(() => Screen() == SKColors.Blue);
        // The app sent nothing after its opening byte.
        Assert.Equal(0, link.Socket.Available);
        Assert.Equal(1, Count("Connecting..."));
    }

    [Fact]
    public void ZeroLength_PcEndsSession_FinishesApp()
    {
        // Four zero bytes are a zero length, which ends the session.
        Accept(Connect()).Write(new byte[4]);
        Until(() => _running.IsCompletedSuccessfully);
    }

    [Fact]
    public void FailedConnect_OffersSavedAddress_RetriesOnceThenAsksAgain_CancelFinishes()
    {
        Launch("127.0.0.1:2");
        Type("127.0.0.1:1"); // refused
        // Two failures for one typed address show a single retry before the dialog returns; the
        // portless address also fails twice, making 4.
        Wait("Connect: 127.0.0.1:2", 2);
        Assert.Equal(2, Count("Connect fail:Connection refused"));
        Type("127.0.0.1"); // no port
        Wait("Connect: 127.0.0.1:2", 3);
        Assert.Equal(4, Count("Connect fail:"));
        Assert.Equal(0, Count("Connected"));
        Assert.Equal("127.0.0.1:2", Saved);
        // End of input cancels the dialog, which finishes the app.
        _in.Dispose();
        Until(() => _running.IsCompletedSuccessfully);
    }

    [Fact]
    public void LostConnection_RetriesOnceUnlessAFrameCame_ThenAsksAgain()
    {
        var red = Png(SKColors.Red);
        var pc = Connect();
        // The first link drops frameless and is retried; the retry delivers a frame before
        // dropping, so it is retried again; that one drops frameless, so the dialog returns.
        Accept(pc).Dispose();
        using (var link = Accept(pc))
            Send(link, red);
        Accept(pc).Dispose();
        Wait("Connect: ", 2);
        Assert.Equal(3, Count("Lost Connection:"));
    }

    [Fact]
    public void Leaving_ClosesStreamAfterNextFrameOrReadTimeout_ReturningAsksAgain()
    {
        var red = Png(SKColors.Red);
        var pc = Connect();
        var link = Accept(pc);
        Type("leave");
        // Lets the app pause before the frame arrives.
        Thread.Sleep(300);
        Send(link, red);
        link.ReadTimeout = 700;
        // Reading 0 bytes means the app closed the stream after taking the frame.
        Assert.Equal(0, link.Read(new byte[1]));
        Type("back");
        // Returning shows the dialog again, and the empty line reconnects to the saved address.
        Type("");
        link = Accept(pc);
        Type("leave");
        Assert.Equal(0, link.Read(new byte[1])); // no frame: the read times out
        Type("back");
        Wait("Connect: ", 3);
        // Closing the link on leaving is not reported as a lost connection.
        Assert.Equal(0, Count("Lost Connection:"));
    }
}
