// The feed: a game that draws the binary PPM picture named on its command line stretched over its
// 800x600 screen, and streams that screen to the debug station.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Telveria;

new FeedGame(args[0]).Run();

public class FeedGame : Game
{
    readonly string pictureFile;
    Texture2D picture;
    SpriteBatch spriteBatch;

    public FeedGame(string pictureFile)
    {
        this.pictureFile = pictureFile;
        Components.Add(new XBoxVideoFeed(this, 800, 600, 64, 48, null));
    }

    protected override void LoadContent()
    {
        spriteBatch = new SpriteBatch(GraphicsDevice);
        picture = Texture2D.FromFile(GraphicsDevice, pictureFile);
    }

    protected override void Draw(GameTime gameTime)
    {
        spriteBatch.Begin();
        spriteBatch.Draw(picture, new Rectangle(0, 0, 800, 600), Color.White);
        spriteBatch.End();
        base.Draw(gameTime);
    }
}
