/*
 * Flattens a PSD document's layer tree into one straight-alpha byte canvas, with one plane per
 * display channel. Render builds the tree, and DrawNodes walks each scope, splitting it into base
 * layers and the clipped layers that follow them. Groups recurse into their own canvases, and
 * every drawn source ends in Composite, which clips the source rectangle, folds alpha, masks and
 * opacity into one coverage value and hands each pixel to BlendPixel. BlendPixel takes integer
 * shortcuts where they are exact and otherwise runs the float formula through the shared backdrop,
 * source and mixed buffers that BlendColors and its helpers read and write. Warnings about
 * unsupported features are collected per instance, so each distinct message is logged once.
 */
using System;
using System.Collections.Generic;

namespace TalnoBex.ImageFormats
{
    // Composes the layers of a PSD document into one image, approximating
    // Photoshop's blend formulas (after the W3C compositing spec). Pixel data
    // stays in bytes; the blend math uses [0, 1] doubles that are rounded back
    // to bytes afterward:
    // https://www.w3.org/TR/compositing-1/
    internal sealed class PsdCompositor
    {
        // Backdrop with straight (non-premultiplied) alpha, one byte plane
        // per display channel.
        public sealed class Canvas
        {
            /// <summary>
            /// One plane per channel, each indexed y * width + x over the whole document, matching
            /// the indexing used by Composite, BlendPixel and Mix.
            /// </summary>
            public readonly byte[][] Color;
            /// <summary>
            /// Coverage 0..255 per pixel; 0 means the pixel is empty, and BlendPixel then ignores
            /// its color bytes.
            /// </summary>
            public readonly byte[] Alpha;

            /// <summary>
            /// Both the color planes and alpha start zeroed, so a new canvas is fully transparent.
            /// </summary>
            public Canvas(int pixels, int channels)
            {
                Color = new byte[channels][];
                for (int c = 0; c < channels; c++) Color[c] = new byte[pixels];
                Alpha = new byte[pixels];
            }

            private Canvas(byte[][] color, byte[] alpha)
            {
                Color = color;
                Alpha = alpha;
            }

            /// <summary>
            /// Every plane is cloned, so drawing onto the copy leaves this canvas untouched; the
            /// pass-through path in DrawNode relies on that to keep the backdrop for Mix.
            /// </summary>
            public Canvas Copy()
            {
                byte[][] color = new byte[Color.Length][];
                for (int c = 0; c < color.Length; c++) color[c] = (byte[])Color[c].Clone();
                return new Canvas(color, (byte[])Alpha.Clone());
            }
        }

        private readonly PsdDocument doc;
        private readonly int width, height, channels;
        /// <summary>
        /// Messages include the layer name, so the same feature on two layers logs twice, but
        /// repeated draws of one layer log once.
        /// </summary>
        private readonly HashSet<string> warnings = new HashSet<string>(); // each unknown feature warns once

        // Per-pixel blend buffers; a compositor is not thread-safe.
        private readonly double[] backdrop = new double[3];
        /// <summary>
        /// BlendPixel fills these with the current pixel; BlendColors reads backdrop and source and
        /// writes mixed.
        /// </summary>
        private readonly double[] source = new double[3];
        private readonly double[] mixed = new double[3];

        public PsdCompositor(PsdDocument doc)
        {
            this.doc = doc;
            width = doc.Width;
            height = doc.Height;
            channels = doc.DisplayChannels;
        }

        // Renders the document's layer tree onto a new canvas.
        public Canvas Render()
        {
            Canvas canvas = NewCanvas();
            // The tree's top level is drawn as the root scope onto the transparent canvas from
            // NewCanvas.
            DrawNodes(canvas, doc.BuildLayerTree());
            return canvas;
        }

        private Canvas NewCanvas()
        {
            return new Canvas(width * height, channels);
        }

        private void Warn(string message)
        {
            // HashSet.Add returns false for a message already seen, so only the first occurrence
            // reaches the log.
            if (warnings.Add(message)) Util.log("PSD: " + message);
        }

        // One scope of the layer tree; clipping runs are Photoshop's clipping groups.
        private void DrawNodes(Canvas canvas, List<PsdLayer> nodes)
        {
            // Each pass consumes one base layer plus every following layer whose Clipping is
            // nonzero; nodes [A, B(clip), C(clip), D] give the runs A with {B, C}, then D.
            int index = 0;
            while (index < nodes.Count)
            {
                PsdLayer baseLayer = nodes[index++];
                List<PsdLayer> clipped = new List<PsdLayer>();
                // Clipped layers are consumed before the hidden check below, so a hidden base
                // skips its whole run, clipped layers included; hidden clipped layers are dropped
                // one by one.
                while (index < nodes.Count && nodes[index].Clipping != 0)
                {
                    if (!nodes[index].Hidden) clipped.Add(nodes[index]);
                    index++;
                }
                if (baseLayer.Hidden) continue;
                // A base with no visible clipped layers draws normally, without a scratch canvas.
                if (clipped.Count > 0) DrawClippingGroup(canvas, baseLayer, clipped);
                else DrawNode(canvas, baseLayer, false);
            }
        }

        private void DrawNode(Canvas canvas, PsdLayer node, bool preserveAlpha)
        {
            // Plain layers draw straight onto the target, keeping the preserveAlpha flag they were
            // given as clipped layers.
            if (!node.IsGroup)
            {
                DrawLayer(canvas, node, preserveAlpha);
                return;
            }
            MaskPlane[] masks = Masks(node);
            // A pass-through group drawn with preserveAlpha skips this branch and is composited
            // below as normal.
            if (node.BlendMode == "pass" && !preserveAlpha)
            {
                // Pass-through group: it composites exactly as if its contents
                // were in the parent canvas, so draw them straight in -- every
                // group run otherwise costs a full-canvas scratch canvas for
                // nothing. Only opacity and masks force the isolated path,
                // since they must apply to the summed contents.
                if (node.Opacity == 255 && masks.Length == 0)
                {
                    DrawNodes(canvas, node.Children);
                    return;
                }
                Canvas isolated = canvas.Copy(); // the contents draw onto a copy of the backdrop
                DrawNodes(isolated, node.Children);
                // Mix blends the copy back by the group's opacity and masks; where coverage is 0
                // the canvas keeps its pre-group pixels.
                Mix(canvas, isolated, node.Opacity, masks);
                return;
            }
            // Any other group renders its children on a fresh transparent canvas and composites
            // the result as one layer over the full document rectangle, using the group's mode and
            // opacity.
            Canvas group = NewCanvas();
            DrawNodes(group, node.Children);
            string mode = node.BlendMode == "pass" ? "norm" : node.BlendMode;
            Composite(canvas, group.Color, group.Alpha, 0, 0, height, width, mode, node.Opacity, masks, preserveAlpha, node.Name);
        }

        // Base layer and its clipped followers as their own group first.
        private void DrawClippingGroup(Canvas canvas, PsdLayer baseLayer, List<PsdLayer> clipped)
        {
            // The group canvas starts transparent, so the base's coverage becomes the group alpha
            // that the clipped layers are held to.
            Canvas group = NewCanvas();
            if (baseLayer.IsGroup)
            {
                Canvas inner = NewCanvas();
                DrawNodes(inner, baseLayer.Children);
                // A group base is flattened on its own canvas first, then placed with its masks
                // but with normal mode and full opacity; its real mode and opacity wait for the
                // final composite.
                Composite(group, inner.Color, inner.Alpha, 0, 0, height, width, "norm", 255, Masks(baseLayer), false, baseLayer.Name);
            }
            else
            {
                CheckFeatures(baseLayer);
                (byte[][] colors, byte[] alpha) = LayerPixels(baseLayer);
                // A layer base uses only its fill opacity here; its layer opacity is applied once,
                // to the whole clipping group, in the last composite.
                Composite(group, colors, alpha, baseLayer.Top, baseLayer.Left, baseLayer.Bottom, baseLayer.Right,
                    "norm", baseLayer.FillOpacity, Masks(baseLayer), false, baseLayer.Name);
            }
            foreach (PsdLayer node in clipped) DrawNode(group, node, true); // group alpha is the mask
            string mode = baseLayer.BlendMode == "pass" ? "norm" : baseLayer.BlendMode;
            // The base's masks were already applied inside the group, so the final composite
            // passes none.
            Composite(canvas, group.Color, group.Alpha, 0, 0, height, width, mode, baseLayer.Opacity, Array.Empty<MaskPlane>(), false, baseLayer.Name);
        }

        private void DrawLayer(Canvas canvas, PsdLayer layer, bool preserveAlpha)
        {
            CheckFeatures(layer);
            // Zero-size layers have no pixels; CheckFeatures runs first so that fill and
            // adjustment layers still warn.
            if (layer.Width == 0 || layer.Height == 0) return;
            // Combines layer and fill opacity with rounding: 200 and 100 give (20000 + 127) / 255
            // = 78, and 255 and 255 stay 255.
            int opacity = (layer.Opacity * layer.FillOpacity + 127) / 255;
            (byte[][] colors, byte[] alpha) = LayerPixels(layer);
            Composite(canvas, colors, alpha, layer.Top, layer.Left, layer.Bottom, layer.Right,
                layer.BlendMode, opacity, Masks(layer), preserveAlpha, layer.Name);
        }

        // Display color planes and the transparency channel (null when absent).
        private (byte[][], byte[]) LayerPixels(PsdLayer layer)
        {
            byte[][] planes = new byte[doc.ColorChannels][];
            // Each color channel is read into its own plane, then ToDisplayColor turns them into
            // the display planes Composite expects.
            for (int c = 0; c < planes.Length; c++) planes[c] = doc.ReadLayerChannel(layer, c);
            // A null alpha tells Composite the layer is fully opaque.
            byte[] alpha = layer.FindChannel(-1) != null
                ? doc.ReadLayerChannel(layer, -1) : null;
            return (doc.ToDisplayColor(planes), alpha);
        }

        private MaskPlane[] Masks(PsdLayer layer)
        {
            List<MaskPlane> masks = new List<MaskPlane>();
            foreach (PsdMask mask in layer.Masks)
            {
                // Disabled masks and masks without a stored channel are skipped; an empty result
                // means no masking.
                if (mask.Disabled || layer.FindChannel(mask.ChannelId) == null) continue;
                masks.Add(new MaskPlane(mask, doc.ReadLayerChannel(layer, mask.ChannelId)));
            }
            return masks.ToArray();
        }

        private void CheckFeatures(PsdLayer layer)
        {
            if (HasAnyKey(layer, EffectKeys)) Warn("layer \"" + layer.Name + "\": layer effects are not rendered.");
            // Width 0 is the test for a pixel-less layer, so fill or adjustment data on a layer
            // that has pixels does not warn.
            if (layer.Width == 0 && (HasAnyKey(layer, FillKeys) || HasAnyKey(layer, AdjustmentKeys)))
                Warn("layer \"" + layer.Name + "\": adjustment and fill layers are not rendered.");
            // The vector mask warns only when the layer has no channel -2 to draw instead.
            if (HasAnyKey(layer, VectorMaskKeys) && layer.FindChannel(-2) == null)
                Warn("layer \"" + layer.Name + "\": vector mask is not rendered.");
            if (layer.HasBlendRanges)
                Warn("layer \"" + layer.Name + "\": \"Blend If\" ranges are not applied.");
        }

        private static bool HasAnyKey(PsdLayer layer, string[] keys)
        {
            foreach (string key in keys) if (layer.BlockKeys.Contains(key)) return true;
            return false;
        }

        // ---- blend math ---------------------------------------------------

        // Blend mode key -> mode; both "pass" (groups) and "norm" are Normal.
        private enum Blend
        {
            /// <summary>
            /// Order matters: BlendColors treats every value from Hue onward as non-separable.
            /// </summary>
            Normal, Dissolve, Darken, Multiply, ColorBurn, LinearBurn, DarkerColor,
            Lighten, Screen, ColorDodge, LinearDodge, LighterColor,
            Overlay, SoftLight, HardLight, VividLight, LinearLight, PinLight, HardMix,
            Difference, Exclusion, Subtract, Divide,
            Hue, Saturation, Color, Luminosity
        }

        /// <summary>
        /// Keys are four-character codes compared exactly, trailing spaces included, so "mul "
        /// matches but "mul" falls back to Normal with a warning.
        /// </summary>
        private static readonly Dictionary<string, Blend> BlendModes = new Dictionary<string, Blend>
        {
            ["pass"] = Blend.Normal, ["norm"] = Blend.Normal, ["diss"] = Blend.Dissolve,
            ["dark"] = Blend.Darken, ["mul "] = Blend.Multiply, ["idiv"] = Blend.ColorBurn,
            ["lbrn"] = Blend.LinearBurn, ["dkCl"] = Blend.DarkerColor, ["lite"] = Blend.Lighten,
            ["scrn"] = Blend.Screen, ["div "] = Blend.ColorDodge, ["lddg"] = Blend.LinearDodge,
            ["lgCl"] = Blend.LighterColor, ["over"] = Blend.Overlay, ["sLit"] = Blend.SoftLight,
            ["hLit"] = Blend.HardLight, ["vLit"] = Blend.VividLight, ["lLit"] = Blend.LinearLight,
            ["pLit"] = Blend.PinLight, ["hMix"] = Blend.HardMix, ["diff"] = Blend.Difference,
            ["smud"] = Blend.Exclusion, ["fsub"] = Blend.Subtract, ["fdiv"] = Blend.Divide,
            ["hue "] = Blend.Hue, ["sat "] = Blend.Saturation, ["colr"] = Blend.Color,
            ["lum "] = Blend.Luminosity
        };

        /// <summary>
        /// CheckFeatures uses these key lists only to decide on warnings; none of them changes what
        /// is drawn.
        /// </summary>
        private static readonly string[] EffectKeys = { "lrFX", "lfx2", "lmfx" };
        private static readonly string[] VectorMaskKeys = { "vmsk", "vsms" };
        private static readonly string[] FillKeys = { "SoCo", "GdFl", "PtFl" };
        private static readonly string[] AdjustmentKeys = {
            "brit", "levl", "curv", "expA", "vibA", "hue ", "hue2", "blnc",
            "blwh", "phfl", "mixr", "clrL", "nvrt", "post", "thrs", "grdm", "selc"
        };

        /// <summary>
        /// A mask paired with its channel bytes, stored row-major over the mask's own rectangle.
        /// </summary>
        private readonly struct MaskPlane
        {
            public readonly PsdMask Mask;
            public readonly byte[] Plane;
            public MaskPlane(PsdMask mask, byte[] plane) { Mask = mask; Plane = plane; }

            // Canvas coordinates; the default color outside the rectangle.
            public int ValueAt(int x, int y)
            {
                // Outside the rectangle the mask's DefaultColor applies, so a mask can hide or
                // show the whole area beyond its bounds.
                if (y < Mask.Top || y >= Mask.Bottom || x < Mask.Left || x >= Mask.Right)
                    return Mask.DefaultColor;
                // Example: with a mask rectangle at left 10, top 5 and width 20, canvas point (12,
                // 7) reads index 2 * 20 + 2 = 42.
                return Plane[(y - Mask.Top) * Mask.Width + (x - Mask.Left)];
            }
        }

        // Combined coverage: a plane value of -1 means "no plane" (fully covered).
        private static int MultiplyCoverage(int a, int b)
        {
            // Rounded product on the 0..255 scale: 200 and 128 give (25600 + 127) / 255 = 100; -1
            // with 200 gives 200, so the first real factor replaces the "no plane" marker.
            return a < 0 ? b : (a * b + 127) / 255;
        }

        private static byte ToByte(double x)
        {
            // Clamps to 0..255 and rounds halves up: 127.5 becomes 128 and -3 becomes 0.
            if (x <= 0) return 0;
            if (x >= 255) return 255;
            return (byte)(int)(x + 0.5);
        }

        // Full compositing core. colors hold one plane per display channel;
        // alpha == null means fully opaque. (top, left, bottom, right) is the
        // source rect in canvas coordinates.
        private void Composite(Canvas canvas, byte[][] colors, byte[] alpha,
            int top, int left, int bottom, int right, string modeKey, int opacity,
            MaskPlane[] masks, bool preserveAlpha, string name)
        {
            // The source rectangle is clipped to the canvas, while the row offsets below still use
            // the unclipped rectangle.
            int x0 = Math.Max(left, 0), x1 = Math.Min(right, width);
            int y0 = Math.Max(top, 0), y1 = Math.Min(bottom, height);
            // An empty intersection or zero opacity draws nothing and logs no blend-mode warning.
            if (x0 >= x1 || y0 >= y1 || opacity == 0) return;
            if (!BlendModes.TryGetValue(modeKey, out Blend mode))
            {
                Warn("layer \"" + name + "\": unknown blend mode \"" + modeKey + "\" drawn as normal.");
                mode = Blend.Normal;
            }
            bool dissolve = mode == Blend.Dissolve;
            // Dissolve then blends as Normal; its whole effect is the all-or-nothing coverage
            // decided per pixel.
            if (dissolve) mode = Blend.Normal;

            int rectWidth = right - left;

            for (int y = y0; y < y1; y++)
            {
                // The source index skips the rows above and the columns left of the clipped start:
                // with left -10, top 5 and width 100, at y 5 and x0 0 it is 0 * 100 + 10 = 10.
                int s = (y - top) * rectWidth + (x0 - left);
                int d = y * width + x0;
                for (int x = x0; x < x1; x++, s++, d++)
                {
                    // -1 keeps "fully covered" distinct from a real 255 until a mask or opacity
                    // multiplies in.
                    int a = alpha == null ? -1 : alpha[s];
                    for (int m = 0; m < masks.Length; m++) a = MultiplyCoverage(a, masks[m].ValueAt(x, y));
                    if (opacity < 255) a = MultiplyCoverage(a, opacity);
                    // Coverage becomes 255 or 0: a pixel draws only when its coverage exceeds the
                    // threshold for its position, so full coverage always draws and low coverage
                    // draws on few pixels.
                    if (dissolve) a = (a < 0 ? 255 : a) > DissolveThreshold(x, y) ? 255 : 0;
                    if (a == 0) continue;
                    // A remaining -1 means no alpha, mask or opacity was applied, which is full
                    // coverage.
                    BlendPixel(canvas, d, colors, s, a < 0 ? 255 : a, mode, preserveAlpha);
                }
            }
        }

        // Deterministic threshold derived from the pixel position.
        private static int DissolveThreshold(int x, int y)
        {
            unchecked
            {
                uint h = (uint)x * 0x9E3779B1u ^ (uint)y * 0x85EBCA77u;
                h = (h ^ (h >> 15)) * 0x2C1B3C6Du;
                // The same coordinates always give the same threshold, and % 255 keeps it within
                // 0..254.
                return (int)((h ^ (h >> 12)) % 255u);
            }
        }

        // One source pixel with coverage sa over the canvas pixel at dst.
        private void BlendPixel(Canvas canvas, int dst, byte[][] colors, int src, int sa, Blend mode, bool preserveAlpha)
        {
            byte[][] color = canvas.Color;
            // b is the backdrop coverage of this pixel.
            int b = canvas.Alpha[dst];
            if (b == 0)
            {
                // Empty backdrop: plain replace, exact in every mode.
                if (!preserveAlpha)
                {
                    for (int c = 0; c < channels; c++) color[c][dst] = colors[c][src];
                    canvas.Alpha[dst] = (byte)sa;
                }
                // With preserveAlpha an empty backdrop pixel stays empty; this is how clipped
                // layers are cut to the base's shape.
                return;
            }
            if (mode == Blend.Normal)
            {
                if (!preserveAlpha && sa == 255)
                {
                    // Opaque normal replace: exact in integer math.
                    for (int c = 0; c < channels; c++) color[c][dst] = colors[c][src];
                    canvas.Alpha[dst] = 255;
                    return;
                }
                // When b is 255 the general formula reduces to this lerp: source 200 over 100 at
                // sa 128 gives (25600 + 12700 + 127) / 255 = 150.
                if (preserveAlpha || b == 255)
                {
                    // Translucent normal over backdrop (or over alpha-preserved
                    // pixels): integer lerp instead of the float path below.
                    for (int c = 0; c < channels; c++)
                        color[c][dst] = (byte)((colors[c][src] * sa + color[c][dst] * (255 - sa) + 127) / 255);
                    return;
                }
            }

            // General blended composite per the compositing spec.
            for (int c = 0; c < channels; c++)
            {
                // Byte-scale copies; the Normal path uses them directly.
                backdrop[c] = color[c][dst];
                source[c] = colors[c][src];
            }
            double[] blended;
            if (mode == Blend.Normal)
            {
                blended = source;
            }
            else
            {
                // Other modes work in 0..1, so the values are scaled down for BlendColors, and
                // mixed is scaled back to 0..255 afterward.
                for (int c = 0; c < channels; c++) { backdrop[c] /= 255; source[c] /= 255; }
                BlendColors(mode, channels);
                for (int c = 0; c < channels; c++)
                {
                    mixed[c] *= 255;
                    // backdrop and source return to byte scale because the composite formula below
                    // mixes them with the 0..255 blended values.
                    backdrop[c] = color[c][dst];
                    source[c] = colors[c][src];
                }
                blended = mixed;
            }
            double fs = sa / 255.0, fb = b / 255.0;
            if (preserveAlpha)
            {
                // The pixel's alpha is kept, and its color moves by coverage fs toward a mix of (1
                // - fb) plain source and fb blended color.
                for (int c = 0; c < channels; c++)
                    color[c][dst] = ToByte(fs * ((1 - fb) * source[c] + fb * blended[c]) + (1 - fs) * backdrop[c]);
                return;
            }
            // Union of the two coverages: fs 0.5 over fb 0.5 gives ao 0.75, which is stored as
            // 191.
            double ao = fs + fb - fs * fb;
            // The premultiplied result is divided by ao to store straight color; ao is above zero
            // here because b is nonzero.
            for (int c = 0; c < channels; c++)
                color[c][dst] = ToByte((fs * ((1 - fb) * source[c] + fb * blended[c])
                    + (1 - fs) * fb * backdrop[c]) / ao);
            canvas.Alpha[dst] = ToByte(ao * 255);
        }

        // Pass-through group result composited with group opacity and masks:
        // the documented fallback, opacity applies to the group's own alpha.
        private void Mix(Canvas canvas, Canvas result, int opacity, MaskPlane[] masks)
        {
            // Every canvas pixel is visited because the masks and opacity apply across the whole
            // document.
            for (int y = 0; y < height; y++)
            {
                int i = y * width;
                for (int x = 0; x < width; x++, i++)
                {
                    int a = -1;
                    for (int m = 0; m < masks.Length; m++) a = MultiplyCoverage(a, masks[m].ValueAt(x, y));
                    if (opacity < 255) a = MultiplyCoverage(a, opacity);
                    // Full coverage takes the isolated result as it is, color and alpha.
                    if (a < 0 || a == 255)
                    {
                        for (int c = 0; c < channels; c++) canvas.Color[c][i] = result.Color[c][i];
                        canvas.Alpha[i] = result.Alpha[i];
                        continue;
                    }
                    // Zero coverage leaves the pre-group backdrop.
                    if (a == 0) continue;
                    double t = a / 255.0;
                    double ba = canvas.Alpha[i] / 255.0, ra = result.Alpha[i] / 255.0;
                    // Alpha and premultiplied color are interpolated by t, and color is divided
                    // back by ao; t 0.5 with canvas alpha 1 and result alpha 0 gives ao 0.5 and
                    // leaves the canvas color unchanged.
                    double ao = ba + (ra - ba) * t;
                    // When both alphas are zero there is no color to keep.
                    if (ao <= 0) { canvas.Alpha[i] = 0; continue; }
                    for (int c = 0; c < channels; c++)
                    {
                        double mixedColor = canvas.Color[c][i] * ba, resultColor = result.Color[c][i] * ra;
                        canvas.Color[c][i] = ToByte((mixedColor + (resultColor - mixedColor) * t) / ao);
                    }
                    canvas.Alpha[i] = ToByte(ao * 255);
                }
            }
        }

        private void BlendColors(Blend mode, int nc)
        {
            double[] cb = backdrop, cs = source, b = mixed;
            // Darker Color, Lighter Color and the modes from Hue on compare or mix whole colors,
            // so they cannot run per channel.
            if (mode == Blend.DarkerColor || mode == Blend.LighterColor || mode >= Blend.Hue)
            {
                if (nc == 1) BlendGrayNonSeparable(mode);       // single gray channel
                else BlendNonSeparable(mode);
                return;
            }
            // Separable modes blend each channel independently into mixed.
            for (int c = 0; c < nc; c++) b[c] = BlendSeparable(mode, cb[c], cs[c]);
        }

        private static double BlendSeparable(Blend mode, double b, double s)
        {
            switch (mode)
            {
                case Blend.Darken: return Math.Min(b, s);
                case Blend.Multiply: return b * s;
                case Blend.ColorBurn: return ColorBurn(b, s);
                case Blend.LinearBurn: return Math.Max(0.0, b + s - 1);
                case Blend.Lighten: return Math.Max(b, s);
                case Blend.Screen: return b + s - b * s;
                case Blend.ColorDodge: return ColorDodge(b, s);
                case Blend.LinearDodge: return Math.Min(1.0, b + s);
                // Overlay is HardLight with backdrop and source swapped.
                case Blend.Overlay: return HardLight(s, b);
                case Blend.SoftLight:
                    // Sources up to 0.5 darken by up to b(1 - b); lighter sources move b toward
                    // sqrt(b).
                    return s <= 0.5 ? b - (1 - 2 * s) * b * (1 - b) : b + (2 * s - 1) * (Math.Sqrt(b) - b);
                case Blend.HardLight: return HardLight(b, s);
                case Blend.VividLight: return s <= 0.5 ? ColorBurn(b, 2 * s) : ColorDodge(b, 2 * s - 1);
                case Blend.LinearLight: return Math.Min(1.0, Math.Max(0.0, b + 2 * s - 1));
                case Blend.PinLight: return s <= 0.5 ? Math.Min(b, 2 * s) : Math.Max(b, 2 * s - 1);
                // The threshold sits just under 1, so sums that reach 1 only up to floating-point
                // error still count as 1.
                case Blend.HardMix: return b + s >= 0.999999999 ? 1.0 : 0.0;
                case Blend.Difference: return Math.Abs(b - s);
                case Blend.Exclusion: return b + s - 2 * b * s;
                case Blend.Subtract: return Math.Max(0.0, b - s);
                // A zero source gives 0 for a black backdrop and 1 otherwise, instead of dividing
                // by zero.
                case Blend.Divide: return s <= 0 ? (b <= 0 ? 0.0 : 1.0) : Math.Min(1.0, b / s);
                default: return s; // Normal (never reached here)
            }
        }

        private static double HardLight(double b, double s)
        {
            // Multiplies for sources up to 0.5 and screens above: b 0.4 with s 0.75 gives 1 - 0.6
            // * 0.5 = 0.7.
            return s <= 0.5 ? b * 2 * s : 1 - (1 - b) * (2 - 2 * s);
        }

        private static double ColorDodge(double b, double s)
        {
            // A black backdrop stays black; otherwise a white source saturates to 1.
            if (b <= 0) return 0;
            return s >= 1 ? 1.0 : Math.Min(1.0, b / (1 - s));
        }

        private static double ColorBurn(double b, double s)
        {
            // A white backdrop stays white; otherwise a black source gives 0.
            if (b >= 1) return 1;
            return s <= 0 ? 0.0 : 1 - Math.Min(1.0, (1 - b) / s);
        }

        private void BlendGrayNonSeparable(Blend mode)
        {
            // A single gray channel has no hue or saturation, so these modes reduce to a
            // comparison or to keeping one side.
            double b = backdrop[0], s = source[0];
            switch (mode)
            {
                case Blend.DarkerColor: mixed[0] = Math.Min(b, s); return;
                case Blend.LighterColor: mixed[0] = Math.Max(b, s); return;
                case Blend.Luminosity: mixed[0] = s; return;
                default: mixed[0] = b; return; // Hue, Saturation, Color
            }
        }

        private void BlendNonSeparable(Blend mode)
        {
            double[] cb = backdrop, cs = source, b = mixed;
            // Hue and Saturation need an intermediate color between SetSat and SetLum, and stack
            // space avoids an allocation per pixel.
            Span<double> scratch = stackalloc double[3];
            switch (mode)
            {
                case Blend.Hue:
                    // The source's hue takes the backdrop's saturation, then the backdrop's
                    // luminosity.
                    SetSat(cs, Sat(cb), scratch);
                    SetLum(scratch, Lum(cb), b);
                    break;
                case Blend.Saturation:
                    // The backdrop's hue is scaled to the source's saturation, then keeps the
                    // backdrop's luminosity.
                    SetSat(cb, Sat(cs), scratch);
                    SetLum(scratch, Lum(cb), b);
                    break;
                case Blend.Color:
                    SetLum(cs, Lum(cb), b);
                    break;
                case Blend.Luminosity:
                    SetLum(cb, Lum(cs), b);
                    break;
                case Blend.DarkerColor:
                    // Channel sums decide, and the whole darker color is copied; on a tie the
                    // backdrop wins.
                    ReadOnlySpan<double> darker = cs[0] + cs[1] + cs[2] < cb[0] + cb[1] + cb[2] ? cs : cb;
                    darker.CopyTo(b);
                    break;
                case Blend.LighterColor:
                    // Channel sums decide, and the whole lighter color is copied; on a tie the
                    // backdrop wins.
                    ReadOnlySpan<double> lighter = cs[0] + cs[1] + cs[2] > cb[0] + cb[1] + cb[2] ? cs : cb;
                    lighter.CopyTo(b);
                    break;
            }
        }

        private static double Lum(ReadOnlySpan<double> c)
        {
            // A weighted sum of the three channels, with green weighted most, serves as the
            // luminosity measure.
            return 0.3 * c[0] + 0.59 * c[1] + 0.11 * c[2];
        }

        private static double Sat(ReadOnlySpan<double> c)
        {
            return Math.Max(c[0], Math.Max(c[1], c[2])) - Math.Min(c[0], Math.Min(c[1], c[2]));
        }

        private static void SetLum(ReadOnlySpan<double> c, double lum, Span<double> result)
        {
            // Every channel shifts by the same amount so that Lum of the result equals lum;
            // ClipColor then pulls it back into range.
            double d = lum - Lum(c);
            for (int i = 0; i < 3; i++) result[i] = c[i] + d;
            ClipColor(result);
        }

        private static void ClipColor(Span<double> c)
        {
            // Channels are scaled toward lum to raise the minimum to 0 or lower the maximum to 1
            // while luminosity stays the same; the lum != n and x != lum checks avoid dividing by
            // zero.
            double lum = Lum(c), n = Math.Min(c[0], Math.Min(c[1], c[2])), x = Math.Max(c[0], Math.Max(c[1], c[2]));
            if (n < 0 && lum != n)
                for (int i = 0; i < 3; i++) c[i] = lum + (c[i] - lum) * lum / (lum - n);
            if (x > 1 && x != lum)
                for (int i = 0; i < 3; i++) c[i] = lum + (c[i] - lum) * (1 - lum) / (x - lum);
        }

        private static void SetSat(ReadOnlySpan<double> c, double sat, Span<double> result)
        {
            double min = Math.Min(c[0], Math.Min(c[1], c[2])), max = Math.Max(c[0], Math.Max(c[1], c[2]));
            // Stretches the channels linearly so min maps to 0 and max to sat: (0.2, 0.5, 0.8)
            // with sat 0.3 gives (0, 0.15, 0.3), and a gray input gives all zeros.
            for (int i = 0; i < 3; i++) result[i] = max == min ? 0.0 : (c[i] - min) * sat / (max - min);
        }
    }
}
