/*
 * Renders text as a PNG QR code, medium error correction, ten pixels per module.
 */
using QRCoder;

namespace Qs.Client;

public static class QrCodes
{
    public static byte[] Png(string text) => PngByteQRCodeHelper.GetQRCode(text, QRCodeGenerator.ECCLevel.M, 10);
}
