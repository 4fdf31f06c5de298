/*
 * Draws the QR codes the mobile-app pairing page shows, one per address the app can reach the
 * connector on. The codes are made with the QRCoder package at medium error correction, black on
 * white with the standard quiet zone, and handed back as bitmaps with the inset the page leaves
 * around each code on its tile.
 */
using System.Drawing;
using QRCoder;

namespace ralveRio
{
    partial class Program
    {
        /// <summary>
        /// One rendered code: the bitmap (quiet zone included) and the inset in pixels to keep
        /// around it on its tile.
        /// </summary>
        internal sealed class MobileQrCode
        {
            public Bitmap Image { get; init; } = null!;
            public int Margin { get; init; }
        }

        internal static class MobileQrCodeRenderer
        {
            /// <summary>
            /// Pixels per QR module; a typical pairing URL gives a 33-module code, about 200 px
            /// with its quiet zone, so the tile scales it only a little.
            /// </summary>
            private const int PixelsPerModule = 6;
            private const int TileInset = 10;

            internal static MobileQrCode Create(string url)
            {
                using var generator = new QRCodeGenerator();
                using QRCodeData data = generator.CreateQrCode(url ?? "", QRCodeGenerator.ECCLevel.M);
                using var code = new QRCode(data);
                return new MobileQrCode
                {
                    Image = code.GetGraphic(PixelsPerModule, Color.Black, Color.White, true),
                    Margin = TileInset
                };
            }
        }
    }
}
