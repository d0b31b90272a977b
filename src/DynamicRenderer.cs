using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Domino
{
    /// <summary>
    /// Collects textured quads built each frame in field space (tile shadows, highlights) and
    /// draws them in one call. Callers write vertices and indices at the current counts and then
    /// advance NumCrtVertices and NumCrtIndices themselves; Draw sets both back to 0.
    /// </summary>
    internal sealed class DynamicRenderer : IDisposable
    {
        const int StartQuads = 32;

        /// <summary>
        /// Highlights lie on the top face of a tile (Z + 0.4); the bias pulls them toward the camera
        /// in the depth test so they do not fight with it (seen without it under Mesa, 24-bit
        /// depth). The quads are not all wound the same way. One per renderer, not static: a state
        /// binds to the first GraphicsDevice it is set on, and a later game in the process has another.
        /// </summary>
        readonly RasterizerState QuadsRasterizerState = new RasterizerState()
        {
            CullMode = CullMode.None,
            DepthBias = -0.00002f
        };

        VertexPositionColorTexture[] vertices;
        short[] indices;
        BasicEffect effect;

        public int NumCrtVertices { get; set; }
        public int NumCrtIndices { get; set; }

        public DynamicRenderer(IGraphicsAccess ga)
        {
            vertices = new VertexPositionColorTexture[StartQuads * 4];
            indices = new short[StartQuads * 6];

            effect = new BasicEffect(ga.GraphicsDevice);
            effect.TextureEnabled = true;
            effect.VertexColorEnabled = true;
            effect.LightingEnabled = false;
        }

        public void InsertVertex(int index, Vector3 pos, float u, float v)
        {
            InsertVertex(index, pos, u, v, Color.White);
        }

        public void InsertVertex(int index, Vector3 pos, float u, float v, Color color)
        {
            if (index >= vertices.Length)
                Array.Resize(ref vertices, Math.Max(index + 1, vertices.Length * 2));
            vertices[index] = new VertexPositionColorTexture(pos, color, new Vector2(u, v));
        }

        /// <summary>
        /// Writes one triangle's vertex numbers at indices[index..index+2].
        /// </summary>
        public void InsertIndices(int index, int i0, int i1, int i2)
        {
            if (index + 2 >= indices.Length)
                Array.Resize(ref indices, Math.Max(index + 3, indices.Length * 2));
            indices[index] = (short)i0;
            indices[index + 1] = (short)i1;
            indices[index + 2] = (short)i2;
        }

        /// <summary>
        /// Draws what was inserted since the last Draw with ga's world, view and projection
        /// matrices, alpha blended (premultiplied), then empties the batch. Depth and sampler
        /// states are left as the caller set them; blend and rasterizer states are restored.
        /// </summary>
        public void Draw(IGraphicsAccess ga, AssetsLibrary.Textures texture)
        {
            if (NumCrtIndices > 0)
            {
                GraphicsDevice device = ga.GraphicsDevice;
                BlendState blendState = device.BlendState;
                RasterizerState rasterizerState = device.RasterizerState;

                effect.World = ga.WorldMatrix;
                effect.View = ga.ViewMatrix;
                effect.Projection = ga.ProjMatrix;
                effect.Texture = AssetsLibrary.GetTexture(texture);

                device.BlendState = BlendState.AlphaBlend;
                device.RasterizerState = QuadsRasterizerState;

                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList,
                        vertices, 0, NumCrtVertices, indices, 0, NumCrtIndices / 3);
                }

                device.BlendState = blendState;
                device.RasterizerState = rasterizerState;
            }

            NumCrtVertices = 0;
            NumCrtIndices = 0;
        }

        public void Dispose()
        {
            if (effect != null)
            {
                effect.Dispose();
                effect = null;
            }
        }
    }
}
