/*
 * Gives drawing code one handle on shared rendering state: camera matrices, three directional
 * lights with an ambient colour, the graphics device, content manager, sprite batch and three
 * fonts.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Domino {   
    interface IGraphicsAccess {
        Matrix ViewMatrix {get;}
        Matrix ProjMatrix {get;}
        /// <summary>
        /// Unlike the camera matrices, the world matrix can be set.
        /// </summary>
        Matrix WorldMatrix {get;set;}
        Vector3 LightDirection0 {get;}
		Vector3 LightDirection1 {get;}
		Vector3 LightDirection2 {get;}
		Vector3 LightColor0 {get;}
		Vector3 LightColor1 {get;}
		Vector3 LightColor2 {get;}
		Vector3 AmbientLightColor {get;}
		GraphicsDevice GraphicsDevice {get;}
		ContentManager Content {get;}
		SpriteBatch SpriteBatch {get;}
		SpriteFont MainFont {get;}
		SpriteFont GameFont {get;}
		SpriteFont MenuFont {get;}
	
    }

}
