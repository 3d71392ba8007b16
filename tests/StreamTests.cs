extern alias feed;
extern alias station;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Xunit;
using FeedGame = feed::FeedGame;
using Station = station::Telveria.XBoxVideoFeed;

// The sessions share this machine's ports and XNA_PORT, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StreamTests
{
    static readonly Color Red = new Color(255, 0, 0, 255), Blue = new Color(0, 0, 255, 255),
        Green = new Color(0, 255, 0, 255);

    // A feed game whose 800x600 screen shows a red left half and a blue right half.
    static FeedGame Feed()
    {
        string picture = Path.Combine(AppContext.BaseDirectory, "red-blue.ppm");
        // Pixel i sits in column i % 800, so columns 0 to 399 are red and 400 to 799 are blue, at
        // three bytes each.
        byte[] pixels = Enumerable.Range(0, 800 * 600)
            .SelectMany(i => i % 800 < 400 ? new byte[] { 255, 0, 0 } : new byte[] { 0, 0, 255 }).ToArray();
        // A binary PPM is its P6 header of width, height and maximum value, followed by the raw
        // RGB bytes.
        File.WriteAllBytes(picture, [.. "P6\n800 600\n255\n"u8, .. pixels]);
        return new FeedGame(picture);
    }

    static Game StationGame()
    {
        Game game = new Game();
        game.Components.Add(new Station(game, 800, 600, 64, 48, null));
        return game;
    }

    static Color[] Screen(Game game)
    {
        ResolveTexture2D shot = new ResolveTexture2D(game.GraphicsDevice, 800, 600, 1, SurfaceFormat.Color);
        game.GraphicsDevice.ResolveBackBuffer(shot);
        Color[] screen = new Color[800 * 600];
        shot.GetData(screen);
        return screen;
    }

    // Runs the frames until done holds, for ten seconds at the most.
    static void Until(Func<bool> done, Action frame)
    {
        Stopwatch clock = Stopwatch.StartNew();
        // A timeout raises nothing here; the assertions after Until report it.
        while (!done() && clock.Elapsed < TimeSpan.FromSeconds(10))
            frame();
    }

    [Fact]
    public void StationShowsThePictureOnTheFeedsScreen()
    {
        Environment.SetEnvironmentVariable("XNA_PORT", "31001");
        FeedGame feedGame = Feed();
        Game station = StationGame();
        Color[] expected = Enumerable.Range(0, 800 * 600).Select(i => i % 800 < 400 ? Red : Blue).ToArray();

        // Both games are ticked in turn, so the feed's sends and the station's reads advance
        // together.
        Until(() => Screen(station).SequenceEqual(expected), () => { feedGame.Tick(); station.Tick(); });

        Assert.Equal(expected, Screen(station));
    }

    [Fact]
    public void StationSkipsBadChunksAndDrawsTheNextGoodOne()
    {
        Environment.SetEnvironmentVariable("XNA_PORT", "31002");
        NetworkSession host = NetworkSession.Create(NetworkSessionType.SystemLink, 4, 16);
        Game station = StationGame();
        // Ticking the station signs in and joins, and host.Update then runs the queued admit that
        // fills RemoteGamers.
        Until(() => host.RemoteGamers.Count > 0, () => { station.Tick(); host.Update(); });
        LocalNetworkGamer sender = host.LocalGamers[0];
        PacketWriter packet = new PacketWriter();
        void Send(int colors, params int[] values)
        {
            foreach (int value in values)
                packet.Write(value);
            for (int i = 0; i < colors; i++)
                packet.Write(colors == 450 ? Green : Color.White);
            sender.SendData(packet, SendDataOptions.ReliableInOrder);
        }

        Send(0, 64, 48, 3072);   // header: width, height, colour count
        Send(1, -1, 1);          // negative offset
        // The station's buffer holds 3072 colours, and 3071 > 3072 - 2 = 3070 rejects this one.
        Send(2, 3071, 2);        // would write past the last colour
        // This packet is 8 bytes of ints and 4 of colour, so 10 > (12 - 8) / 4 = 1 rejects it.
        Send(1, 0, 10);          // claims more colours than the packet holds
        Send(450, 0, 450);       // good: the first seven rows and two pixels
        Until(() => Screen(station)[0] == Green, station.Tick);

        Color[] screen = Screen(station);
        Assert.Equal(Green, screen[0]);
        // The 450 colours fill texture rows 0 to 6, and each row stretches to 600 / 48 = 12.5
        // screen rows, so screen row 87 still falls in row 6.
        Assert.Equal(Green, screen[87 * 800 + 799]);
        Assert.NotEqual(Green, screen[599 * 800 + 799]);
        host.Dispose();
    }

    static NetworkSession Join()
    {
        using (AvailableNetworkSessionCollection sessions = NetworkSession.Find(NetworkSessionType.SystemLink, 4, null))
            return NetworkSession.Join(sessions[0]);
    }

    // Runs the feed and the peer until the peer has received count packets.
    static List<PacketReader> Receive(FeedGame feedGame, NetworkSession peer, int count)
    {
        List<PacketReader> packets = new List<PacketReader>();
        Until(() => packets.Count >= count, () =>
        {
            feedGame.Tick();
            peer.Update();
            while (peer.LocalGamers[0].IsDataAvailable)
            {
                packets.Add(new PacketReader());
                // Each packet gets its own reader, because ReceiveData overwrites the stream of
                // the reader it is given.
                peer.LocalGamers[0].ReceiveData(packets[^1], out NetworkGamer sender);
            }
        });
        return packets;
    }

    static int[] Ints(PacketReader packet, int count) => Enumerable.Range(0, count).Select(i => packet.ReadInt32()).ToArray();

    [Fact]
    public void FeedSendsAHeaderThenChunksAndStartsOverForAPeerThatRejoins()
    {
        Environment.SetEnvironmentVariable("XNA_PORT", "31003");
        FeedGame feedGame = Feed();
        feedGame.Tick();
        NetworkSession peer = Join();

        // Ten packets cover a header, seven chunks and the next frame's header.
        List<PacketReader> frame = Receive(feedGame, peer, 10);
        Assert.Equal([64, 48, 3072], Ints(frame[0], 3));
        // 3072 colours in 450-colour chunks make six full ones at offsets 0 to 2250 and a seventh
        // of 3072 - 2700 = 372 at offset 2700.
        for (int i = 1; i < 8; i++)
            Assert.Equal([(i - 1) * 450, i < 7 ? 450 : 372], Ints(frame[i], 2));
        // The colours are the capture's: nothing went out before it.
        Assert.Equal(Enumerable.Range(0, 450).Select(i => i % 64 < 32 ? Red : Blue),
            Enumerable.Range(0, 450).Select(i => frame[1].ReadColor()));
        Assert.Equal([64, 48, 3072], Ints(frame[8], 3));

        // Mid-frame, the peer leaves and joins again.
        peer.Dispose();
        peer = Join();
        // The rejoined peer's first packet is a header, so the feed starts the frame over rather
        // than resuming mid-frame.
        Assert.Equal([64, 48, 3072], Ints(Receive(feedGame, peer, 1)[0], 3));
        peer.Dispose();
    }
}
