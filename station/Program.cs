// The debug station: joins the feed's session and draws the streamed picture over its screen.
using Microsoft.Xna.Framework;
using Telveria;

Game game = new Game();
game.Components.Add(new XBoxVideoFeed(game, 800, 600, 64, 48, null));
game.Run();
