// Placeholder content generator, fonts: rasterises a TrueType font with StbTrueTypeSharp into
// a SpriteFont XNB (glyph atlas texture plus MonoGame's SpriteFontReader glyph tables).
using System;
using System.Collections.Generic;
using System.IO;
using StbTrueTypeSharp;

namespace ContentBuilder
{
    /// <summary>
    /// Writes SpriteFont .xnb files from a TrueType font.
    /// </summary>
    internal static class SpriteFontBuilder
    {
        /// <summary>
        /// Glyph rows wrap at this fixed width, and it is also the row stride passed to the
        /// rasteriser and the texture width; only the atlas height grows with the glyph count.
        /// </summary>
        private const int AtlasWidth = 512;
        /// <summary>
        /// Written last with the true flag; the character list includes it only if the font has a
        /// glyph for '?'.
        /// </summary>
        private const char DefaultCharacter = '?';

        /// <summary>
        /// ASCII 32..126, Latin-1 160..255 and the few typographic signs the game's texts may use.
        /// </summary>
        private static List<char> Characters()
        {
            // Ascending order; the glyph tables below keep this order, minus the characters the
            // font lacks.
            var characters = new List<char>();
            for (char c = (char)32; c <= 126; c++)
                characters.Add(c);
            for (char c = (char)160; c <= 255; c++)
                characters.Add(c);
            // These ten code points all lie above 255 and are in ascending order, so the whole
            // list stays sorted.
            characters.AddRange("\u2013\u2014\u2018\u2019\u201C\u201D\u2022\u2026\u2122\u2248");
            return characters;
        }

        public static unsafe void Write(string path, string fontFile, float pixelsPerEm)
        {
            // Offset 0 reads the first font in the file.
            StbTrueType.stbtt_fontinfo font = StbTrueType.CreateFont(File.ReadAllBytes(fontFile), 0);
            // Scale turns font units into pixels so that one em is pixelsPerEm pixels tall.
            float scale = StbTrueType.stbtt_ScaleForMappingEmToPixels(font, pixelsPerEm);
            int ascent, descent, lineGap;
            StbTrueType.stbtt_GetFontVMetrics(font, &ascent, &descent, &lineGap);
            // Distance in pixels from the top of a line to the baseline.
            int baseline = (int)MathF.Round(ascent * scale);
            // In stb_truetype the descent is negative, so ascent - descent is the full glyph
            // height, to which the line gap is added.
            int lineSpacing = (int)MathF.Round((ascent - descent + lineGap) * scale);

            var characters = new List<char>();
            var bounds = new List<(int X, int Y, int Width, int Height)>();
            var offsets = new List<(int X0, int Y0, int Advance)>();
            // The pen starts one pixel in from the corner, and every glyph is followed by a
            // one-pixel gap, so neighbouring glyphs never touch.
            int penX = 1, penY = 1, rowHeight = 0;
            foreach (char c in Characters())
            {
                // Glyph index 0 means the font has no glyph for c; such characters are left out of
                // every table below.
                if (StbTrueType.stbtt_FindGlyphIndex(font, c) == 0)
                    continue;
                int x0, y0, x1, y1, advance, leftSideBearing;
                // The box is relative to the baseline origin, so y0 is negative for ink above the
                // baseline.
                StbTrueType.stbtt_GetCodepointBitmapBox(font, c, scale, scale, &x0, &y0, &x1, &y1);
                StbTrueType.stbtt_GetCodepointHMetrics(font, c, &advance, &leftSideBearing);
                // A space gives width and height 0; it still gets an entry with an empty
                // rectangle.
                int width = x1 - x0, height = y1 - y0;
                // Wraps when the glyph plus its gap would pass the right edge: with penX 500 and
                // width 12, 500 + 12 + 1 = 513 > 512, so it starts the next row.
                if (penX + width + 1 > AtlasWidth)
                {
                    penX = 1;
                    penY += rowHeight + 1;
                    rowHeight = 0;
                }
                characters.Add(c);
                bounds.Add((penX, penY, width, height));
                // Advance is rounded to whole pixels per glyph.
                offsets.Add((x0, y0, (int)MathF.Round(advance * scale)));
                penX += width + 1;
                rowHeight = Math.Max(rowHeight, height);
            }
            // Bottom of the last row plus one pixel of gap.
            int atlasHeight = penY + rowHeight + 1;

            // Coverage per pixel, then premultiplied white RGBA as MonoGame's font processor gives.
            var coverage = new byte[AtlasWidth * atlasHeight];
            // Pinning gives a pointer into the array; each glyph renders at Y * AtlasWidth + X,
            // with AtlasWidth as stride.
            fixed (byte* atlas = coverage)
            {
                for (int i = 0; i < characters.Count; i++)
                {
                    // Empty boxes such as the space are not rasterised.
                    if (bounds[i].Width > 0 && bounds[i].Height > 0)
                        StbTrueType.stbtt_MakeCodepointBitmap(font, atlas + bounds[i].Y * AtlasWidth + bounds[i].X,
                                                              bounds[i].Width, bounds[i].Height, AtlasWidth,
                                                              scale, scale, characters[i]);
                }
            }
            var pixels = new byte[coverage.Length * 4];
            for (int i = 0; i < coverage.Length; i++)
            {
                // All four channels take the coverage, giving white with premultiplied alpha, so a
                // tint colour scales it directly.
                pixels[i * 4] = pixels[i * 4 + 1] = pixels[i * 4 + 2] = pixels[i * 4 + 3] = coverage[i];
            }

            // The body refers to these by 1-based position: 1 font, 2 texture, 3 rectangle list, 5
            // char list, 7 Vector3 list; the list elements are written raw, with no reader index
            // of their own.
            string[] readers =
            {
                "Microsoft.Xna.Framework.Content.SpriteFontReader",
                "Microsoft.Xna.Framework.Content.Texture2DReader",
                "Microsoft.Xna.Framework.Content.ListReader`1[[Microsoft.Xna.Framework.Rectangle, Microsoft.Xna.Framework]]",
                "Microsoft.Xna.Framework.Content.RectangleReader",
                "Microsoft.Xna.Framework.Content.ListReader`1[[System.Char, mscorlib]]",
                "Microsoft.Xna.Framework.Content.CharReader",
                "Microsoft.Xna.Framework.Content.ListReader`1[[Microsoft.Xna.Framework.Vector3, Microsoft.Xna.Framework]]",
                "Microsoft.Xna.Framework.Content.Vector3Reader",
            };
            Program.WriteXnb(path, readers, 0, writer =>
            {
                writer.Write7BitEncodedInt(1);                 // SpriteFontReader
                writer.Write7BitEncodedInt(2);                 // texture
                Program.WriteTextureBody(writer, AtlasWidth, atlasHeight, pixels);

                // One rectangle of four ints per character, in the same order as the character
                // list.
                writer.Write7BitEncodedInt(3);                 // glyph bounds in the texture
                writer.Write(characters.Count);
                foreach (var b in bounds)
                {
                    writer.Write(b.X);
                    writer.Write(b.Y);
                    writer.Write(b.Width);
                    writer.Write(b.Height);
                }

                writer.Write7BitEncodedInt(3);                 // cropping: where the glyph sits in its cell
                writer.Write(characters.Count);
                foreach (var o in offsets)
                {
                    writer.Write(0);
                    // Lifts the glyph to its place in a line cell: with baseline 12 and y0 -11 its
                    // top sits 1 pixel below the top of the line; the cell is the advance wide and
                    // lineSpacing tall.
                    writer.Write(baseline + o.Y0);
                    writer.Write(o.Advance);
                    writer.Write(lineSpacing);
                }

                writer.Write7BitEncodedInt(5);                 // characters
                writer.Write(characters.Count);
                foreach (char c in characters)
                    writer.Write(c);

                // The line spacing is an int and the extra spacing between characters is a float.
                writer.Write(lineSpacing);
                writer.Write(0f);                              // spacing

                // X + Y + Z equals the advance: with advance 9, x0 1 and width 7, the right
                // bearing is 9 - 1 - 7 = 1.
                writer.Write7BitEncodedInt(7);                 // kerning: left bearing, width, right bearing
                writer.Write(characters.Count);
                for (int i = 0; i < characters.Count; i++)
                {
                    writer.Write((float)offsets[i].X0);
                    writer.Write((float)bounds[i].Width);
                    writer.Write((float)(offsets[i].Advance - offsets[i].X0 - bounds[i].Width));
                }

                // True says a default character follows.
                writer.Write(true);
                writer.Write(DefaultCharacter);
            });
        }
    }
}
