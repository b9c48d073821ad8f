using Flurl.Http;
using SkiaSharp;

namespace MeltaVel.Core.Helpers
{
    public static class ImageConverter
    {
        /// <summary>
        /// Convertit une URL d'image en Base64 sans stocker le fichier
        /// </summary>
        /// <param name="imageUrl">URL de l'image</param>
        /// <param name="format">Format d'encodage de l'image (par défaut PNG)</param>
        /// <returns>Chaîne Base64 de l'image</returns>
        public static async Task<string> ConvertImageUrlToBase64Async(string imageUrl, SKEncodedImageFormat format = SKEncodedImageFormat.Png)
        {
            try
            {
                // Télécharger l'image en tant que tableau d'octets
                var imageBytes = await imageUrl.GetBytesAsync();

                // Decoding and re-encoding gives the requested format whatever the source format
                // was. Decode returns null for bytes it cannot read.
                using (var skBitmap = SKBitmap.Decode(imageBytes))
                {
                    if (skBitmap == null)
                        throw new ArgumentException("L'URL ne pointe pas vers une image valide.");

                    // Quality 100 is the highest setting. PNG, being lossless, ignores it.
                    using (var skImage = SKImage.FromBitmap(skBitmap))
                    using (var data = skImage.Encode(format, 100))
                    using (var stream = data.AsStream())
                    {
                        var buffer = new byte[stream.Length];
                        await stream.ReadAsync(buffer, 0, (int)stream.Length);
                        return Convert.ToBase64String(buffer);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in download, decoding or encoding, including the invalid-image
                // ArgumentException above, surfaces as a plain Exception carrying only the inner
                // message.
                throw new Exception("Erreur lors de la conversion : " + ex.Message);
            }
        }
    }
}
