/*
 * Tests run the CalendarUpdater the way the phone does, through AgentHost, against a fake HTTP
 * server, and then check which requests it made, which files it wrote and which settings it
 * changed. Responder makes itself the default web proxy, so every request the agent sends goes to
 * a loopback listener that records it and returns one fixed reply. Each test first seeds the
 * shared settings singleton with Given. The card tests create DefaultCalendar on the stub UI
 * thread through OnUiThread, and then decode the saved JPEG.
 */
using System.IO.IsolatedStorage;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;
using SkiaSharp;
using Xunit;

namespace DrateNor.HumanCalendar.Scheduler.Tests;

/// <summary>Answers every request on loopback with one status and body, records each request line, and is the web proxy meanwhile.</summary>
sealed class Responder : IDisposable {
    /// <summary>
    /// Port 0 lets the system choose a free port, which is read back from LocalEndpoint on the next
    /// lines.
    /// </summary>
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public List<string> Requests { get; } = [];

    public Responder(int status, byte[] body) {
        _listener.Start();
        WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)_listener.LocalEndpoint).Port);
        Task.Run(async () => {
            while (true) {
                using var client = await _listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                Requests.Add(reader.ReadLine());
                // Skips the headers up to the blank line; the pattern is also false for null, so a
                // connection closed early ends the loop.
                while (reader.ReadLine() is { Length: > 0 }) { }
                // Connection: close together with the length lets the client finish reading, and
                // disposing client at the end of the iteration closes the socket.
                stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} -\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                stream.Write(body);
            }
        });
    }

    public void Dispose() => _listener.Stop();
}

public class CalendarUpdaterTests {
    static readonly IsolatedStorageSettings Settings = IsolatedStorageSettings.ApplicationSettings;
    static readonly DateTime Yesterday = DateTime.Today.AddDays(-1);
    /// <summary>
    /// The standard offset in minutes, ignoring daylight saving: on a UTC+2 machine this is 120,
    /// giving ".../2x2/215/120/ms.jpg".
    /// </summary>
    static readonly int Offset = (int)TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes;
    static readonly string TileRequest = $"GET http://api.daypicture.example/2x2/215/{Offset}/ms.jpg HTTP/1.1";
    static readonly string CalendarRequest = $"GET http://api.daypicture.example/3x3/275/{Offset}/ms.jpg HTTP/1.1";

    /// <summary>
    /// Writes only to the in-memory settings, without Save, so each test's values replace the
    /// previous test's values.
    /// </summary>
    static void Given(DateTime tileDate, DateTime calendarDate, bool onlyTile) {
        Settings["tile_last_updated_date"] = tileDate;
        Settings["calendar_last_updated_date"] = calendarDate;
        Settings["only_tile"] = onlyTile;
    }

    static byte[] Read(string file) {
        using var store = IsolatedStorageFile.GetUserStoreForApplication();
        using var stream = store.OpenFile(file, FileMode.Open);
        var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return bytes.ToArray();
    }

    static void AssertCard(string file) {
        using var codec = SKCodec.Create(new MemoryStream(Read(file)));
        Assert.Equal(SKEncodedImageFormat.Jpeg, codec.EncodedFormat);
        Assert.Equal(new SKSizeI(275, 275), codec.Info.Size);
        // The card must not be blank: the stub draws black text on white, so at least one pixel
        // with red below 128 shows that text was drawn.
        Assert.Contains(SKBitmap.Decode(codec).Pixels, pixel => pixel.Red < 128);
    }

    /// <summary>
    /// DefaultCalendar is a UIElement, which the stub allows to be created only on the Dispatcher
    /// thread; the test fails if the action takes more than 10 seconds.
    /// </summary>
    static void OnUiThread(Action action) {
        using var done = new ManualResetEventSlim();
        Deployment.Current.Dispatcher.BeginInvoke(() => { action(); done.Set(); });
        Assert.True(done.Wait(10000));
    }

    [Fact]
    public void AgentFetchesTileThenCalendarOncePerDay() {
        Given(Yesterday, Yesterday, false);
        // 2000 bytes is large enough to be kept as is, while the 100-byte reply in
        // SmallReplyIsReplacedByTheCard is expected to be replaced by the card.
        var body = new byte[2000];
        Random.Shared.NextBytes(body);
        using var server = new Responder(200, body);

        Assert.True(AgentHost.Run(new CalendarUpdater()));
        Assert.Equal([TileRequest, CalendarRequest], server.Requests);
        Assert.Equal(body, Read("Shared/ShellContent/tile.jpg"));
        Assert.Equal(body, Read("calendar.jpg"));
        Assert.Equal(DateTime.Today, Settings["tile_last_updated_date"]);
        Assert.Equal(DateTime.Today, Settings["calendar_last_updated_date"]);
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd ddd"), ShellTile.ActiveTiles.Single().Face.BackContent);

        // Both dates now equal today, so a second run on the same day is expected to send no more
        // requests.
        Assert.True(AgentHost.Run(new CalendarUpdater()));
        Assert.Equal(2, server.Requests.Count);
    }

    [Fact]
    public void OnlyTileSkipsTheCalendar() {
        Given(Yesterday, Yesterday, true);
        using var server = new Responder(200, new byte[2000]);

        Assert.True(AgentHost.Run(new CalendarUpdater()));
        Assert.Equal(TileRequest, Assert.Single(server.Requests));
    }

    [Fact]
    public void SmallReplyIsReplacedByTheCard() {
        // The tile is already current, so only the calendar is due; a too-small reply still counts
        // as an update for the day.
        Given(DateTime.Today, Yesterday, false);
        using var server = new Responder(200, new byte[100]);

        Assert.True(AgentHost.Run(new CalendarUpdater()));
        AssertCard("calendar.jpg");
        Assert.Equal(DateTime.Today, Settings["calendar_last_updated_date"]);
    }

    [Fact]
    public void FailedRequestsGiveTheCardAndTheAgentCompletes() {
        Given(Yesterday, Yesterday, false);
        // Even with 404 and an empty body, both requests are expected, and each file falls back to
        // the card.
        using var server = new Responder(404, []);

        Assert.True(AgentHost.Run(new CalendarUpdater()));
        Assert.Equal([TileRequest, CalendarRequest], server.Requests);
        AssertCard("Shared/ShellContent/tile.jpg");
        AssertCard("calendar.jpg");
    }

    [Fact]
    public void CardShowsToday() {
        DefaultCalendar card = null;
        OnUiThread(() => {
            card = new DefaultCalendar();
            card.Save("card.jpg");
        });

        AssertCard("card.jpg");
        var today = DateTime.Today;
        Assert.Equal([today.Year.ToString(), today.ToString("MMM"), today.Day.ToString(), today.ToString("dddd")],
            new[] { "tb_year", "tb_month", "tb_date", "tb_week" }.Select(name => ((TextBlock)card.FindName(name)).Text));
    }

    [Fact]
    public void AgentMarksUnhandledExceptionsHandled() {
        // Creating the agent is expected to subscribe its own UnhandledException handler; watch is
        // added after it on the UI thread.
        _ = new CalendarUpdater();
        ApplicationUnhandledExceptionEventArgs seen = null;
        EventHandler<ApplicationUnhandledExceptionEventArgs> watch = (sender, e) => seen = e;
        OnUiThread(() => Application.Current.UnhandledException += watch);

        // The dispatcher runs actions in order, so when the removal below has run, this throw has
        // already been raised; if nothing set Handled, the stub dispatcher rethrows on its thread.
        Deployment.Current.Dispatcher.BeginInvoke(() => throw new InvalidOperationException());
        OnUiThread(() => Application.Current.UnhandledException -= watch);
        Assert.True(seen.Handled);
    }
}
