// A stand-in for XNA Framework 3.1's Microsoft.Xna.Framework: a game loop of fixed 60 frames a
// second of game time, with one graphics device whose 800x600 back buffer is in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework
{
    public record struct Rectangle(int X, int Y, int Width, int Height);

    public class GameTime
    {
        internal GameTime(TimeSpan elapsedGameTime)
        {
            ElapsedGameTime = elapsedGameTime;
        }

        public TimeSpan ElapsedGameTime { get; }
    }

    public class GameComponent
    {
        public GameComponent(Game game)
        {
            Game = game;
        }

        public Game Game { get; }

        public virtual void Initialize() { }

        public virtual void Update(GameTime gameTime) { }
    }

    public class DrawableGameComponent : GameComponent
    {
        public DrawableGameComponent(Game game) : base(game) { }

        public GraphicsDevice GraphicsDevice => Game.GraphicsDevice;

        public override void Initialize()
        {
            base.Initialize();
            LoadContent();
        }

        protected virtual void LoadContent() { }

        protected internal virtual void UnloadContent() { }

        public virtual void Draw(GameTime gameTime) { }
    }

    public class Game
    {
        static readonly GameTime frameTime = new GameTime(TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 60));
        bool initialized;
        volatile bool exiting;

        public List<GameComponent> Components { get; } = new List<GameComponent>();

        /// <summary>
        /// The device exists from construction with a fixed 800x600 back buffer, unlike XNA, which
        /// takes it from a graphics device manager.
        /// </summary>
        public GraphicsDevice GraphicsDevice { get; } = new GraphicsDevice(800, 600);

        protected virtual void Initialize()
        {
            foreach (GameComponent component in Components)
                component.Initialize();
            LoadContent();
        }

        protected virtual void LoadContent() { }

        protected virtual void Update(GameTime gameTime)
        {
            foreach (GameComponent component in Components)
                component.Update(gameTime);
        }

        protected virtual void Draw(GameTime gameTime)
        {
            foreach (DrawableGameComponent component in Components.OfType<DrawableGameComponent>())
                component.Draw(gameTime);
        }

        /// <summary>
        /// One frame: Update, Draw, then the frame is presented. The first call initializes.
        /// </summary>
        public void Tick()
        {
            if (!initialized)
            {
                initialized = true;
                Initialize();
            }
            Update(frameTime);
            Draw(frameTime);
            GraphicsDevice.Present();
        }

        /// <summary>
        /// Ticks 60 times a second until Ctrl+C, then unloads the components' content.
        /// </summary>
        public void Run()
        {
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; exiting = true; };
            while (!exiting)
            {
                Tick();
                // This sleeps 16 ms after each tick whatever the tick took, so a slow tick lowers
                // the rate, unlike XNA's fixed step, which runs extra updates to keep 60 a second.
                Thread.Sleep(1000 / 60);
            }
            foreach (DrawableGameComponent component in Components.OfType<DrawableGameComponent>())
                component.UnloadContent();
        }
    }
}
