/*
 * Turns a chart PDF into its night version by rewriting the colours of its vector content: every
 * fill and stroke colour set in the device grey, RGB or CMYK spaces keeps its hue and saturation
 * while its lightness is inverted into a dim range, so black linework becomes light grey and white
 * areas become near-black. Page content and the form XObjects it draws are rewritten; raster
 * images are left as they are. The normal variant paints a dark page background first; the ground
 * variant used on the moving map leaves the page background unpainted so the map shows through.
 * Results are kept in a small in-memory cache keyed by the PDF's hash and the variant.
 */
using System.Globalization;
using System.Security.Cryptography;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace ralveRio
{
    internal static class ChartPdfTheme
    {
        /// <summary>Converted charts kept at most, and their total size.</summary>
        private const int MaxCachedCharts = 8;
        private const long MaxCachedBytes = 96L * 1024 * 1024;

        /// <summary>Lightness range the inverted colours are mapped into (0 = black, 1 = white).</summary>
        private const double DarkestLightness = 0.08;
        private const double LightestLightness = 0.92;

        private static readonly object CacheLock = new object();
        private static readonly LinkedList<(string Key, byte[] Pdf)> Cache = new LinkedList<(string Key, byte[] Pdf)>();
        private static long _cachedBytes;

        /// <summary>
        /// Returns the night version of the PDF and whether it came from the cache. The work runs
        /// off the caller's thread and checks the token between pages; a PDF that cannot be read
        /// or rewritten throws.
        /// </summary>
        internal static async Task<(byte[] Pdf, bool Cached)> GetNightAsync(byte[] pdf, bool forMap, CancellationToken token)
        {
            if (pdf == null || pdf.Length == 0)
                throw new InvalidDataException("The chart PDF is empty.");
            string key = Convert.ToHexString(SHA256.HashData(pdf)) + (forMap ? ":ground" : ":chart");
            lock (CacheLock)
            {
                for (var node = Cache.First; node != null; node = node.Next)
                {
                    if (node.Value.Key != key)
                        continue;
                    // Most recently used first.
                    Cache.Remove(node);
                    Cache.AddFirst(node);
                    return (node.Value.Pdf, true);
                }
            }

            byte[] converted = await Task.Run(() => ConvertToNight(pdf, forMap, token), token).ConfigureAwait(false);

            lock (CacheLock)
            {
                if (converted.Length <= MaxCachedBytes)
                {
                    Cache.AddFirst((key, converted));
                    _cachedBytes += converted.Length;
                    while (Cache.Count > MaxCachedCharts || _cachedBytes > MaxCachedBytes)
                    {
                        _cachedBytes -= Cache.Last!.Value.Pdf.Length;
                        Cache.RemoveLast();
                    }
                }
            }
            return (converted, false);
        }

        /// <summary>
        /// Rewrites every page (and each form XObject once) and saves the document.
        /// </summary>
        private static byte[] ConvertToNight(byte[] pdf, bool forMap, CancellationToken token)
        {
            using var input = new MemoryStream(pdf, writable: false);
            using PdfDocument document = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
            var visitedForms = new HashSet<PdfDictionary>();
            foreach (PdfPage page in document.Pages)
            {
                token.ThrowIfCancellationRequested();
                CSequence content = ContentReader.ReadContent(page);
                RecolourSequence(content);
                var rewritten = new CSequence();
                if (!forMap)
                {
                    var box = page.MediaBox;
                    string background = string.Format(CultureInfo.InvariantCulture,
                        "q {0:0.###} {0:0.###} {0:0.###} rg {1:0.###} {2:0.###} {3:0.###} {4:0.###} re f Q\n",
                        DarkestLightness, box.X1, box.Y1, box.Width, box.Height);
                    rewritten.Add(ContentReader.ReadContent(System.Text.Encoding.ASCII.GetBytes(background)));
                }
                // PDF starts every page with black fill and stroke, so content that never sets a
                // colour draws in the night version of black.
                rewritten.Add(ContentReader.ReadContent(System.Text.Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture,
                    "{0:0.###} g {0:0.###} G\n", NightLightness(0)))));
                rewritten.Add(content);
                page.Contents.ReplaceContent(rewritten);
                RecolourForms(page.Elements.GetDictionary("/Resources"), visitedForms, token);
            }

            using var output = new MemoryStream();
            document.Save(output, false);
            return output.ToArray();
        }

        /// <summary>
        /// Rewrites the content streams of the form XObjects named in a resource dictionary, and
        /// of the forms those use in turn. Each form is rewritten once even when several pages
        /// draw it.
        /// </summary>
        private static void RecolourForms(PdfDictionary? resources, HashSet<PdfDictionary> visited, CancellationToken token)
        {
            PdfDictionary? xObjects = resources?.Elements.GetDictionary("/XObject");
            if (xObjects == null)
                return;
            foreach (string name in xObjects.Elements.Keys.ToList())
            {
                token.ThrowIfCancellationRequested();
                if (Resolve(xObjects.Elements[name]) is not PdfDictionary form ||
                    form.Elements.GetName("/Subtype") != "/Form" || form.Stream == null || !visited.Add(form))
                    continue;
                if (form.Stream.IsFiltered() && !form.Stream.TryUncompress())
                    continue;
                CSequence content = ContentReader.ReadContent(form.Stream.Value);
                RecolourSequence(content);
                form.Stream.Value = content.ToContent();
                RecolourForms(form.Elements.GetDictionary("/Resources"), visited, token);
            }
        }

        private static PdfItem? Resolve(PdfItem? item) => item is PdfReference reference ? reference.Value : item;

        /// <summary>
        /// Walks the operators in order, tracking the fill and stroke colour spaces through
        /// q/Q, cs/CS and the device colour operators, and recolours every colour set in a device
        /// space. CMYK colours are replaced by the equivalent RGB operators. Colours in other
        /// spaces (patterns, separations, ICC and indexed spaces) are left unchanged.
        /// </summary>
        private static void RecolourSequence(CSequence sequence)
        {
            var stack = new Stack<(string Fill, string Stroke)>();
            string fillSpace = "/DeviceGray", strokeSpace = "/DeviceGray";
            for (int i = 0; i < sequence.Count; i++)
            {
                if (sequence[i] is not COperator op)
                    continue;
                switch (op.OpCode.OpCodeName)
                {
                    case OpCodeName.q:
                        stack.Push((fillSpace, strokeSpace));
                        break;
                    case OpCodeName.Q:
                        if (stack.Count > 0) (fillSpace, strokeSpace) = stack.Pop();
                        break;
                    case OpCodeName.cs:
                        fillSpace = (op.Operands.Count > 0 ? (op.Operands[0] as CName)?.Name : null) ?? "";
                        break;
                    case OpCodeName.CS:
                        strokeSpace = (op.Operands.Count > 0 ? (op.Operands[0] as CName)?.Name : null) ?? "";
                        break;
                    case OpCodeName.g:
                        fillSpace = "/DeviceGray";
                        RecolourOperands(op, 1);
                        break;
                    case OpCodeName.G:
                        strokeSpace = "/DeviceGray";
                        RecolourOperands(op, 1);
                        break;
                    case OpCodeName.rg:
                        fillSpace = "/DeviceRGB";
                        RecolourOperands(op, 3);
                        break;
                    case OpCodeName.RG:
                        strokeSpace = "/DeviceRGB";
                        RecolourOperands(op, 3);
                        break;
                    case OpCodeName.k:
                        fillSpace = "/DeviceRGB";
                        sequence[i] = CmykToRgbOperator(op, "rg");
                        break;
                    case OpCodeName.K:
                        strokeSpace = "/DeviceRGB";
                        sequence[i] = CmykToRgbOperator(op, "RG");
                        break;
                    case OpCodeName.sc:
                    case OpCodeName.scn:
                        sequence[i] = RecolourInSpace(op, fillSpace, "rg");
                        break;
                    case OpCodeName.SC:
                    case OpCodeName.SCN:
                        sequence[i] = RecolourInSpace(op, strokeSpace, "RG");
                        break;
                }
            }
        }

        /// <summary>
        /// sc/scn and SC/SCN in a device space: grey and RGB operands are recoloured in place,
        /// CMYK becomes an RGB operator (which also switches the space to RGB, as the rewritten
        /// colour needs).
        /// </summary>
        private static CObject RecolourInSpace(COperator op, string space, string rgbOperator)
        {
            switch (space)
            {
                case "/DeviceGray" when op.Operands.Count == 1:
                    RecolourOperands(op, 1);
                    return op;
                case "/DeviceRGB" when op.Operands.Count == 3:
                    RecolourOperands(op, 3);
                    return op;
                case "/DeviceCMYK" when op.Operands.Count == 4:
                    return CmykToRgbOperator(op, rgbOperator);
                default:
                    return op;
            }
        }

        /// <summary>Replaces the count numeric operands (grey or RGB) with their night colour.</summary>
        private static void RecolourOperands(COperator op, int count)
        {
            if (op.Operands.Count != count || !TryReadNumbers(op.Operands, out double[] values))
                return;
            double[] night = count == 1
                ? new[] { NightLightness(values[0]) }
                : NightRgb(values[0], values[1], values[2]);
            for (int i = 0; i < count; i++)
                op.Operands[i] = new CReal { Value = Math.Round(night[i], 4) };
        }

        /// <summary>A CMYK colour operator as the RGB operator of its night colour.</summary>
        private static CObject CmykToRgbOperator(COperator op, string rgbOperator)
        {
            if (op.Operands.Count != 4 || !TryReadNumbers(op.Operands, out double[] cmyk))
                return op;
            double black = Clamp(cmyk[3]);
            double[] night = NightRgb(
                (1 - Clamp(cmyk[0])) * (1 - black),
                (1 - Clamp(cmyk[1])) * (1 - black),
                (1 - Clamp(cmyk[2])) * (1 - black));
            COperator replacement = OpCodes.OperatorFromName(rgbOperator);
            foreach (double component in night)
                replacement.Operands.Add(new CReal { Value = Math.Round(component, 4) });
            return replacement;
        }

        private static bool TryReadNumbers(CSequence operands, out double[] values)
        {
            values = new double[operands.Count];
            for (int i = 0; i < operands.Count; i++)
            {
                switch (operands[i])
                {
                    case CReal real: values[i] = real.Value; break;
                    case CInteger integer: values[i] = integer.Value; break;
                    default: return false;
                }
            }
            return true;
        }

        private static double Clamp(double value) => double.IsNaN(value) ? 0 : Math.Max(0, Math.Min(1, value));

        /// <summary>Inverted lightness mapped into the dim range: 1 (white) gives 0.08, 0 gives 0.92.</summary>
        private static double NightLightness(double lightness) =>
            DarkestLightness + (1 - Clamp(lightness)) * (LightestLightness - DarkestLightness);

        /// <summary>
        /// Keeps hue and saturation and inverts lightness (HSL), so red stays red while black
        /// text turns light and a white area turns dark.
        /// </summary>
        private static double[] NightRgb(double red, double green, double blue)
        {
            red = Clamp(red); green = Clamp(green); blue = Clamp(blue);
            double max = Math.Max(red, Math.Max(green, blue));
            double min = Math.Min(red, Math.Min(green, blue));
            double lightness = (max + min) / 2;
            double hue = 0, saturation = 0;
            double delta = max - min;
            if (delta > 1e-9)
            {
                saturation = lightness > 0.5 ? delta / (2 - max - min) : delta / (max + min);
                if (max == red) hue = (green - blue) / delta + (green < blue ? 6 : 0);
                else if (max == green) hue = (blue - red) / delta + 2;
                else hue = (red - green) / delta + 4;
                hue /= 6;
            }

            double newLightness = NightLightness(lightness);
            if (saturation <= 1e-9)
                return new[] { newLightness, newLightness, newLightness };
            double q = newLightness < 0.5 ? newLightness * (1 + saturation) : newLightness + saturation - newLightness * saturation;
            double p = 2 * newLightness - q;
            return new[] { HueToRgb(p, q, hue + 1.0 / 3), HueToRgb(p, q, hue), HueToRgb(p, q, hue - 1.0 / 3) };
        }

        private static double HueToRgb(double p, double q, double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0 / 6) return p + (q - p) * 6 * t;
            if (t < 1.0 / 2) return q;
            if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
            return p;
        }
    }
}
