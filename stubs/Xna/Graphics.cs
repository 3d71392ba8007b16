// A stand-in for XNA Framework 3.1's Microsoft.Xna.Framework.Graphics: textures keep their colours
// in memory, and SpriteBatch copies them into the current target. Presenting a frame writes the
// back buffer, at most once a second, to the binary PPM file named by XNA_SCREEN where it is set.
using System;
using System.IO;
using System.Text;

namespace Microsoft.Xna.Framework.Graphics
{
    public record struct Color(byte R, byte G, byte B, byte A)
    {
        public static Color Black => new Color(0, 0, 0, 255);
        public static Color White => new Color(255, 255, 255, 255);
        public static Color CornflowerBlue => new Color(100, 149, 237, 255);
    }

    public enum SurfaceFormat { Color }

    public enum DepthFormat { Depth24Stencil8 }

    public struct Viewport
    {
        public int Width, Height;
    }

    public class Texture2D : IDisposable
    {
        internal readonly Color[] Data;

        public Texture2D(GraphicsDevice graphicsDevice, int width, int height)
        {
            Width = width;
            Height = height;
            Data = new Color[width * height];
        }

        public int Width { get; }

        public int Height { get; }

        public void SetData(Color[] data) => data.CopyTo(Data, 0);

        public void GetData(Color[] data) => Data.CopyTo(data, 0);

        /// <summary>
        /// Disposing does nothing here, so a texture stays usable afterwards, unlike XNA, which
        /// releases it and throws ObjectDisposedException on later use.
        /// </summary>
        public void Dispose() { }

        /// <summary>
        /// Reads a binary PPM (P6) file with 8-bit samples.
        /// </summary>
        public static Texture2D FromFile(GraphicsDevice graphicsDevice, string filename)
        {
            // Only binary PPM is read here, unlike XNA, whose FromFile also loads common formats
            // such as PNG, JPEG and BMP.
            byte[] file = File.ReadAllBytes(filename);
            string[] header = new string[4];
            int at = 0;
            for (int i = 0; i < header.Length; i++)
            {
                while (char.IsWhiteSpace((char)file[at]) || file[at] == '#')
                    at = file[at] == '#' ? Array.IndexOf(file, (byte)'\n', at) : at + 1;
                int start = at;
                while (!char.IsWhiteSpace((char)file[at]))
                    at++;
                header[i] = Encoding.ASCII.GetString(file, start, at - start);
            }
            if (header[0] != "P6" || header[3] != "255")
                throw new InvalidDataException(filename + " is not a binary PPM with 8-bit samples");
            Texture2D texture = new Texture2D(graphicsDevice, int.Parse(header[1]), int.Parse(header[2]));
            for (int i = 0, pixel = at + 1; i < texture.Data.Length; i++, pixel += 3)
                texture.Data[i] = new Color(file[pixel], file[pixel + 1], file[pixel + 2], 255);
            return texture;
        }

        internal void SaveAsPpm(string filename)
        {
            MemoryStream file = new MemoryStream();
            file.Write(Encoding.ASCII.GetBytes($"P6\n{Width} {Height}\n255\n"));
            foreach (Color color in Data)
                file.Write([color.R, color.G, color.B]);
            File.WriteAllBytes(filename + ".tmp", file.ToArray());
            File.Move(filename + ".tmp", filename, true);
        }
    }

    public class ResolveTexture2D : Texture2D
    {
        /// <summary>
        /// The level count and surface format are ignored, and every texture here holds one level
        /// of Color, unlike XNA, which creates the levels and format asked for.
        /// </summary>
        public ResolveTexture2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels,
            SurfaceFormat format) : base(graphicsDevice, width, height) { }
    }

    public class RenderTarget2D : Texture2D
    {
        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels,
            SurfaceFormat format) : base(graphicsDevice, width, height) { }

        public Texture2D GetTexture() => this;
    }

    public class DepthStencilBuffer : IDisposable
    {
        /// <summary>
        /// No depth or stencil values are kept, so attaching this buffer changes no drawing, unlike
        /// XNA, where it holds the data for the depth and stencil tests.
        /// </summary>
        public DepthStencilBuffer(GraphicsDevice graphicsDevice, int width, int height, DepthFormat format) { }

        public void Dispose() { }
    }

    public class GraphicsDevice
    {
        readonly Texture2D backBuffer;
        DateTime lastPresented;

        internal GraphicsDevice(int width, int height)
        {
            backBuffer = Target = new Texture2D(this, width, height);
            Viewport = new Viewport { Width = width, Height = height };
        }

        internal Texture2D Target { get; private set; }

        public DepthStencilBuffer DepthStencilBuffer { get; set; }

        public Viewport Viewport { get; set; }

        public Texture2D[] Textures { get; } = new Texture2D[16];

        public void Clear(Color color) => Array.Fill(Target.Data, color);

        public void ResolveBackBuffer(ResolveTexture2D resolveTarget) => backBuffer.Data.CopyTo(resolveTarget.Data, 0);

        public void SetRenderTarget(int renderTargetIndex, RenderTarget2D renderTarget) =>
            Target = renderTarget ?? backBuffer;

        internal void Present()
        {
            string screen = Environment.GetEnvironmentVariable("XNA_SCREEN");
            if (screen == null || DateTime.UtcNow - lastPresented < TimeSpan.FromSeconds(1))
                return;
            lastPresented = DateTime.UtcNow;
            backBuffer.SaveAsPpm(screen);
        }
    }

    public class SpriteBatch
    {
        readonly GraphicsDevice device;

        public SpriteBatch(GraphicsDevice graphicsDevice)
        {
            device = graphicsDevice;
        }

        public void Begin() { }

        public void End() { }

        /// <summary>
        /// Scales the texture into the rectangle of the current target at once, by the nearest
        /// pixel. The tint is not applied: the callers draw with White.
        /// </summary>
        public void Draw(Texture2D texture, Rectangle destinationRectangle, Color color)
        {
            Texture2D target = device.Target;
            Rectangle to = destinationRectangle;
            for (int y = Math.Max(to.Y, 0); y < Math.Min(to.Y + to.Height, target.Height); y++)
            {
                int row = (y - to.Y) * texture.Height / to.Height * texture.Width;
                for (int x = Math.Max(to.X, 0); x < Math.Min(to.X + to.Width, target.Width); x++)
                    target.Data[y * target.Width + x] = texture.Data[row + (x - to.X) * texture.Width / to.Width];
            }
        }
    }
}
