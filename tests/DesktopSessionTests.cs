/*
 * Drives a remote desktop through a DesktopSession and a DesktopSurface, which the nested Joined
 * class wires together. Session events fire on other threads, so their surface work is posted as
 * actions to a queue. Run drains that queue on the test's thread until a condition holds. The Wait
 * helpers run async calls on the thread pool and block for the result, which keeps every test
 * synchronous.
 */
using System.Collections.Concurrent;
using BrameRia.Desktop;
using BrameRia.Mesh;

namespace BrameRia.Tests;

/// <summary>A DesktopSession and a DesktopSurface joined as DesktopForm joins them, against the stand-in's relay and agent.
/// The tests stay on one thread, the surface's, as a window's would.</summary>
public class DesktopSessionTests
{
    /// <summary>
    /// The work runs on the thread pool, so its continuations never need the blocked calling
    /// thread.
    /// </summary>
    static T Wait<T>(Func<Task<T>> work) => Task.Run(work).GetAwaiter().GetResult();
    static void Wait(Func<Task> work) => Task.Run(work).GetAwaiter().GetResult();

    sealed class Joined : IDisposable
    {
        /// <summary>
        /// Surface work posted by session events. Only Run takes from this queue.
        /// </summary>
        readonly BlockingCollection<Action> ui = new();
        public readonly MeshClient Client;
        public readonly DesktopSession Session;
        public readonly DesktopSurface Surface = new();
        public string? Closed;

        Joined(MeshClient client, string nodeId)
        {
            Client = client;
            Session = new(client, nodeId);
            // The view-only flag is copied before StartSession, so the surface knows whether input
            // is allowed before it sends its first packets.
            Session.Ready += () => ui.Add(() => { Surface.ViewOnly = Session.ViewOnly; Surface.StartSession(); });
            Session.ReceivedBinary += data => ui.Add(() => Surface.ProcessData(data));
            // This is set directly from the session's thread rather than queued, so tests poll it
            // with StandIn.Until, not Run.
            Session.Closed += reason => Closed = reason;
            Surface.SendPacket += packet => Session.SendBinary(packet);
            // Each drawn frame is reported back to the session.
            Surface.FrameReady += (_, _) => Session.MarkFrameReceived();
        }

        internal static Joined Open(string name, MeshClient? client = null)
        {
            client ??= Wait(StandIn.SignInAsync);
            var joined = new Joined(client, client.Node(name).Id);
            Wait(() => joined.Session.ConnectAsync());
            // Open returns only when the desktop size is known and pixel (400, 300) has some blue,
            // so a first frame has been drawn.
            joined.Run(() => joined.Surface.DesktopSize.Width > 0 && joined.Surface.CaptureFrame()!.GetPixel(400, 300).B > 0);
            return joined;
        }

        // Runs the surface's work on this, its creating thread, until the condition holds.
        internal void Run(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(15);
            // It takes one action at a time with a 100 ms wait and checks again after each one.
            // After 15 s the final assert fails the test.
            while (!condition() && DateTime.UtcNow < deadline)
                if (ui.TryTake(out var action, 100)) action();
            Assert.True(condition());
        }

        internal Color Pixel(int x, int y) => Surface.CaptureFrame()!.GetPixel(x, y);

        public void Dispose()
        {
            // The client goes last because the session was built on it.
            Wait(() => Session.DisposeAsync().AsTask());
            Surface.Dispose();
            Wait(() => Client.DisposeAsync().AsTask());
        }
    }

    [Fact]
    public void TheFirstFrameArrivesAndAClickChangesThePicture()
    {
        using var desktop = Joined.Open("Reception PC");
        Assert.Equal(new Size(800, 600), desktop.Surface.DesktopSize);
        Assert.Equal(new ushort[] { 1, 2 }, desktop.Surface.Monitors.Select(monitor => monitor.Id));
        var before = desktop.Pixel(400, 300);
        // A mouse packet aimed at the centre should produce a changed picture there.
        Assert.True(desktop.Session.SendBinary(KvmProtocol.Mouse(1, 2, 400, 300)));
        desktop.Run(() => desktop.Pixel(400, 300) != before);
        // Selecting monitor 2 must resize the desktop to 640 x 480 once the new frames arrive.
        desktop.Surface.SelectMonitor(2);
        desktop.Run(() => desktop.Surface.DesktopSize == new Size(640, 480) && desktop.Pixel(320, 240).G > 100);
    }

    [Fact]
    public void AViewOnlyDeviceTakesNoInput()
    {
        using var desktop = Joined.Open("Lab Bench");
        Assert.True(desktop.Session.ViewOnly && desktop.Surface.ViewOnly && !desktop.Surface.InputAvailable);
        // In view-only mode SendBinary refuses mouse and key packets, but Command(6) still goes
        // through.
        Assert.False(desktop.Session.SendBinary(KvmProtocol.Mouse(1, 2, 400, 300)));
        Assert.False(desktop.Session.SendBinary(KvmProtocol.Key(65, true, false)));
        Assert.True(desktop.Session.SendBinary(KvmProtocol.Command(6)));
    }

    [Fact]
    public void ARemovedDeviceEndsTheSessionWithItsReason()
    {
        // Spare Desktop is moved into a fresh group with a unique name. That group is then deleted
        // while a session on the device is open.
        var client = Wait(StandIn.SignInAsync);
        var name = "Spare " + Guid.NewGuid().ToString("N");
        Wait(() => client.CreateGroupAsync(name, default));
        Wait(() => StandIn.Until(() => client.Groups.Any(group => group.Name == name)));
        var group = client.Groups.Single(group => group.Name == name);
        Wait(() => client.MoveNodeAsync(client.Node("Spare Desktop"), group, default));
        Wait(() => StandIn.Until(() => client.Node("Spare Desktop").MeshId == group.Id));
        // Open reuses this client, and disposing desktop disposes it.
        using var desktop = Joined.Open("Spare Desktop", client);
        Wait(() => client.DeleteGroupAsync(group, default));
        // Deleting the group must close the session with the reason below and leave IsReady false.
        Wait(() => StandIn.Until(() => desktop.Closed is not null));
        Assert.Equal("Device is no longer available.", desktop.Closed);
        Assert.False(desktop.Session.IsReady);
    }
}
