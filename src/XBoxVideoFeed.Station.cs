/*
 * Receives a picture over a network session and shows it as a texture scaled to the screen. Update
 * either prompts sign-in, joins a session or pumps the session; the pump parses packets into a
 * shared Color buffer that is uploaded to the texture, and Draw renders that texture. A two-state
 * receiver, a header followed by pixel chunks, is kept in colorDataReceived and colorDataSize, and
 * session events reset it.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;

namespace Telveria
{
    /// <summary>
    /// Joins the first SystemLink session it finds and draws the image streamed over it stretched
    /// to the screen size. It waits for sign-in first.
    /// </summary>
    public class XBoxVideoFeed : DrawableGameComponent
    {


        public XBoxVideoFeed(Game game,
                        int screenWidth,
                        int screenHeight,
                        int textureWidth,
                        int textureHeight,
                        NetworkSession session) : base(game)
        {
            this.screenWidth = screenWidth;
            this.screenHeight = screenHeight;
            this.textureWidth = textureWidth;
            this.textureHeight = textureHeight;

            // One Color per texel, so a 320x240 texture gives 76800 entries; packet chunks index
            // into this buffer.
            colorData = new Color[textureWidth * textureHeight];

            // A null session leaves the field empty, and Update then joins one itself.
            if (session != null)
            {
                this.networkSession = session;
            }
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
            // The texture size comes from the constructor arguments.
            texture = new Texture2D(GraphicsDevice, textureWidth, textureHeight);
            base.LoadContent();
        }

        protected override void UnloadContent()
        {
            base.UnloadContent();
        }


        public override void Update(GameTime gameTime)
        {
            if (networkSession == null)
            {
                // The sign-in guide is shown only while it is not already open, so it is not
                // requested again on every frame.
                if (Gamer.SignedInGamers.Count == 0)
                {
                    if (!Guide.IsVisible)
                        Guide.ShowSignIn(4, false);
                }
                else
                {
                    // If nothing is found, the join is tried again on the next frame.
                    JoinSession();
                }
            }
            else
            {
                // Pumping ten times per frame drains incoming chunks faster than one pump per
                // frame would.
                for (int x = 0; x < 10; ++x)
                {
                    UpdateNetworkSession(gameTime);
                }
            }

            base.Update(gameTime);
        }

        void CreateSession()
        {
            networkSession = NetworkSession.Create(NetworkSessionType.PlayerMatch, 4, maxGamerCount);
            HookSessionEvents();
        }

        void JoinSession()
        {
            using (AvailableNetworkSessionCollection availableSessions =
                    NetworkSession.Find(NetworkSessionType.SystemLink, 4, null))
            {
                if (availableSessions.Count == 0)
                {
                    return;
                }

                // Only the first listed session is joined.
                networkSession = NetworkSession.Join(availableSessions[0]);
                HookSessionEvents();
            }

        }

        void HookSessionEvents()
        {
            networkSession.GamerJoined += GamerJoinedEventHandler;
            networkSession.SessionEnded += SessionEndedEventHandler;
            networkSession.GamerLeft += new EventHandler<GamerLeftEventArgs>(networkSession_GamerLeft);
        }

        /// <summary>
        /// A change in membership drops any partly received image, so the next packet is read as a
        /// header.
        /// </summary>
        void networkSession_GamerLeft(object sender, GamerLeftEventArgs e)
        {
            colorDataSize = -2;
            colorDataReceived = -1;
        }

        void GamerJoinedEventHandler(object sender, GamerJoinedEventArgs e)
        {
            colorDataSize = -2;
            colorDataReceived = -1;
        }

        void SessionEndedEventHandler(object sender, NetworkSessionEndedEventArgs e)
        {
            // Nulling the field makes Update go back to searching for a session to join.
            networkSession.Dispose();
            networkSession = null;
        }

        void UpdateNetworkSession(GameTime gameTime)
        {
            if (networkSession == null)
            {
                return;
            }

            try
            {
                // Network errors are ignored here, so a failing pump only loses that frame's work.
                networkSession.Update();
            }
            catch (NetworkException)
            {
            }

            // A SessionEnded event raised during Update may already have disposed and nulled the
            // session.
            if (networkSession == null)
                return;

            // Read any incoming network packets.
            foreach (LocalNetworkGamer gamer in networkSession.LocalGamers)
            {
                NetworkGamer remotePlayer;

                while (gamer.IsDataAvailable)
                {
                    gamer.ReceiveData(packetReader, out remotePlayer);



                    if (packetReader.Length > 0)
                    {



                        // A value of -1 means a header is expected: width, height and the total
                        // colour count, as three Int32 values.
                        if (colorDataReceived == -1)
                        {
                            textureWidth = packetReader.ReadInt32();
                            textureHeight = packetReader.ReadInt32();
                            colorDataSize = packetReader.ReadInt32();
                            colorDataReceived = 0;

                        }
                        else
                        {
                            int startIndex = packetReader.ReadInt32();
                            int sizeOfData = packetReader.ReadInt32();
                            // The check keeps startIndex + sizeOfData within colorData without
                            // overflowing, and it needs four unread bytes per colour. For example,
                            // with 100 entries, start 90 and size 20, 90 > 80 and the packet is
                            // skipped.
                            if (startIndex < 0 || sizeOfData < 0 ||
                                startIndex > colorData.Length - sizeOfData ||
                                sizeOfData > (packetReader.Length - packetReader.Position) / 4)
                            {
                                continue;
                            }
                            for (int i = 0; i < sizeOfData; ++i)
                            {
                                colorData[startIndex + i] = packetReader.ReadColor();
                            }
                            colorDataReceived += sizeOfData;


                            // XNA does not allow SetData on a texture that is still set on the
                            // device, so slot 0 is cleared first.
                            GraphicsDevice.Textures[0] = null;
                            // The whole buffer is uploaded after each chunk, so a partial image
                            // shows up while it arrives.
                            texture.SetData(colorData);
                            // Once the count reaches the header's total, for example four chunks
                            // of 250 against 1000, the state goes back to waiting for a header.
                            if (colorDataReceived >= colorDataSize)
                            {
                                colorDataReceived = -1;
                                colorDataSize = -2;
                            }
                        }
                    }
                }
            }

        }

        public override void Draw(GameTime gameTime)
        {
            // Nothing is drawn until a session exists, so the screen is not cleared before then.
            if (networkSession != null)
            {
                if (texture != null)
                {
                    GraphicsDevice.Clear(Color.CornflowerBlue);

                    spriteBatch.Begin();
                    // The texture is stretched to the stored screen size, whatever its own
                    // dimensions are.
                    spriteBatch.Draw(texture, new Rectangle(0, 0, screenWidth, screenHeight), Color.White);
                    spriteBatch.End();
                }
            }
            base.Draw(gameTime);
        }

        PacketWriter packetWriter = new PacketWriter();
        PacketReader packetReader = new PacketReader();
        Texture2D texture = null;
        /// <summary>
        /// -1 means waiting for a header; 0 and above counts the colours received so far in the
        /// current image.
        /// </summary>
        int colorDataReceived = -1;
        /// <summary>
        /// -2 is the value held while no header is active.
        /// </summary>
        int colorDataSize = -2;
        #region Fields

        const int maxGamerCount = 16;

        NetworkSession networkSession;
        SpriteBatch spriteBatch;
        Color[] colorData;
        int screenWidth;
        int screenHeight;
        int textureWidth;
        int textureHeight;

        #endregion
    }
}
