using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Xunit;

namespace Domino.Tests
{
    /// <summary>
    /// A game with a graphics device, made once for the content tests (needs a display: Xvfb in CI,
    /// and ALSOFT_DRIVERS=null for the sound and the song).
    /// </summary>
    public sealed class ContentGameFixture : IDisposable
    {
        private sealed class ContentGame : Game
        {
            public ContentGame()
            {
                new GraphicsDeviceManager(this);
                Content.RootDirectory = "Content";
            }
        }

        public ContentGameFixture()
        {
            Game = new ContentGame();
            Game.RunOneFrame();
        }

        public Game Game { get; private set; }

        public void Dispose()
        {
            Game.Dispose();
        }
    }

    /// <summary>
    /// The placeholder content the build puts in Content/.
    /// The video stand-in's types share their full names with MonoGame's, so they are reached
    /// through the game assembly and dynamic.
    /// </summary>
    [Collection("MonoGame")]
    public sealed class ContentTests : IClassFixture<ContentGameFixture>
    {
        private readonly ContentManager content;

        public ContentTests(ContentGameFixture fixture)
        {
            content = fixture.Game.Content;
        }

        [Fact]
        public void EveryAssetTheGameLoadsLoads()
        {
            foreach (string font in new[] { @"Fonts\MainFont", @"Fonts\GameFont", @"Fonts\MenuFont" })
                Assert.True(content.Load<SpriteFont>(font).LineSpacing > 0, font);

            for (int i = (int)AssetsLibrary.FbxModels.Num - 1; i >= 0; i--)
            {
                Model model = content.Load<Model>(@"FbxModels\" + (AssetsLibrary.FbxModels)i);
                Assert.IsType<BasicEffect>(model.Meshes[0].MeshParts[0].Effect);
            }

            for (int i = (int)AssetsLibrary.Textures.Num - 1; i >= 0; i--)
                content.Load<Texture2D>(@"Textures\" + (AssetsLibrary.Textures)i);

            // As AssetsLibrary.LoadContent: a sound that is absent falls back to the placeholder.
            for (int i = (int)AssetsLibrary.SFX.Num - 1; i >= 0; i--)
            {
                try
                {
                    content.Load<SoundEffect>(@"Sounds\" + (AssetsLibrary.SFX)i);
                }
                catch (ContentLoadException)
                {
                    content.Load<SoundEffect>(@"Sounds\" + AssetsLibrary.SFX.Placeholder);
                }
            }

            for (int i = (int)AssetsLibrary.Songs.Num - 1; i >= 0; i--)
                content.Load<Song>(@"Songs\" + (AssetsLibrary.Songs)i);

            foreach (string name in new[] { "MainComp", "Main" })
            {
                object video = content.Load<object>(name);
                Assert.Equal("Microsoft.Xna.Framework.Media.Video", video.GetType().FullName);
                Assert.Equal(typeof(AssetsLibrary).Assembly, video.GetType().Assembly);
                Assert.True(((dynamic)video).Duration > TimeSpan.Zero);
            }
        }
    }
}
