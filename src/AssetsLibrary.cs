using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;

namespace Domino {
    /// <summary>
    /// Every asset array is indexed by its enum's integer value and sized by that enum's Num.
    /// LoadContent must run before any getter, because the arrays stay null until then.
    /// </summary>
    internal static class AssetsLibrary {
        #region Definitions
        /// <summary>
        ///     Types of models we have as .OBJ
        /// </summary>
        public enum ObjModels {
            Num
        }


        /// <summary>
        ///     Types of models we have as .FBX
        /// </summary>
        public enum FbxModels {
            Placeholder,
            Tile0_0, Tile0_1, Tile0_2, Tile0_3, Tile0_4, Tile0_5, Tile0_6, Tile1_1, Tile1_2, Tile1_3, Tile1_4,
            Tile1_5, Tile1_6, Tile2_2, Tile2_3, Tile2_4, Tile2_5, Tile2_6, Tile3_3, Tile3_4, Tile3_5, Tile3_6,
            Tile4_4, Tile4_5, Tile4_6, Tile5_5, Tile5_6, Tile6_6,
            /// <summary>
            /// Num must stay last, since it is used as the member count. Each member's name is used
            /// unchanged as its content asset name, so renaming a member means renaming the asset
            /// too.
            /// </summary>
            Num
        }


        /// <summary>
        ///     Types of textures we have
        /// </summary>
        public enum Textures {
            Blank,
            TileHighlight,
            PlayersItf,
            PlayerHighlight,
            VisualEffects,
            Background,
            LobbyBackground,
            DominoRules,
            DominoRules1,
            DominoControls,
            DominoScoring,
            DominoCredits,
            MenuButtons,
            ViewportBorder,
            SummaryPanel,
            Gradient,
            Chat_Able,
            Chat_Mute,
            Chat_Ready,
            Chat_Talking,
            Cat,
            xboxControllerButtonX,
            xboxControllerButtonY,
            /// <summary>
            /// Num must stay last, since it is used as the texture count. Each name above must
            /// match an asset under "Textures".
            /// </summary>
            Num
        }


        /// <summary>
        ///     Types of effects we have
        /// </summary>
        public enum Effects {
            Placeholder,
            /// <summary>
            /// Num must stay last. LoadContent fills only slot 0, so any member added before Num is
            /// left null.
            /// </summary>
            Num
        }


        /// <summary>
        ///     Types of sounds we have
        /// </summary>
        public enum SFX {
            Placeholder,
            ButtonHighlight, ButtonPress, DealTile, SelectTile, LiftTile, UnliftTile, PlayTile,
            PlaceTile, SelectOpenEnd, NormalScore, BigScore,
            BiggerScore, ScoreWhoosh, SkipPlayer, WinText, WinCount,
            /// <summary>
            /// Num must stay last. Placeholder must stay a loadable asset, because any sound that
            /// fails to load falls back to it.
            /// </summary>
            WinSummary1, WinSummary2, WinSummary3, WinSummary4, WinSummary5, WinSummary6, Num
        }


        /// <summary>
        ///     Types of songs we have
        /// </summary>
        public enum Songs {
            Placeholder,
            Num
        }
        #endregion
        #region Container


        /// <summary>
        ///     A model parsed from an .OBJ file, holding the vertex buffer (ready for rendering)
        ///     and the index buffer.
        /// </summary>
        public sealed class ObjVB : IDisposable {
            #region Constants & Definitions


            /// <summary>
            /// One distinct combination of point, normal and uv indices. Each distinct combination
            /// becomes one GPU vertex.
            /// </summary>
            private struct VertexDef {
                public int PointIdx;
                public int NormalIdx;
                public int UVIdx;


                public VertexDef(int pointIdx, int normalIdx, int uvIdx) {
                    PointIdx = pointIdx;
                    NormalIdx = normalIdx;
                    UVIdx = uvIdx;
                }


                public override string ToString() {
                    return string.Format("{0}/{1}/{2}", PointIdx, NormalIdx, UVIdx);
                }
            }

            /// <summary>
            /// Up to four corners of a face, as indices into the built vertex array. V4Idx is -1
            /// for a triangle, and that marks that no second triangle is emitted.
            /// </summary>
            private struct PolyDef {
                public int V1Idx;
                public int V2Idx;
                public int V3Idx;
                public int V4Idx;


                public PolyDef(int i1, int i2, int i3) {
                    V1Idx = i1;
                    V2Idx = i2;
                    V3Idx = i3;
                    V4Idx = -1;
                }


                public PolyDef(int i1, int i2, int i3, int i4) {
                    V1Idx = i1;
                    V2Idx = i2;
                    V3Idx = i3;
                    V4Idx = i4;
                }
            }

            public const float DefaultScaleFactor = 10.0f;
            private static readonly char[] SeparatorSpace = new[] { ' ' };
            private static readonly char[] SeparatorSlash = new[] { '/' };
            #endregion
            #region Fields


            private string filePath;
            private int numVertices;
            private int numIndices;
            private int numPrimitives;
            private float scale;
            private VertexBuffer vb;
            private IndexBuffer ib;
            #endregion
            #region Properties


            public string FilePath {
                get { return filePath; }
            }

            public int NumVertices {
                get { return numVertices; }
            }

            public int NumIndices {
                get { return numIndices; }
            }

            public int NumPrimitives {
                get { return numPrimitives; }
            }

            public float Scale {
                get { return scale; }
            }

            public VertexBuffer Vb {
                get { return vb; }
            }

            public IndexBuffer Ib {
                get { return ib; }
            }
            #endregion
            #region Gets/Sets


            /// <summary>
            ///     Simple .OBJ loader that constructs a valid vertex buffer and an index
            ///     buffer. It supports .OBJs composed of tris or quads, since my 3DStudioMax
            ///     2009 won't export 'pure tris'.
            /// </summary>
            /// <param name="graphicsDevice">The graphics device to use</param>
            /// <param name="filePath">The path to the .OBJ file including the extension</param>
            /// <param name="scale">The scale factor to apply to the vertices</param>
            public ObjVB(GraphicsDevice graphicsDevice, string filePath, float scale) {
                this.filePath = filePath;
                this.scale = scale;
                string line;
                // Faces may have at most four corners. A fifth corner would write past the end of
                // this array.
                var polyIdcs = new int[4]; // holds up to 4 indices of tris or quad corners so we can determine winding order - will always be overwritten when reading .OBJ
                var vertices = new ArrayR<Vector3>(0, 128);
                var normals = new ArrayR<Vector3>(0, 256);
                var uvs = new ArrayR<Vector2>(0, 256);
                var verticesList = new ArrayR<VertexDef>(0, 256);
                var indicesList = new ArrayR<PolyDef>(0, 128);

                //This will hold vertices coordinates+uvcoordinates+normal coordinates 
                //as string which will be used as the key to find if there was already a 
                //record for this Index data set. Here the string is used only as an 
                //alternative for generating a unique hashvalue.
                var dataSetCache = new Dictionary<string, int>();
                numIndices = 0;
                // Lines are split on single spaces only, so tab-separated tokens are not
                // recognised.
                using TextReader tr = new StreamReader(filePath);
                while ((line = tr.ReadLine()) != null) {
                    string[] objLineData = line.Split(SeparatorSpace);
                    string lineType = objLineData[0];
                    if (lineType == "v") {
                        //This is a vertex co-ordinate (point cloud)
                        //Obj format: v [Tab space] x [Tab space] y [Tab space ] z
                        //Invert y and z as .obj has 'z' up and we have 'y' up
                        //get float values of text for each part
                        var val = new Vector3();
                        Useful.TryParseFloat(objLineData[1], out val.X);
                        // Y and Z are read swapped, so an OBJ point (1, 2, 3) is stored as (1, 3,
                        // 2) before scaling. With the default scale of 10 it becomes (10, 30, 20).
                        Useful.TryParseFloat(objLineData[2], out val.Z);
                        Useful.TryParseFloat(objLineData[3], out val.Y);

                        //apply scalefactor to the point cloud
                        val *= scale;
                        vertices.Add(val);
                    }
                    else if (lineType == "vt") {
                        //This is an UVcoords line
                        //Obj format: vt [Tab space] x [Tab space] y [optional z, we don't want it]
                        var uv = new Vector2();
                        Useful.TryParseFloat(objLineData[1], out uv.X);
                        Useful.TryParseFloat(objLineData[2], out uv.Y);

                        //Please note the Y is flipped because .obj has the UV origin "bottom left", we have "top left"
                        uv.Y = 1 - uv.Y;
                        uvs.Add(uv);
                    }
                    else if (lineType == "vn") {
                        //This is a vertex normal line (optional)
                        //Obj format: vn [Tab space] x [Tab space] y [Tab space] z
                        //Invert y and z as .obj has 'z' up and we have 'y' up
                        //get float values of text for each part
                        var norm = new Vector3();
                        Useful.TryParseFloat(objLineData[1], out norm.X);
                        // Normals get the same Y/Z swap as points, but no scale, so they keep
                        // their length.
                        Useful.TryParseFloat(objLineData[2], out norm.Z);
                        Useful.TryParseFloat(objLineData[3], out norm.Y);

                        normals.Add(norm);
                    }
                    else if (lineType == "f") {
                        //A face is specified in the object file like this:
                        //Obj Format: f [TAB] v1/vt1/vn1 [TAB] v2/vt2/vn2 [TAB] and either vertex triplets as 
                        // defined above for quads, or three in total for tris.
                        //Where v# is the point/coordinate index,  vt#/vn# is the texture (uv) and/or the normal coord index.
                        //So for a tris it looks like: f v1/vt1/vn1 v2/vt2/v2n v3/vt3/vn3
                        //or for a quad it would be:   f v1/vt1/vn1 v2/vt2/v2n v3/vt3/vn3 v4/vt4/v4n

                        //Save face count here, is either 4 or 5 depending if we hit a tris or a quad
                        int faceCount = objLineData.Length;

                        //We start at 1 because objLineData[0] is the linetype "f"
                        for (int i = 1; i < faceCount; i++) {
                            //This will split for example 'f 2/4/3' into '2', '4' and '3' leaving out the '/'
                            string[] vertexData = objLineData[i].Split(SeparatorSlash);

                            //Parse the point, uv and normal indices
                            int vertexIndex;
                            int.TryParse(vertexData[0], out vertexIndex);

                            int uvIndex;
                            // Every face corner must carry all three of v/vt/vn. A corner such as
                            // "1//2" or "1" leaves the index at 0, which becomes -1 after the
                            // subtraction below.
                            int.TryParse(vertexData[1], out uvIndex);

                            int normalIndex;
                            int.TryParse(vertexData[2], out normalIndex);


                            //subtract one from any index because obj indices start at 1 and our arrays are 0
                            var vertexDef = new VertexDef(vertexIndex - 1, normalIndex - 1, uvIndex - 1);
                            string vertexDefKey = vertexDef.ToString();

                            //if this face vertices datasets does not already exist,
                            //add it to vertexlists and the cache
                            int index;
                            // Corners that repeat an earlier combination reuse its vertex index,
                            // so shared corners are stored once in the vertex buffer.
                            if (!dataSetCache.TryGetValue(vertexDefKey, out index)) {
                                index = verticesList.Count;
                                verticesList.Add(vertexDef);
                                dataSetCache.Add(vertexDefKey, index);
                            }
                            polyIdcs[i - 1] = index;
                        }

                        //Save the [triangle] absolute vertex indices into indicesList
                        if (faceCount == 4) {
                            // Corners are stored as 0, 2, 1, which reverses the OBJ corner order.
                            // This reverses the winding that XNA's default culling judges front
                            // faces by.
                            indicesList.Add(new PolyDef(polyIdcs[0], polyIdcs[2], polyIdcs[1]));
                            numIndices += 3;
                        }
                        else {
                            //This is a quad, so I declare it two tris.
                            indicesList.Add(new PolyDef(polyIdcs[0], polyIdcs[2], polyIdcs[1], polyIdcs[3]));
                            // numIndices counts index slots, not faces. One triangle plus one quad
                            // gives 3 + 6 = 9.
                            numIndices += 6;
                        }
                    }
                }
                tr.Close();

                //Build the vertex data from the collected vertex definitions
                numVertices = verticesList.Count;
                var d = new VertexPositionNormalTexture[numVertices];
                for (int i = numVertices - 1; i >= 0; i--) {
                    VertexDef vertexDef = verticesList[i];
                    // Every index read from the faces must fall inside the v, vn and vt lists
                    // collected above. Otherwise the lookup fails with an out-of-range error.
                    d[i] = new VertexPositionNormalTexture(vertices[vertexDef.PointIdx],
                                                           normals[vertexDef.NormalIdx], uvs[vertexDef.UVIdx]);
                }

                //Create & dump a Vertex Buffer
                vb = new VertexBuffer(graphicsDevice, typeof(VertexPositionNormalTexture), numVertices,
                                      BufferUsage.WriteOnly);
                vb.SetData(d);

                //Flatten the polygon definitions into a plain index array, splitting quads into two tris
                var iArray = new ushort[numIndices];
                int numPolys = indicesList.Count;
                // This stays 0, so the indices go in exactly as collected.
                int offsetRAArray = 0;
                int offsetArrayIdc = 0;
                for (int i = 0; i < numPolys; i++) {
                    iArray[offsetArrayIdc] = (ushort)(indicesList[i].V1Idx + offsetRAArray);
                    iArray[offsetArrayIdc + 1] = (ushort)(indicesList[i].V2Idx + offsetRAArray);
                    iArray[offsetArrayIdc + 2] = (ushort)(indicesList[i].V3Idx + offsetRAArray);
                    offsetArrayIdc += 3;
                    if (indicesList[i].V4Idx >= 0) {
                        iArray[offsetArrayIdc] = (ushort)(indicesList[i].V1Idx + offsetRAArray);
                        iArray[offsetArrayIdc + 1] = (ushort)(indicesList[i].V4Idx + offsetRAArray);
                        // This is the second half of a quad, built from corners 0, 3 and 2 in the
                        // file's order.
                        iArray[offsetArrayIdc + 2] = (ushort)(indicesList[i].V2Idx + offsetRAArray);
                        offsetArrayIdc += 3;
                    }
                }

                //Create & dump an Index Buffer
                ib = new IndexBuffer(graphicsDevice, typeof(ushort), numIndices, BufferUsage.WriteOnly);
                ib.SetData(iArray);
                // Each triangle uses three indices. The nine indices from the example above give 3
                // primitives.
                numPrimitives = numIndices / 3;
            }


            /// <summary>
            ///     Simple .OBJ loader that constructs a valid vertex buffer and an index
            ///     buffer. It supports .OBJs composed of tris or quads. Uses default scalefactor.
            /// </summary>
            /// <param name="graphicsDevice">The graphics device to use</param>
            /// <param name="filePath">The path to the .OBJ file including the extension</param>
            public ObjVB(GraphicsDevice graphicsDevice, string filePath) : this(graphicsDevice, filePath,
                                                                                DefaultScaleFactor) {
            }
            #endregion
            #region Methods


            /// <summary>
            /// Calling this twice is harmless, because each buffer is cleared to null after it is
            /// disposed.
            /// </summary>
            public void Dispose() {
                if (vb != null) {
                    vb.Dispose();
                    vb = null;
                }
                if (ib != null) {
                    ib.Dispose();
                    ib = null;
                }
            }
            #endregion
        }
        #endregion
        #region Fields


        private const int PlaceHolderIndex = 0;
        private static ObjVB[] objModels;
        private static Model[] fbxModels;
        private static Texture2D[] textures;
        private static BasicEffect[] effects;
        private static SoundEffect[] sfxs;
        private static Song[] songs;
        #endregion
        #region Methods


        public static void LoadContent(IGraphicsAccess ga) {
            objModels = new ObjVB[(int)ObjModels.Num];
            for (int i = objModels.Length - 1; i >= 0; i--) {
                string path = "Content\\ObjModels\\" + (ObjModels)i + ".obj";
                // ObjVB reads the file directly from disk, so this path is relative to the working
                // directory and includes the "Content" folder.
                objModels[i] = new ObjVB(ga.GraphicsDevice, path);
            }

            fbxModels = new Model[(int)FbxModels.Num];
            // Content loads throw if an asset is missing. Only sounds have a fallback, so a
            // missing model or texture stops start-up.
            for (int i = fbxModels.Length - 1; i >= 0; i--) {
                string path = "FbxModels\\" + (FbxModels)i;
                fbxModels[i] = ga.Content.Load<Model>(path);
            }

            textures = new Texture2D[(int)Textures.Num];
            for (int i = textures.Length - 1; i >= 0; i--) {
                string path = "Textures\\" + (Textures)i;
                textures[i] = ga.Content.Load<Texture2D>(path);
            }

            effects = new BasicEffect[(int)Effects.Num];

            var effect = new BasicEffect(ga.GraphicsDevice);
            effect.EnableDefaultLighting();
            effect.World = Matrix.Identity;
            // View and Projection are copied here once. Later changes to the camera matrices in ga
            // are not seen until the effect is updated.
            effect.View = ga.ViewMatrix;
            effect.Projection = ga.ProjMatrix;
            effect.AmbientLightColor = new Vector3(0.25f, 0.25f, 0.25f);
            effect.DirectionalLight0.Enabled = true;
            // This vector is already unit length, so Normalize leaves it unchanged. It only
            // matters if the direction is edited.
            var vectorDirec = new Vector3(0, 0, -1);
            vectorDirec.Normalize();
            effect.DirectionalLight0.Direction = vectorDirec;
            // The one shared effect sits in slot 0, which is Effects.Placeholder.
            effects[PlaceHolderIndex] = effect;

            sfxs = new SoundEffect[(int)SFX.Num];
            for (int i = sfxs.Length - 1; i >= 0; i--) {
                string path = "Sounds\\" + (SFX)i;
                try {
                    sfxs[i] = ga.Content.Load<SoundEffect>(path);
                }
                catch {
                    path = "Sounds\\" + SFX.Placeholder;
                    sfxs[i] = ga.Content.Load<SoundEffect>(path);
                }
            }

            songs = new Song[(int)Songs.Num];
            for (int i = songs.Length - 1; i >= 0; i--) {
                string path = "Songs\\" + (Songs)i;
                songs[i] = ga.Content.Load<Song>(path);
            }
        }

        /// <summary>
        /// Only resources created here with new are disposed: the OBJ buffers and the effect. This
        /// must not run before LoadContent, because the arrays would still be null.
        /// </summary>
        public static void UnloadContent() {
            for (int i = 0; i < objModels.Length; i++) {
                objModels[i].Dispose();
                objModels[i] = null;
            }
            for (int i = 0; i < effects.Length; i++) {
                effects[i].Dispose();
                effects[i] = null;
            }
        }

        public static ObjVB GetObjModel(ObjModels label) {
            // There is no range check, so passing Num or an out-of-range cast throws
            // IndexOutOfRangeException.
            return objModels[(int)label];
        }

        public static Model GetFbxModel(FbxModels label) {
            return fbxModels[(int)label];
        }

        public static Texture2D GetTexture(Textures label) {
            return textures[(int)label];
        }

        public static BasicEffect GetEffect(Effects label) {
            return effects[(int)label];
        }

        public static SoundEffect GetSFX(SFX label) {
            return sfxs[(int)label];
        }

        public static Song GetSong(Songs label) {
            return songs[(int)label];
        }
        #endregion
    }
}
