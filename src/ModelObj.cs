/*
 * Draws a 3D model placed at a fixed position, using a model, texture and effect looked up by
 * label in AssetsLibrary on every draw. The constructor stores the labels, the matrix defaulter
 * and the position before calling ResetMatrix and TranslateTo. Draw binds the model's vertex and
 * index buffers, sets the effect's world matrix and texture, applies the first pass and draws an
 * indexed triangle list. Update is empty, so the matrix stays as the constructor left it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Domino
{
    internal sealed class ModelObj : Model3DBase
    {
        // Fields --------------------------------------------------------
        private AssetsLibrary.ObjModels     modelLabel;
        private AssetsLibrary.Textures       texLabel;
        private AssetsLibrary.Effects      effectLabel;

        // Interface -----------------------------------------------------
        public
        ModelObj(Vector3 pos, IMatrixDefaulter defaultMatrixStore,
                 AssetsLibrary.ObjModels modelLabel, AssetsLibrary.Textures texLabel, AssetsLibrary.Effects effectLabel)
        {
            this.modelLabel  = modelLabel;
            this.texLabel    = texLabel;
            this.effectLabel = effectLabel;
            this.defaultMatrixStore = defaultMatrixStore;
            this.pos         = pos;

            // These base calls run only after every field, including the matrix defaulter, has
            // been assigned.
            ResetMatrix();
            TranslateTo(pos);
        }

        public override void
        Update(float dt) { }

        public override void
        Draw(IGraphicsAccess ga)
        {
            AssetsLibrary.ObjVB obj    = AssetsLibrary.GetObjModel(modelLabel);
            Texture2D      tex    = AssetsLibrary.GetTexture(texLabel);
            BasicEffect    effect = AssetsLibrary.GetEffect(effectLabel);
            GraphicsDevice device = ga.GraphicsDevice;

            device.SetVertexBuffer(obj.Vb);
            device.Indices = obj.Ib;

            effect.World   = matrix;
            effect.TextureEnabled = true;
            effect.Texture = tex;
            // Apply comes after World and Texture are set so that the pass draws with them.
            effect.CurrentTechnique.Passes[0].Apply();

            // Draws NumPrimitives triangles, starting at index 0, over vertices 0 through
            // NumVertices.
            device.DrawIndexedPrimitives(PrimitiveType.TriangleList,
                                         0, 0, obj.NumVertices, 0,
                                         obj.NumPrimitives);
        }
    }
}
