/*
 * Draws one model from the asset library, named by a label, with the placement matrix inherited
 * from Model3DBase. Each draw sets up every BasicEffect of every mesh with the scene's lights,
 * view and projection, which come from the graphics access object. Static light colours and a
 * direction, shared by all instances, can replace the scene's lights. Update does nothing, so the
 * model moves only when its matrix is changed from outside.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;


namespace Domino
{
	/// <summary>
	/// Shared Fbx model that draw 3d Fbx models
	/// </summary>
	sealed class ModelFbx : Model3DBase
	{
		AssetsLibrary.FbxModels modelLabel;

		/// <summary>
		/// A negative X component, as in UseDefaultLightColor, means the scene's first light colour
		/// is used instead; any other value, zero included, is used as the colour.
		/// </summary>
		public static Vector3 PrimaryLightColor;
		public static Vector3 SecondaryLightColor;
		/// <summary>
		/// Used only when SecondaryLightColor is in use; light 1 shines along it and light 2 along
		/// its opposite.
		/// </summary>
		public static Vector3 SecondaryLightDirection;

		public static readonly Vector3 UseDefaultLightColor = new Vector3(-1.0f, -1.0f, -1.0f);

		public ModelFbx(Vector3 pos, IMatrixDefaulter defaultMatrixStore, AssetsLibrary.FbxModels modelLabel)
		{
			this.defaultMatrixStore = defaultMatrixStore;
			this.modelLabel = modelLabel;
			this.pos = pos;

			// The matrix is reset first, then moved to pos.
			ResetMatrix();
			TranslateTo(pos);
		}


		public override void Update(float dt)
		{ }


		public override void Draw(IGraphicsAccess ga)
		{
			Model model = AssetsLibrary.GetFbxModel(modelLabel);

			// Find bone transforms from bone hierarchy
			Matrix[] bones = new Matrix[model.Bones.Count];
			// Absolute transforms place each mesh within the model; the array is rebuilt on every
			// draw.
			model.CopyAbsoluteBoneTransformsTo(bones);

			foreach (ModelMesh mesh in model.Meshes)
			{
				foreach (BasicEffect effect in mesh.Effects)
				{
					// Lighting
					effect.EnableDefaultLighting();
					effect.DirectionalLight0.Direction = ga.LightDirection0;

					if (PrimaryLightColor.X < 0)
						effect.DirectionalLight0.DiffuseColor = ga.LightColor0;
					else
						effect.DirectionalLight0.DiffuseColor = PrimaryLightColor;

					effect.AmbientLightColor = ga.AmbientLightColor;

					effect.SpecularColor = new Vector3(0.8f);
					effect.SpecularPower = 200.0f;

					// Lighting that may be externally modified to cast other dynamic colours
					if (SecondaryLightColor.X < 0)
					{
						effect.DirectionalLight1.Direction = ga.LightDirection1;
						effect.DirectionalLight2.Direction = ga.LightDirection2;

						effect.DirectionalLight1.DiffuseColor = ga.LightColor1;
						effect.DirectionalLight2.DiffuseColor = ga.LightColor2;
					}
					else
					{
						effect.DirectionalLight1.Direction = SecondaryLightDirection;
						// The two lights point in opposite directions with the same colour, so the
						// override colour reaches both sides of the model.
						effect.DirectionalLight2.Direction = -SecondaryLightDirection;

						effect.DirectionalLight1.DiffuseColor = SecondaryLightColor;
						effect.DirectionalLight2.DiffuseColor = SecondaryLightColor;
					}

					effect.View = ga.ViewMatrix;

					effect.Projection = ga.ProjMatrix;
					
					// Fbx just needs absolute world matrix, nothing else
					effect.World = bones[mesh.ParentBone.Index] * matrix * ga.WorldMatrix;
				}

				mesh.Draw();
			}
		}
	}
}
