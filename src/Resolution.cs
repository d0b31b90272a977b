using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Domino
{
	/// <summary>
	/// Class that handles window resizing, and not much else :-p
	/// </summary>
	internal static class Resolution
	{
		public static int VirtWidth { get { return virtualWidth; } }
		public static int VirtHeight { get { return virtualHeight; } }
		public static int VirtWidthOver2 { get { return virtualWidthOver2; } }
		public static int VirtHeightOver2 { get { return virtualHeightOver2; } }
		public static float VirtAspectRatio { get { return virtualAspectRatio; } }
		public static Viewport Viewport { get { return viewport; } }
		/// <summary>
		/// Virtual-to-viewport scale, rebuilt lazily when refreshMatrix is set.
		/// </summary>
		public static Matrix ScaleMatrix
		{
			get { RefreshScaleMatrix(); return scaleMatrix; }
		}
		public static Matrix ScaleMatrixInv
		{
			get { RefreshScaleMatrix(); return scaleMatrixInv; }
		}
		/// <summary>Interpolation factor between client and safe area</summary>
		public static float InterpolationFactor
		{
			get
			{
				return interpolationFactor;
			}
			set
			{
				// Clamped to [0,1]: 0 uses the whole back buffer, 1 uses the title safe area.
				if( value < 0f )
					interpolationFactor = 0f;
				else if( value > 1f )
					interpolationFactor = 1f;
				else
					interpolationFactor = value;

				refreshMatrix = true;
			}
		}
		/// <summary>Will the title safe area be the same as the bounds area?</summary>
		public static bool SafeAreaSameAsBounds
		{
			get { return safeAreaSameAsBounds; }
		}

		/// <summary>Initializes the Resolution class.</summary>
		/// <remarks>
		/// Call once on application start or when the game is reset.
		/// <para>Make sure to update and set <c>PreferredBackBufferWidth/Height</c>
		/// in the main class if the window was resized.</para>
		/// <para><paramref name="width"/> and <paramref name="height"/> could be the last saved
		/// resolution in a configuration file so that the game runs at the resolution it
		/// were set to last session.</para>
		/// </remarks>
		/// <param name="graphics">The main Graphics device</param>
		/// <param name="virtualWidth">The desired pixel width of the output</param>
		/// <param name="virtualHeight">The desired pixel height of the output</param>
		/// <param name="width">The starting resolution</param>
		/// <param name="height">The starting resolution</param>
		/// <param name="fullScreen">Ignored; fullscreen is always enabled</param>
		public static void Initialize( GraphicsDeviceManager graphics,
									   int virtualWidth, int virtualHeight,
									   int width, int height,
									   bool fullScreen )
		{
			Resolution.graphics = graphics;
			Resolution.virtualWidth = virtualWidth;
			Resolution.virtualHeight = virtualHeight;
			virtualWidthOver2 = virtualWidth/2;
			virtualHeightOver2 = virtualHeight/2;
			virtualAspectRatio = (float) virtualWidth/(float) virtualHeight;
			Resolution.width = width;
			Resolution.height = height;
			// The fullScreen parameter is ignored.
			Resolution.fullScreen = true;

			ApplyResolution();
		}
		/// <summary>
		/// Only call "graphics.ApplyChanges()" and updates viewport (when window was resized).
		/// </summary>
		private static void ApplyResolution()
		{
			bool applied = false;

			graphics.PreferMultiSampling = true;

			// Could be fullscreen resolution or windowed
			if( fullScreen == false )
			{
				// If windowed (fixed) resolution must be <= than user's desktop resolution
				DisplayMode desktopMode =
					GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;

				if( width <= desktopMode.Width && height <= desktopMode.Height )
				{
					graphics.PreferredBackBufferWidth = width;
					graphics.PreferredBackBufferHeight = height;
					graphics.IsFullScreen = false;
					graphics.ApplyChanges();

					applied = true;
				}
			}
			else
			{
				// Resolution must be listed in the graphics device
				foreach( DisplayMode mode in
						 GraphicsAdapter.DefaultAdapter.SupportedDisplayModes )
				{
					if( width == mode.Width && height == mode.Height )
					{
						graphics.PreferredBackBufferWidth = width;
						graphics.PreferredBackBufferHeight = height;
						graphics.IsFullScreen = true;
						graphics.ApplyChanges();

						applied = true;
						break;
					}
				}
			}

			// Something wrong - try again
			if( applied == false )
			{
				// Fallback when the requested size is not accepted: applied with the device's
				// current preferred size.
				graphics.IsFullScreen = fullScreen;
				graphics.ApplyChanges();
			}

			// Get the safe area (monitor's overscan issue)
			titleSafeArea = graphics.GraphicsDevice.Viewport.TitleSafeArea;

			safeAreaSameAsBounds =
				titleSafeArea == graphics.GraphicsDevice.Viewport.Bounds? true : false;

			// Inform graphicsDevice about new viewport, update matrix.
			RefreshViewport();
			refreshMatrix = true;
		}
		public static Vector2 ViewToVirtScreen( float x, float y )
		{
            // View coordinates have the origin at the screen centre with y pointing up.
            return new Vector2( x + virtualWidthOver2, virtualHeightOver2 - y );
		}
		public static Vector2 RealScreenToView( int x, int y )
		{
			var coord = RealScreenToVirtScreen( x, y );

			coord.X -= virtualWidthOver2;
            coord.Y = virtualHeightOver2 - coord.Y;

			return coord;
		}
		public static Vector2 RealScreenToVirtScreen( int x, int y )
		{
			// Removes the letterbox offset and scales to virtual pixels, so touches in the bars
			// map outside 0..virtual size.
			return new Vector2( (float)( (x - viewport.X)*virtualWidth )/(float)viewport.Width,
								(float)( (y - viewport.Y)*virtualHeight )/(float)viewport.Height );
		}
		private static void RefreshScaleMatrix()
		{
			if( refreshMatrix == false )
				return;

			scaleMatrix = Matrix.CreateScale( (float)viewport.Width / (float)virtualWidth,
											  (float)viewport.Height / (float) virtualHeight, 1f );
			scaleMatrixInv = Matrix.Invert( scaleMatrix );
			refreshMatrix = false;
		}
		private static void RefreshViewport()
		{
			// Either smaller or same width/height as bounds area
			width = graphics.PreferredBackBufferWidth;
			height = graphics.PreferredBackBufferHeight;

			int newWidth = (int)( width + interpolationFactor*(titleSafeArea.Width - width) );
			int newHeight = (int)( height + interpolationFactor*(titleSafeArea.Height - height) );

			int scaledWidth = newWidth;
			// Fit the width first; rounding keeps the aspect ratio. For example, 800 wide at 5:3
			// gives a height of 480.
			int scaledHeight = (int)( scaledWidth/virtualAspectRatio + 0.5f );

		    // Too tall for the area, so fit the height instead and letterbox left and right.
		    if( scaledHeight > newHeight )
		    {
		        scaledHeight = newHeight;
		        scaledWidth = (int)( scaledHeight*virtualAspectRatio + 0.5f );
		    }

		    viewport = new Viewport();
		    refreshMatrix = true;
		    // Centres the viewport, leaving black bars on either side.
		    viewport.X = ( width - scaledWidth )/2;
		    viewport.Y = ( height - scaledHeight )/2;
		    viewport.Width = scaledWidth;
		    viewport.Height = scaledHeight;
		    viewport.MinDepth = 0f;
			viewport.MaxDepth = 1f;
		}
		public static void PrepareDraw()
		{
			// Clears the full back buffer so the bars are black before drawing is limited to the
			// viewport.
			graphics.GraphicsDevice.Viewport = new Viewport( 0, 0, width, height );
			graphics.GraphicsDevice.Clear( Color.Black );

		    RefreshViewport();
		    graphics.GraphicsDevice.Viewport = viewport;
		}

		private static GraphicsDeviceManager graphics;
		private static Matrix scaleMatrix;
		private static Matrix scaleMatrixInv;
		private static bool refreshMatrix;
		private static int width, height;
		private static int virtualWidth, virtualHeight;
		private static int virtualWidthOver2, virtualHeightOver2;
		private static float virtualAspectRatio;
		private static bool fullScreen;
		private static Viewport viewport;
		private static Rectangle titleSafeArea;
		private static float interpolationFactor;
		private static bool safeAreaSameAsBounds;
	}
}
