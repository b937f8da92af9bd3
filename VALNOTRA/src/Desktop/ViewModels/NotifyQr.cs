using QRCoder;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>Renders a string into <see cref="ServicesTabViewModel.QrPng"/>.</summary>
public static class NotifyQr
{
    /// <summary>A PNG of <paramref name="text"/> as a QR code. A failure to render yields
    /// <see langword="null"/>, never a throw.</summary>
    public static byte[]? Png(string text)
    {
        try
        {
            using QRCodeGenerator generator = new();
            using QRCodeData data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
            // Error correction level M, drawn at 8 pixels per module.
            return new PngByteQRCode(data).GetGraphic(8);
        }
        catch
        {
            // Any failure, such as text too long for a QR code, ends as a null image with no
            // error.
            return null;
        }
    }
}
