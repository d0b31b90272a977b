// Placeholder content generator: writes every asset the game loads as an uncompressed XNB file
// (format version 5, DesktopGL platform 'd') that MonoGame's own content readers load.
// Usage: ContentBuilder <output folder>   (the folder becomes the game's Content/ folder)
using System;
using System.IO;
using System.Text;

namespace ContentBuilder
{
    /// <summary>
    /// Writes the placeholder fonts, models, textures, sound, song and videos.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Every texture name of AssetsLibrary.Textures, with a size large enough for every source
        /// rectangle the game draws from it, and a plain opaque colour (red, green, blue).
        /// </summary>
        private static readonly (string Name, int Width, int Height, byte Red, byte Green, byte Blue)[] Textures =
        {
            ("Blank", 1, 1, 255, 255, 255),
            ("TileHighlight", 256, 256, 255, 240, 160),
            ("PlayersItf", 324, 256, 230, 235, 245),
            ("PlayerHighlight", 176, 140, 255, 235, 150),
            ("VisualEffects", 256, 256, 190, 190, 200),
            ("Background", 64, 64, 40, 70, 50),
            ("LobbyBackground", 64, 64, 40, 50, 75),
            ("DominoRules", 64, 64, 235, 230, 215),
            ("DominoRules1", 64, 64, 230, 235, 215),
            ("DominoControls", 64, 64, 215, 230, 235),
            ("DominoScoring", 64, 64, 235, 215, 230),
            ("DominoCredits", 64, 64, 225, 225, 225),
            ("MenuButtons", 512, 512, 55, 65, 95),
            ("ViewportBorder", 64, 64, 220, 220, 220),
            ("SummaryPanel", 800, 600, 240, 235, 220),
            ("Gradient", 64, 64, 30, 30, 45),
            ("Chat_Able", 24, 24, 255, 255, 255),
            ("Chat_Mute", 24, 24, 255, 255, 255),
            ("Chat_Ready", 24, 24, 255, 255, 255),
            ("Chat_Talking", 24, 24, 255, 255, 255),
            ("Cat", 64, 64, 240, 220, 200),
            ("xboxControllerButtonX", 32, 32, 180, 200, 255),
            ("xboxControllerButtonY", 32, 32, 255, 240, 170),
        };

        /// <summary>
        /// Font name and size in pixels per em: MainFont for the players' panels and small texts,
        /// GameFont for the big messages and the summary, MenuFont for the menus.
        /// </summary>
        private static readonly (string Name, float PixelsPerEm)[] Fonts =
        {
            ("MainFont", 16f),
            ("GameFont", 30f),
            ("MenuFont", 22f),
        };

        private const string FontFile = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

        /// <summary>
        /// The size of a domino tile (DominoTileBase): Width along X, Height along Z (the tile's
        /// long axis, ExtractAxis(3)), Thickness along Y (DefaultTilesMatrix turns Y into Z).
        /// </summary>
        private const float TileWidth = 2.6f;
        private const float TileHeight = 5.2f;
        private const float TileThickness = 0.8f;

        private const int VideoWidth = 1024;
        private const int VideoHeight = 576;
        private const int VideoDurationMilliseconds = 3000;

        private static int Main(string[] args)
        {
            string output = args[0];

            foreach (var font in Fonts)
                SpriteFontBuilder.Write(Path.Combine(output, "Fonts", font.Name + ".xnb"), FontFile, font.PixelsPerEm);

            WriteModel(Path.Combine(output, "FbxModels", "Placeholder.xnb"));
            for (int big = 0; big <= 6; big++)
                for (int small = big; small <= 6; small++)
                    WriteModel(Path.Combine(output, "FbxModels", "Tile" + big + "_" + small + ".xnb"));

            foreach (var texture in Textures)
                WriteTexture(Path.Combine(output, "Textures", texture.Name + ".xnb"), texture.Width, texture.Height,
                             texture.Red, texture.Green, texture.Blue);

            WriteSilentSound(Path.Combine(output, "Sounds", "Placeholder.xnb"));

            Directory.CreateDirectory(Path.Combine(output, "Songs"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Placeholder.ogg"),
                      Path.Combine(output, "Songs", "Placeholder.ogg"), true);
            WriteSong(Path.Combine(output, "Songs", "Placeholder.xnb"), "Placeholder.ogg", 1000);

            WriteVideo(Path.Combine(output, "MainComp.xnb"));
            WriteVideo(Path.Combine(output, "Main.xnb"));
            return 0;
        }

        /// <summary>
        /// Writes one XNB file: the header, the type reader names (version 0 each), the count of
        /// shared resources, then the body.
        /// </summary>
        public static void WriteXnb(string path, string[] readers, int sharedResourceCount, Action<BinaryWriter> body)
        {
            var content = new MemoryStream();
            var writer = new BinaryWriter(content, Encoding.UTF8);
            writer.Write7BitEncodedInt(readers.Length);
            foreach (string reader in readers)
            {
                writer.Write(reader);
                writer.Write(0);
            }
            writer.Write7BitEncodedInt(sharedResourceCount);
            body(writer);
            writer.Flush();

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var file = new BinaryWriter(File.Create(path)))
            {
                file.Write(Encoding.ASCII.GetBytes("XNBd"));
                file.Write((byte)5);   // format version
                file.Write((byte)0);   // flags: Reach profile, uncompressed
                file.Write((uint)(10 + content.Length));
                file.Write(content.ToArray());
            }
        }

        /// <summary>
        /// Texture2DReader body: surface format Color, size, one mip level of RGBA bytes.
        /// </summary>
        public static void WriteTextureBody(BinaryWriter writer, int width, int height, byte[] pixels)
        {
            writer.Write(0);   // SurfaceFormat.Color
            writer.Write(width);
            writer.Write(height);
            writer.Write(1);   // level count
            writer.Write(pixels.Length);
            writer.Write(pixels);
        }

        private static void WriteTexture(string path, int width, int height, byte red, byte green, byte blue)
        {
            var pixels = new byte[width * height * 4];
            for (int i = 0; i < pixels.Length; i += 4)
            {
                pixels[i] = red;
                pixels[i + 1] = green;
                pixels[i + 2] = blue;
                pixels[i + 3] = 255;
            }
            WriteXnb(path, new[] { "Microsoft.Xna.Framework.Content.Texture2DReader" }, 0, writer =>
            {
                writer.Write7BitEncodedInt(1);
                WriteTextureBody(writer, width, height, pixels);
            });
        }

        /// <summary>
        /// A box of the tile's size centred on the origin: one bone, one mesh, one part with a
        /// BasicEffect, 24 vertices (position, normal) and 36 indices, clockwise front faces.
        /// </summary>
        private static void WriteModel(string path)
        {
            float x = TileWidth / 2, y = TileThickness / 2, z = TileHeight / 2;
            var faces = new (float X, float Y, float Z)[] { (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1) };
            var vertices = new MemoryStream();
            var vertexWriter = new BinaryWriter(vertices);
            var indices = new MemoryStream();
            var indexWriter = new BinaryWriter(indices);
            int vertexCount = 0;
            foreach (var normal in faces)
            {
                // Two axes across the face; their cross product points along -normal, so the
                // corners 0, 1, 2, 3 go clockwise seen from outside.
                var across = normal.X != 0 ? (0f, 0f, 1f) : (1f, 0f, 0f);
                var up = Cross(across, normal);
                for (int corner = 0; corner < 4; corner++)
                {
                    float a = corner == 0 || corner == 3 ? -1 : 1;
                    float b = corner < 2 ? -1 : 1;
                    vertexWriter.Write((normal.X + a * across.Item1 + b * up.X) * x);
                    vertexWriter.Write((normal.Y + a * across.Item2 + b * up.Y) * y);
                    vertexWriter.Write((normal.Z + a * across.Item3 + b * up.Z) * z);
                    vertexWriter.Write(normal.X);
                    vertexWriter.Write(normal.Y);
                    vertexWriter.Write(normal.Z);
                }
                foreach (int corner in new[] { 0, 1, 2, 0, 2, 3 })
                    indexWriter.Write((ushort)(vertexCount + corner));
                vertexCount += 4;
            }

            string[] readers =
            {
                "Microsoft.Xna.Framework.Content.ModelReader",
                "Microsoft.Xna.Framework.Content.StringReader",
                "Microsoft.Xna.Framework.Content.VertexBufferReader",
                "Microsoft.Xna.Framework.Content.VertexDeclarationReader",
                "Microsoft.Xna.Framework.Content.IndexBufferReader",
                "Microsoft.Xna.Framework.Content.BasicEffectReader",
            };
            WriteXnb(path, readers, 3, writer =>
            {
                writer.Write7BitEncodedInt(1);           // ModelReader
                writer.Write(1u);                        // bone count
                writer.Write7BitEncodedInt(2);           // bone name (StringReader)
                writer.Write("Root");
                foreach (float value in new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 })
                    writer.Write(value);
                writer.Write((byte)0);                   // parent: none
                writer.Write(0u);                        // children: none
                writer.Write(1);                         // mesh count
                writer.Write7BitEncodedInt(2);           // mesh name
                writer.Write("Tile");
                writer.Write((byte)1);                   // parent bone: bone 0
                writer.Write(0f);                        // bounding sphere centre and radius
                writer.Write(0f);
                writer.Write(0f);
                writer.Write(MathF.Sqrt(x * x + y * y + z * z));
                writer.Write7BitEncodedInt(0);           // mesh tag: null
                writer.Write(1);                         // part count
                writer.Write(0);                         // vertex offset
                writer.Write(vertexCount);
                writer.Write(0);                         // start index
                writer.Write(12);                        // primitive count
                writer.Write7BitEncodedInt(0);           // part tag: null
                writer.Write7BitEncodedInt(1);           // shared resource 1: vertex buffer
                writer.Write7BitEncodedInt(2);           // shared resource 2: index buffer
                writer.Write7BitEncodedInt(3);           // shared resource 3: effect
                writer.Write((byte)1);                   // root bone: bone 0
                writer.Write7BitEncodedInt(0);           // model tag: null

                writer.Write7BitEncodedInt(3);           // VertexBufferReader
                writer.Write(24);                        // vertex stride
                writer.Write(2);                         // element count
                writer.Write(0);                         // Position: offset, Vector3, Position, index
                writer.Write(2);
                writer.Write(0);
                writer.Write(0);
                writer.Write(12);                        // Normal: offset, Vector3, Normal, index
                writer.Write(2);
                writer.Write(3);
                writer.Write(0);
                writer.Write((uint)vertexCount);
                writer.Write(vertices.ToArray());

                writer.Write7BitEncodedInt(5);           // IndexBufferReader
                writer.Write(true);                      // 16-bit indices
                writer.Write((int)indices.Length);
                writer.Write(indices.ToArray());

                writer.Write7BitEncodedInt(6);           // BasicEffectReader
                writer.Write("");                        // texture: none
                foreach (float value in new[] { 0.95f, 0.93f, 0.85f, 0f, 0f, 0f, 0.8f, 0.8f, 0.8f })
                    writer.Write(value);                 // diffuse, emissive, specular colours
                writer.Write(16f);                       // specular power
                writer.Write(1f);                        // alpha
                writer.Write(false);                     // vertex colours
            });
        }

        private static (float X, float Y, float Z) Cross((float X, float Y, float Z) a, (float X, float Y, float Z) b)
        {
            return (a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        /// <summary>
        /// SoundEffectReader body: a PCM WAVEFORMATEX (mono, 22050 Hz, 16 bit) and 0.1 s of silence.
        /// </summary>
        private static void WriteSilentSound(string path)
        {
            const int SampleRate = 22050;
            var samples = new byte[SampleRate / 10 * 2];
            WriteXnb(path, new[] { "Microsoft.Xna.Framework.Content.SoundEffectReader" }, 0, writer =>
            {
                writer.Write7BitEncodedInt(1);
                writer.Write(18);                        // format size
                writer.Write((short)1);                  // PCM
                writer.Write((short)1);                  // channels
                writer.Write(SampleRate);
                writer.Write(SampleRate * 2);            // bytes per second
                writer.Write((short)2);                  // block align
                writer.Write((short)16);                 // bits per sample
                writer.Write((short)0);                  // extra size
                writer.Write(samples.Length);
                writer.Write(samples);
                writer.Write(0);                         // loop start
                writer.Write(0);                         // loop length
                writer.Write(100);                       // duration in milliseconds
            });
        }

        /// <summary>
        /// SongReader body: the music file's path relative to this .xnb, then its duration.
        /// </summary>
        private static void WriteSong(string path, string musicFile, int durationMilliseconds)
        {
            string[] readers =
            {
                "Microsoft.Xna.Framework.Content.SongReader",
                "Microsoft.Xna.Framework.Content.Int32Reader",
            };
            WriteXnb(path, readers, 0, writer =>
            {
                writer.Write7BitEncodedInt(1);
                writer.Write(musicFile);
                writer.Write7BitEncodedInt(2);
                writer.Write(durationMilliseconds);
            });
        }

        /// <summary>
        /// Body for the video stand-in's reader (stubs/Video/VideoStandInReader.cs): width, height
        /// and duration in milliseconds.
        /// </summary>
        private static void WriteVideo(string path)
        {
            WriteXnb(path, new[] { "Microsoft.Xna.Framework.Media.VideoStandInReader, Domino" }, 0, writer =>
            {
                writer.Write7BitEncodedInt(1);
                writer.Write(VideoWidth);
                writer.Write(VideoHeight);
                writer.Write(VideoDurationMilliseconds);
            });
        }
    }
}
