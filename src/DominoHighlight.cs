/*
 * Appends highlight quads for one domino tile to a DynamicRenderer's vertex and index data.
 * SendToDraw picks a mode from openEndNumber and fills the shared UV scratch array and the offset
 * sizes. It then emits one or two quads turned by the tile angle, writing at the renderer's
 * current counts and advancing them so later calls append after it.
 */
using Microsoft.Xna.Framework;

namespace Domino
{
	internal static class DominoHighlight
	{
		private const int UDim = 84;
		private const int VDim = 76;
		private const float WidthFactorWithBorder = 1.5483581f;
		private const float HeightFactorWithBorder = 2.7605882f;
		private const float TexDimInv = 0.00390625f;
		private const float ZOnTop = 0.4f;
		private const float ZPinOnTop = 0.56f;

		/// <summary>
		/// Mode values passed as openEndNumber are negative, while any value of 0 or more is taken
		/// as an open-end number, so the two cannot clash.
		/// </summary>
		public const int FuturePosition = -1;
		
		public const int SelectionBrackets = -20;
		
		public const int SpinnerPin = -40;

		public static void SendToDraw( DominoTileBase tile, int openEndNumber, bool dimmed,
									   DynamicRenderer renderer )
		{
			var tilePos = tile.Pos;
			// By default two half-tile quads are drawn (i = 0 and 1), each running from the tile
			// centre out HeightFactorWithBorder along the tile direction; offsetPerp 0 keeps the
			// inner edge at the centre.
			int startIdx = 0;
			int maxIdx = 2;
			float offsetDir = HeightFactorWithBorder;
			float offsetPerp = 0f;
			float scalePerp = WidthFactorWithBorder;
			float tileWForUV = UDim;
			float tileHForUV = VDim;
			float rotAngDeg;
			Color color;

			// Select the UV, angle, tile offsets, color, etc
			if( openEndNumber < 0 )
			{
				if( openEndNumber == FuturePosition )
				{
					tileUVcoord[0] = UVCorner[tile.BigNumber];
					tileUVcoord[1] = UVCorner[tile.SmallNumber];

					rotAngDeg = -tile.Angle;
				}
				else
				{
					if( openEndNumber == SelectionBrackets )
					{
						tileUVcoord[0] = tileUVcoord[1] = UVCorner[7];
						tilePos.Z += ZOnTop;
					}
					else
					{
						// Spinner pin: a single quad (i = 0) centred on the tile, reaching
						// HeightFactorPin both ways along the tile direction, with its UV size
						// taken from SpinnerPinUV instead of UDim by VDim.
						startIdx = 0;
						maxIdx = 1;

						tileUVcoord[0] = SpinnerPinUV.Location;
						tileWForUV = SpinnerPinUV.Width;
						tileHForUV = SpinnerPinUV.Height;

						offsetDir = offsetPerp = HeightFactorPin;
						scalePerp = WidthFactorPin;

						tilePos.Z += ZPinOnTop;
					}
					 
					rotAngDeg = tile.Angle;
				}
			}
			else
			{
				var baseUV = UVCorner[7];
				
				if( tile.IsDouble == true )
				{
					tileUVcoord[0] = tileUVcoord[1] = baseUV;
				}
				else
				{
					// Only the half showing the open number is drawn: with BigNumber 5,
					// SmallNumber 2 and openEndNumber 2, startIdx is 1 and only the second,
					// mirrored quad is emitted.
					startIdx = (openEndNumber == tile.BigNumber)? 0 : 1;
					maxIdx = startIdx + 1;

					tileUVcoord[startIdx] = baseUV;
				}
				
				rotAngDeg = -tile.Angle;

				tilePos.Z += ZOnTop;
			}

			// Insert the selected tile into the renderer
			float rotAngRad = MathHelper.ToRadians( rotAngDeg );

			var tileDirOffset = new Vector3( (float) System.Math.Sin(rotAngRad),
											 (float) System.Math.Cos(rotAngRad),
											 0f );
			var o1 = tileDirOffset*offsetDir;
			var o2 = tileDirOffset*offsetPerp;

			var tilePerpOffset = new Vector3( -tileDirOffset.Y, tileDirOffset.X, 0f ) * scalePerp;

			color = dimmed == false? Color.White : DimmedColor;

			for( int i = startIdx; i < maxIdx; i++ )
			{
				// 1 - i*2 is 1 for i = 0 and -1 for i = 1, so the second quad mirrors the first
				// through the tile centre; a loop starting at 1 still gets the one flip it needs.
				o1 *= 1 - i*2;
				tilePerpOffset *= 1 - i*2;

				int crtNumVertices = renderer.NumCrtVertices;
				int crtNumIndices = renderer.NumCrtIndices;

				float u0 = tileUVcoord[i].X*TexDimInv;
				float v0 = tileUVcoord[i].Y*TexDimInv;
				float u1 = (tileUVcoord[i].X + tileWForUV)*TexDimInv;
				float v1 = (tileUVcoord[i].Y + tileHForUV)*TexDimInv;

				renderer.InsertVertex( crtNumVertices,
									   tilePos + o1 + tilePerpOffset,
									   u0, v0, color );
				renderer.InsertVertex( crtNumVertices + 1,
									   tilePos + o1 - tilePerpOffset,
									   u1, v0, color );
				renderer.InsertVertex( crtNumVertices + 2,
									   tilePos - o2 - tilePerpOffset,
									   u1, v1, color );
				renderer.InsertVertex( crtNumVertices + 3,
									   tilePos - o2 + tilePerpOffset,
									   u0, v1, color );

				renderer.InsertIndices( crtNumIndices,
										crtNumVertices, crtNumVertices + 1, crtNumVertices + 2 );
				renderer.InsertIndices( crtNumIndices + 3,
										crtNumVertices, crtNumVertices + 2, crtNumVertices + 3 );

				renderer.NumCrtVertices += 4;
				renderer.NumCrtIndices += 6;
			}
		}

		//*********************************************************************************
		private static Point[] tileUVcoord = new Point[2];
		/// <summary>
		/// Picked by tile number in FuturePosition mode; entry 7 is used for selection brackets and
		/// open-end highlights.
		/// </summary>
		private static readonly Point[] UVCorner = new Point[8]
		{
			new Point(   0,   0 ), new Point(  85,   0 ), new Point( 170,   0 ),
			new Point(   0,  85 ), new Point(  85,  85 ), new Point( 170,  85 ),
			new Point(   0, 170 ), new Point(  85, 170 )
		};

		private static readonly Rectangle SpinnerPinUV = new Rectangle( 184, 172, 57, 22 );
		private static readonly float WidthFactorPin = 1.04f;
		/// <summary>
		/// Keeps the pin's texture proportions: 1.04 * 22 / 57 ≈ 0.401, so the quad is 2.08 wide by
		/// about 0.803 long, the same 57:22 ratio as SpinnerPinUV.
		/// </summary>
		private static readonly float HeightFactorPin = WidthFactorPin*SpinnerPinUV.Height/SpinnerPinUV.Width;

		private static readonly Color DimmedColor = new Color( 100, 100, 100, 100 );
	}
}
