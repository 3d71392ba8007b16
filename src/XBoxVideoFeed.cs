/*
 * Captures each rendered frame, scales it down to a small texture and streams its pixels over a
 * SystemLink network session to remote gamers. Draw captures a frame only when colorDataSize is
 * -2, the idle state, and GrabBackBuffer then fills colorData and arms the transfer. Update pumps
 * the session. On each throttled tick it sends first a header holding width, height and pixel
 * count, then chunks of at most packetSendSize colors, each tagged with its start offset and
 * count. When the last chunk goes out, or a gamer joins or leaves, the state returns to -2 so the
 * next Draw captures again.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;

namespace Telveria
{
    public class XBoxVideoFeed : DrawableGameComponent
    {
        NetworkSession networkSession;

        PacketWriter packetWriter = new PacketWriter();
        PacketReader packetReader = new PacketReader();

        int screenWidth, screenHeight;
        Color[] colorData;
        /// <summary>
        /// colorDataSent is the index of the next pixel to send, and -1 means the header is still
        /// due; packetSendSize is the number of colors per chunk.
        /// </summary>
        int colorDataSent = -1, packetSendSize = 450;
        int textureWidth, textureHeight;
        /// <summary>
        /// Seconds between packets; throttleTime counts down toward the next one.
        /// </summary>
        float throttle = 1;
        float throttleTime = 0;
        /// <summary>
        /// -2 means idle and waiting for a capture; colorData.Length means a captured frame is
        /// pending or being sent.
        /// </summary>
        int colorDataSize = -2;
        int backBufferGrabCount;

        ResolveTexture2D screenshot;
        RenderTarget2D renderTarget;
        DepthStencilBuffer depthBuffer;
        SpriteBatch spriteBatch;

        public XBoxVideoFeed(Game game, int screenWidth, int screenHeight,
            int textureWidth, int textureHeight, NetworkSession session) : base(game)
        {
            this.screenWidth = screenWidth;
            this.screenHeight = screenHeight;
            this.textureWidth = textureWidth;
            this.textureHeight = textureHeight;
            // Holds one scaled-down frame, one Color per texture pixel.
            colorData = new Color[textureWidth * textureHeight];
            // With no session given, the first Update creates one.
            if(session != null)
            {
                networkSession = session;
            }
        }
        

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
            renderTarget = new RenderTarget2D(GraphicsDevice, textureWidth, textureHeight, 1, SurfaceFormat.Color);
            // Sized like the render target so it can be bound with it while the screenshot is
            // drawn scaled down.
            depthBuffer = new DepthStencilBuffer(GraphicsDevice, textureWidth, textureHeight, DepthFormat.Depth24Stencil8);
            // Screen-sized because ResolveBackBuffer copies the whole back buffer into it.
            screenshot = new ResolveTexture2D(GraphicsDevice, screenWidth, screenHeight, 1, SurfaceFormat.Color);

            base.LoadContent();
        }

        protected override void UnloadContent()
        {
            renderTarget.Dispose();
            renderTarget = null;
            depthBuffer.Dispose();
            depthBuffer = null;
            screenshot.Dispose();
            screenshot = null;

            base.UnloadContent();
        }
        

        public override void Update(GameTime gameTime)
        {
            if (networkSession == null)
            {
                CreateSession();
            }
            else
            {
                // The loop pumps the session up to ten times per frame and stops early if
                // SessionEnded has disposed it. Every pass subtracts the same elapsed time, so at
                // 1/60 s frames with one local gamer the countdown falls about 0.167 s per frame,
                // and a 1 s throttle gives a packet about every sixth frame.
                for (int i = 0; i < 10 && networkSession != null; i++)
                    UpdateNetworkSession(gameTime);
            }
            base.Update(gameTime);
        }

        private void CreateSession()
        {
            // Hosts a session with up to 4 local and 16 total gamers.
            networkSession = NetworkSession.Create(NetworkSessionType.SystemLink, 4, 16);
            HookSessionEvents();
        }

        /// <summary>
        /// Joins the first SystemLink session found. If none exists, networkSession is left
        /// unchanged and no events are hooked.
        /// </summary>
        private void JoinSession()
        {
            using (AvailableNetworkSessionCollection availableSessions =
                NetworkSession.Find(NetworkSessionType.SystemLink, 4, null))
            {
                if (availableSessions.Count == 0)
                    return;

                networkSession = NetworkSession.Join(availableSessions[0]);
                HookSessionEvents();
            }
        }

        private void HookSessionEvents()
        {
            networkSession.GamerJoined += GamerJoinedEventHandler;
            networkSession.SessionEnded += SessionEndedEventHandler;
            networkSession.GamerLeft += new EventHandler<GamerLeftEventArgs>(networkSession_GamerLeft);
        }

        void networkSession_GamerLeft(object sender, GamerLeftEventArgs e)
        {
            // Drops any partly sent frame, so the next Draw recaptures and the header is sent
            // again.
            colorDataSize = -2;
            colorDataSent = -1;
        }

        private void GamerJoinedEventHandler(object sender, GamerJoinedEventArgs e)
        {
            colorDataSize = -2;
            colorDataSent = -1;
        }

        private void SessionEndedEventHandler(object sender, NetworkSessionEndedEventArgs e)
        {
            // Raised from inside networkSession.Update, which is why the callers check for null
            // afterwards.
            networkSession.Dispose();
            networkSession = null;
        }

        private void UpdateNetworkSession(GameTime gameTime)
        {
            // With nobody to receive, the state goes back to idle, and GrabBackBuffer also
            // declines to capture.
            if (networkSession.RemoteGamers.Count <= 0)
            {
                colorDataSize = -2;
                colorDataSent = -1;
            }
            else
            {
                // send color data to the debug station
                if (colorDataSize != -2)
                {
                    foreach (LocalNetworkGamer gamer in networkSession.LocalGamers)
                    {
                        //throttling
                        throttleTime -= (float)gameTime.ElapsedGameTime.TotalSeconds;
                        if (throttleTime <= 0)
                        {
                            throttleTime = throttle;

                            // The header goes first so the receiver learns the dimensions and
                            // total count before any pixels arrive.
                            if (colorDataSent < 0 || colorDataSize < 0)
                            {
                                colorDataSize = textureWidth * textureHeight;

                                packetWriter.Write(textureWidth);
                                packetWriter.Write(textureHeight);
                                packetWriter.Write(colorDataSize);
                                colorDataSent = 0;

                                gamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
                            }
                            else if (colorDataSent >= 0)
                            {
                                // For a 128x96 texture, 12288 colors go out as 27 chunks of 450
                                // and a final chunk of 138.
                                int remainingDataToSend = colorDataSize - colorDataSent;
                                int numToSend = Math.Min(remainingDataToSend, packetSendSize);
                                packetWriter.Write(colorDataSent);
                                packetWriter.Write(numToSend);

                                for (int i = colorDataSent; i < colorDataSent + numToSend; i++)
                                {
                                    packetWriter.Write(colorData[i]);
                                }

                                gamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
                                colorDataSent += numToSend;

                                // are we done sending?
                                if (colorDataSent == colorDataSize)
                                {
                                    // Back to idle, so the next Draw grabs a fresh frame.
                                    colorDataSize = -2;
                                    colorDataSent = -1;
                                }
                            }
                        }
                    }
                }
            }

            // the session can be null if the session disconnects
            if (networkSession == null)
                return;
            try
            {
                networkSession.Update();
            }
            catch (NetworkException)
            {
                // Each failure halves the chunk size, rounding the kept half up: 450, 225, 113, 57
                // and so on down to 1, which it never drops below.
                packetSendSize -= packetSendSize / 2;
            }

            // the session can be null if the session disconnects
            // by the update or there is an exception
            if (networkSession == null)
                return;

            //receive data from the debug station
            foreach (LocalNetworkGamer gamer in networkSession.LocalGamers)
            {
                // Incoming packets are read into packetReader to drain the queue; their contents
                // are not used.
                while (gamer.IsDataAvailable)
                {
                    NetworkGamer sender;
                    gamer.ReceiveData(packetReader, out sender);
                }
                
            }
        }

        private void GrabBackBuffer()
        {
            // Returning leaves colorDataSize at -2, so every Draw retries until a remote gamer is
            // present.
            if (networkSession == null || networkSession.RemoteGamers.Count <= 0)
                return;

            Debug.WriteLine("Grabbing BBuffer " + backBufferGrabCount++);

            GraphicsDevice device = this.GraphicsDevice;
            device.ResolveBackBuffer(screenshot);

            // The screenshot is drawn into the texture-sized target with a matching viewport and
            // depth buffer, which scales the full screen down.
            device.SetRenderTarget(0, renderTarget);
            DepthStencilBuffer oldDepthBuffer = device.DepthStencilBuffer;
            device.DepthStencilBuffer = depthBuffer;
            Viewport viewport = device.Viewport;
            viewport.Width = textureWidth;
            viewport.Height = textureHeight;
            device.Viewport = viewport;
            device.Clear(Color.Black);
            spriteBatch.Begin();
            spriteBatch.Draw(screenshot, new Rectangle(0, 0, textureWidth, textureHeight), Color.White);
            spriteBatch.End();

            // Restores the back buffer, the previous depth buffer and a screen-sized viewport
            // before drawing continues.
            device.SetRenderTarget(0, null);
            device.DepthStencilBuffer = oldDepthBuffer;
            viewport.Width = screenWidth;
            viewport.Height = screenHeight;
            device.Viewport = viewport;

            // Reading the pixels out and setting colorDataSent to -1 arms the transfer, starting
            // with the header.
            renderTarget.GetTexture().GetData(colorData);
            colorDataSize = colorData.Length;
            colorDataSent = -1;
        }

        public override void Draw(GameTime gameTime)
        {
            // A capture happens only when idle, so a frame being sent is not overwritten
            // mid-transfer.
            if (colorDataSize == -2)
            {
                GrabBackBuffer();
            }

            base.Draw(gameTime);
        }
    }
}
