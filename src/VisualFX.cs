/*
 * Runs pooled particle effects. Each instance sits in a slot of instDataArray, and the slot index
 * that AddInstance returns is the handle that TerminateInstance, GetValidInstance and the setters
 * take. An instance copies a prototype from the static table, emits particles while its duration
 * lasts, and then stays until its last particle dies, when Update empties its slot. Empty slots
 * are null, and AddInstance, RemInstance and TerminateAllInstances keep firstFreeIdx and
 * numValidInstances in step with them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Domino
{
	internal sealed class VisualFX
	{
		public int NumValidInstances { get { return numValidInstances; } }

		public VisualFX()
		{
			// The increment of 4 is also the number of trailing empty slots RemInstance waits for
			// before it shrinks the array.
			instDataArray = new ArrayR<FxInst>( initialCapacity: 0, increment: 4 );
			numValidInstances = 0;
			firstFreeIdx = 0;
		}

		/// <summary>
		/// Fills the lowest empty slot, or appends when none is free, then moves firstFreeIdx
		/// forward to the next null slot or to Count. With slots [A, null, B, null] and
		/// firstFreeIdx 1, the instance goes to slot 1, slot 2 is skipped and firstFreeIdx ends at
		/// 3.
		/// </summary>
		public int AddInstance( ID fxSpecieID,
								float x, float y,
								float areaDim, float rad, float particleLifeSpan,
								ParticleMotion particlesMotion,
								float duration,
								float emissionAng, float emissionRate )
		{
			var fxInst = new FxInst( firstFreeIdx, fxSpecieID, x, y,
									 areaDim, rad, particleLifeSpan, particlesMotion,
									 duration, emissionAng, emissionRate );

			numValidInstances++;
			
			if( firstFreeIdx == instDataArray.Count )
			{
				instDataArray.Add( fxInst );
				firstFreeIdx++;
			}
			else
			{
				instDataArray[firstFreeIdx] = fxInst;

				firstFreeIdx++;
				while( firstFreeIdx < instDataArray.Count )
				{
					if( instDataArray[firstFreeIdx] == null )
						break;
					
					firstFreeIdx++;
				}
			}

			return fxInst.Idx;
		}

		/// <summary>
		/// Immediate removal drops the instance and its live particles at once. Otherwise its
		/// duration is zeroed, so it stops emitting and Update removes it after its remaining
		/// particles expire.
		/// </summary>
		public void TerminateInstance( int instIdx, bool immediate )
		{
			if( GetValidInstance(instIdx) == null )
				return;

			if( immediate )
				RemInstance( instIdx );
			else
				instDataArray[instIdx].Terminate();
		}

		/// <summary>
		/// The immediate branch clears every slot and resets both counters without going through
		/// RemInstance, then resizes the array down to one increment.
		/// </summary>
		public void TerminateAllInstances( bool immediate )
		{
			if( immediate )
			{
				for( int i = instDataArray.Count - 1; i >= 0; i-- )
				{
					if( instDataArray[i] == null )
						continue;

					instDataArray[i] = null;
				}

				firstFreeIdx = 0;
				numValidInstances = 0;
				instDataArray.Resize( instDataArray.Increment );
			}
			else
			{
				for( int i = instDataArray.Count - 1; i >= 0; i-- )
				{
					if( instDataArray[i] == null )
						continue;

					instDataArray[i].Terminate();
				}
			}
		}

		/// <summary>
		/// Lowers firstFreeIdx if this slot is now the lowest free one. It then counts nulls at the
		/// end of the array and shrinks only when there are at least Increment of them, so single
		/// removals don't resize each time: Count 10 with slots 5 to 9 empty shrinks to 5.
		/// </summary>
		private void RemInstance( int instIdx )
		{
			instDataArray[instIdx] = null;
			
			numValidInstances--;
			
			if( firstFreeIdx > instIdx )
				firstFreeIdx = instIdx;

			int numTrailingNullElem = 0;

			for( int i = instDataArray.Count - 1; i >= 0; i-- )
			{
				if( instDataArray[i] != null )
					break;
				
				numTrailingNullElem++;
			}
				
			if( numTrailingNullElem >= instDataArray.Increment )
				instDataArray.Resize( instDataArray.Count - numTrailingNullElem );
		}

		public FxInst GetValidInstance( int instIdx )
		{
			if( instIdx >= instDataArray.Count || instDataArray[instIdx] == null )
				return null;
			
			return instDataArray[instIdx];
		}

		public IEnumerable<int> GetValidInstancesIdx()
		{
			for( int i = 0; i < instDataArray.Count; i++ )
			{
				if( instDataArray[i] == null )
					continue;
				
				yield return i;
			}
		}

		public void SetDestination( int instIdx, float x, float y, float animTime ) 
		{
			var inst = GetValidInstance( instIdx );

			if( inst != null )
				inst.SetDestination( x, y, animTime );
		}

		public void SetDynamicFactor( int instIdx, float dynFactor )
		{
			var inst = GetValidInstance( instIdx );

			if( inst != null )
				inst.SetNewDynamicFactor( dynFactor );
		}

		/// <summary>
		/// Removing inside the loop works because RemInstance only nulls slot i and may trim empty
		/// slots at the end, and Count is read again on each pass. The emission factor is fixed at
		/// 1 here.
		/// </summary>
		public void Update( float dt )
		{
			for( int i = 0; i < instDataArray.Count; i++ )
			{
				var inst = instDataArray[i];
				
				if( inst == null )
					continue;

				if( inst.Update(dt, 1f) == false )
					RemInstance( i );
			}
		}

		/// <summary>
		/// Higher slots are submitted first, so when the batch draws in submission order, lower
		/// slots end up on top.
		/// </summary>
		public void Draw( IGraphicsAccess ga )
		{
			var tex = AssetsLibrary.GetTexture( AssetsLibrary.Textures.VisualEffects );
			
			for( int i = instDataArray.Count - 1; i >= 0; i-- )
			{
				var inst = instDataArray[i];
				
				if( inst == null )
					continue;

				inst.Draw( ga, tex );
			}
		}

		//*****************************************************************************
		private sealed class FxSpecie
		{
			public ID ID;
			public Rectangle UV;
			/// <summary>
			/// Half the sprite size is the draw origin, which centres the sprite, and its inverse
			/// turns a particle radius into a scale: with uvDim 64, a radius of 30 draws at 30/32 =
			/// 0.9375.
			/// </summary>
			public float UVDimOver2;
			public float UVDimOver2Inv;

			public float EjectionSpread;
			public float LifeSpanMin;
			public float LifeSpanMax;
			public float VelMin;
			public float VelMax;
			public float RadialAccelMin;
			public float RadialAccelMax;
			public float TangAccelMin;
			public float TangAccelMax;
			public float RadStart;
			public float RadEnd;
			public float RadVar;
			public float SpinStart;
			public float SpinEnd;
			public float SpinVar;
			public Vector4 ColorOne;
			public Vector4 ColorTwo;
			public float ColorVar;

			public FxSpecie( ID id, int uMin, int vMin, int uvDim ) 
			{
				this.ID = id;

				UV = new Rectangle( uMin, vMin, uvDim, uvDim );
				UVDimOver2 = uvDim * 0.5f;
				UVDimOver2Inv = 1f/UVDimOver2;
			}

			/// <summary>
			/// Every field is a value type, so the shallow copy shares nothing with the prototype.
			/// </summary>
			public FxSpecie Clone()
			{
				return (FxSpecie) MemberwiseClone();
			}
		}

		public sealed class FxInst
		{
			public int Idx { get { return idx; } }
			public ID SpecieID { get { return fxSpecie.ID; } }
			public float EmissionRate { get { return emissionRate; } }
			public int NumParticles { get { return particles.Count; } }
			public Vector2 Pos { get { return pos; } }
			public bool ReachedDest { get { return animAng <= 0f; } }
			public bool IsEnding { get { return duration <= 0f; } }

			public FxInst( int idx, ID fxSpecieID, float x, float y,
						   float areaDim, float radStart, float particlesLifeSpan,
						   ParticleMotion particlesMotion,
						   float duration, float emissionAng, float emissionRate )
			{
				this.idx = idx;
				fxSpecie = VisualFX.prototypes[(int)fxSpecieID].Clone();
				
				pos = new Vector2( x, y );
				// Area for newly spawned particles
				areaDimOver2 = areaDim * 0.5f;
				// Used by large fx (like explosions) to scale
				// start/end size curve of particles
				radScale = radStart / fxSpecie.RadStart;
				// Stretches the random lifespans to the requested value: asking for 1.6 from a
				// species with LifeSpanMax 0.8 gives a factor of 2, and 0 or less keeps the
				// species' own range.
				particlesLifeSpanScale = particlesLifeSpan > 0f? particlesLifeSpan / fxSpecie.LifeSpanMax : 1f;
				this.particlesMotion = particlesMotion;
				this.duration = duration;
				this.emissionAng = emissionAng;
				this.emissionRate = emissionRate;
				emissionFraction = 0f;

				dynamicFactor = 1f;
				particles = new LinkedList<Particle>();
			}

			public void SetNewPosition( float x, float y )
			{
				pos.X = x;
				pos.Y = y;
			}

			/// <summary>
			/// A positive animTime starts an eased move: animAng runs from π down to 0 at
			/// π/animTime per second, and Update blends with (1 + cos)/2, which goes from 0 to 1
			/// slowly at both ends. Otherwise the instance jumps at once and ReachedDest is already
			/// true.
			/// </summary>
			public void SetDestination( float x, float y, float animTime )
			{
				if( animTime > 0f )
				{
					start = pos;
					dest = new Vector2( x, y );
					animAng = MathHelper.Pi;
					animSpeed = animAng/ animTime;
				}
				else
				{
					pos = new Vector2( x, y );
					animAng = 0f;
				}
			}

			public void SetNewDynamicFactor( float dynFactor )
			{
				dynamicFactor = dynFactor;
			}

			public void Terminate()
			{
				duration = 0f;
			}

			private void SpawnNewParticles( float dt, float factorEmit )
			{
				// Carries the fractional remainder across frames: at 30 particles per second and
				// dt 1/60, the first call emits none and keeps 0.5, and the second reaches 1.0 and
				// emits one.
				float crtEmit = emissionFraction + emissionRate*factorEmit*dt;
				int numToEmit = (int) crtEmit;

				emissionFraction = crtEmit - numToEmit;

				while( numToEmit > 0 )
				{
					numToEmit--;

					float particleLifeSpan = particlesLifeSpanScale *
											 Useful.RandomFloat( fxSpecie.LifeSpanMin, fxSpecie.LifeSpanMax );
					// The particle grows from scale 0 to 1 over a tenth of its life divided by
					// dynamicFactor: with factor 1 and lifespan 0.8, scaleDelta is 12.5, so it
					// reaches full size after 0.08 s. The lifespan is then replaced by its
					// reciprocal so the deltas below reach their end values exactly at death.
					var p = new Particle( particleLifeSpan, dynamicFactor*10f );
					particleLifeSpan = 1f/particleLifeSpan;
					
					Vector2 emissionPos = particlesMotion == ParticleMotion.Leave?
										  pos : Vector2.Zero;
					p.Pos = emissionPos +
							new Vector2( Useful.RandomFloat(-areaDimOver2, areaDimOver2),
										 Useful.RandomFloat(-areaDimOver2, areaDimOver2) );

					// The angle is uniform within half the spread on either side of emissionAng; a
					// spread of 90 gives emissionAng ± 45 degrees.
					float angle = emissionAng + fxSpecie.EjectionSpread/2f -
								  Useful.RandomFloat( 0f, fxSpecie.EjectionSpread );
					p.Vel = dynamicFactor *
							Useful.RandomFloat( fxSpecie.VelMin, fxSpecie.VelMax ) *
							Useful.NormFromAngleDeg( angle );

					p.RadialAccel = dynamicFactor *
									Useful.RandomFloat( fxSpecie.RadialAccelMin, fxSpecie.RadialAccelMax );
					p.TangAccel = dynamicFactor *
								  Useful.RandomFloat( fxSpecie.TangAccelMin, fxSpecie.TangAccelMax );

					float radStart = fxSpecie.RadStart*radScale;
					float radEnd = fxSpecie.RadEnd*radScale;
					// The start radius is drawn from the first RadVar fraction of the way toward
					// radEnd (30 to 27 for the built-in species at scale 1), and RadDelta brings
					// it to radEnd at death. Spin below follows the same scheme from both of its
					// ends.
					p.Rad = Useful.RandomFloat( radStart, radStart + fxSpecie.RadVar*(radEnd - radStart) );
					p.RadDelta = (radEnd - p.Rad)*particleLifeSpan;

					p.Spin = Useful.RandomFloat( fxSpecie.SpinStart, fxSpecie.SpinStart +
												 fxSpecie.SpinVar*(fxSpecie.SpinEnd - fxSpecie.SpinStart) );

					float spinEnd = Useful.RandomFloat( fxSpecie.SpinEnd, fxSpecie.SpinEnd + 
													fxSpecie.SpinVar*(fxSpecie.SpinStart - fxSpecie.SpinEnd) );
					p.SpinDelta = (spinEnd - p.Spin)*particleLifeSpan;

					float colorMix = Useful.RandomFloat( 0f, fxSpecie.ColorVar );
					p.VColor = fxSpecie.ColorOne + colorMix*(fxSpecie.ColorTwo - fxSpecie.ColorOne);
					// Every channel, alpha included, falls linearly to zero over the lifespan, so
					// each particle fades out.
					p.VColorDelta = -p.VColor*particleLifeSpan;

					particles.AddLast( p );
				}
			}

			/// <summary>
			/// Returns false only after duration has run out and no particles remain, which tells
			/// VisualFX.Update to free the slot. The next node is read before a dead one is removed
			/// from the list.
			/// </summary>
			public bool Update( float dt, float factorEmit )
			{
				if( animAng > 0f )
				{
					animAng -= animSpeed*dt;

					if( animAng <= 0f )
					{
						pos = dest;
					}
					else
					{
						float animFactor = (float)( (1.0 + Math.Cos(animAng) )*0.5 );
						pos = start + animFactor*(dest - start);
					}
				}

				var node = particles.First;

				while( node != null )
				{
					var p = node.Value;

					if( p.Update( dt ) == true )
					{
						node = node.Next;
					}
					else
					{
						var deadNode = node;
						node = node.Next;

						particles.Remove( deadNode );
					}
				}

				duration -= dt;

				if( duration > 0f )
					SpawnNewParticles( dt, factorEmit );
				else if( particles.Count == 0 )
					return false;

				return true;
			}

			public void Draw( IGraphicsAccess ga, Texture2D tex )
			{
				var uv = fxSpecie.UV;
				float uvDimOver2Inv = fxSpecie.UVDimOver2Inv;
				var o = new Vector2( fxSpecie.UVDimOver2, fxSpecie.UVDimOver2 );
				// Keep particles are stored relative to the instance and drawn around its current
				// position, so they follow it. Leave particles were spawned at the world position
				// and stay where they were emitted.
				Vector2 emissionPos = particlesMotion == ParticleMotion.Keep? pos : Vector2.Zero;
				
				foreach( var p in particles )
				{
					ga.SpriteBatch.Draw( tex,
										 emissionPos + p.Pos,
										 uv,
										 p.GetColor(),
										 MathHelper.ToRadians(p.Spin),
										 o,
										 p.RadScaled*uvDimOver2Inv,
										 SpriteEffects.None,
										 layerDepth: 0f );
				}
			}

			//*************************************************************************
			private sealed class Particle
			{
				public Vector2 Pos;
				public Vector2 Vel;
				public float RadialAccel, TangAccel;
				public float Rad;
				public float RadDelta;
				public float Spin;
				public float SpinDelta;
				public Vector4 VColor;
				public Vector4 VColorDelta;

				private float lifeSpan;
				private float scale;
				private float scaleDelta;

				public float RadScaled { get { return Rad*scale; } }

				public Particle( float lifeSpan, float toFullScale ) 
				{
					this.lifeSpan = lifeSpan;
					scale = 0f;
					scaleDelta = 1f*toFullScale/lifeSpan;
					Pos = Vector2.Zero;
				}

				public bool Update( float dt )
				{
					lifeSpan -= dt;

					if( lifeSpan <= 0f )
						return false;

					if( scale < 1f )
					{
						scale += scaleDelta*dt;
						if( scale > 1f )scale = 1f;
					}

					// A zero velocity has no direction, so it takes no acceleration.
					Vector2 radVec = Vel == Vector2.Zero? Vector2.Zero : Vector2.Normalize( Vel );
					Vector2 tangVec = new Vector2( -radVec.Y, radVec.X );
					radVec *= RadialAccel;
					tangVec *= TangAccel;

					// Radial acceleration acts along the velocity, so the negative built-in values
					// slow particles down, and tangential acceleration bends the path. Motion is
					// scaled by the growth scale, so a particle barely moves until it has grown.
					Vel += (radVec + tangVec)*dt;
					Pos += Vel*scale*dt;
					Rad += RadDelta*dt;
					Spin += SpinDelta*dt;
					VColor += VColorDelta*dt;

					return true;
				}

				public Color GetColor()
				{
					return new Color( VColor );
				}
			}

			//*************************************************************************
			private int idx;
			private FxSpecie fxSpecie;
			private Vector2 pos;
			private Vector2 start;
			private Vector2 dest;
			private float animAng;
			private float animSpeed;
			private float areaDimOver2;
			private float radScale;
			private float particlesLifeSpanScale;
			private ParticleMotion particlesMotion;
			private float duration;
			private float emissionAng;
			private float emissionRate;
			private float emissionFraction;
			private float dynamicFactor;
			private LinkedList<Particle> particles;
	 	}

		//*****************************************************************************
		public enum ID { Stars, StarsCyan, Num }

		public enum ParticleMotion { Keep, Leave }

		//*****************************************************************************
		private static FxSpecie[] prototypes;

		private ArrayR<FxInst> instDataArray;
		private int numValidInstances;
		/// <summary>
		/// Index of the lowest null slot, or Count when every slot is filled.
		/// </summary>
		private int firstFreeIdx;

		//*****************************************************************************
		static VisualFX()
		{
			// The trailing Num member of ID gives the table size, and each species is stored at
			// its own ID value.
			prototypes = new FxSpecie[(int) ID.Num];

			var specie = new FxSpecie( ID.Stars, 0, 0, 64 );
			specie.EjectionSpread = 90f;
			specie.LifeSpanMin = 0.6f;
			specie.LifeSpanMax = 0.8f;
			specie.VelMin = 200f;
			specie.VelMax = 400f;
			specie.RadialAccelMin = -80f;
			specie.RadialAccelMax = -50f;
			specie.TangAccelMin = -30f;
			specie.TangAccelMax = 30f;
			specie.RadStart = 30f;
			specie.RadEnd = 20f;
			specie.RadVar = 0.3f;
			specie.SpinStart = 180f;
			specie.SpinEnd = 30f;
			specie.SpinVar = 0.2f;
			specie.ColorOne = new Vector4( 0.6f, 0.1f, 1f, 1f );
			specie.ColorTwo = new Vector4( 1f, 0.5f, 0f, 1f );
			specie.ColorVar = 1f;

			prototypes[(int) specie.ID] = specie;

			specie = new FxSpecie( ID.StarsCyan, 64, 0, 64 );
			specie.EjectionSpread = 90f;
			specie.LifeSpanMin = 0.6f;
			specie.LifeSpanMax = 0.8f;
			specie.VelMin = 200f;
			specie.VelMax = 400f;
			specie.RadialAccelMin = -80f;
			specie.RadialAccelMax = -50f;
			specie.TangAccelMin = -30f;
			specie.TangAccelMax = 30f;
			specie.RadStart = 30f;
			specie.RadEnd = 20f;
			specie.RadVar = 0.3f;
			specie.SpinStart = 180f;
			specie.SpinEnd = 30f;
			specie.SpinVar = 0.2f;
			specie.ColorOne = Vector4.One;
			specie.ColorTwo = specie.ColorOne;
			// Stars mixes anywhere between its two colours; StarsCyan is plain white, with
			// ColorVar 0 fixing the mix.
			specie.ColorVar = 0f;

			prototypes[(int) specie.ID] = specie;
		}
	}
}
