extern alias feed;
extern alias station;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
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
        string picture = Path.GetTempFileName();
        byte[] pixels = Enumerable.Range(0, 800 * 600)
            .SelectMany(i => i % 800 < 400 ? new byte[] { 255, 0, 0 } : new byte[] { 0, 0, 255 }).ToArray();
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

        Until(() => Screen(station).SequenceEqual(expected), () => { feedGame.Tick(); station.Tick(); });

        Assert.Equal(expected, Screen(station));
    }
}
