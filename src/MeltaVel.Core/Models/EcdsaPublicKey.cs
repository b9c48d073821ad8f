using System.Text.Json.Serialization;

namespace MeltaVel.Core.Models;

/// <summary>
/// Clé publique EC (P-521) au format JWK : coordonnées x et y en base64url.
/// </summary>
public class EcdsaPublicKey
{
    [JsonPropertyName("x")]
    public string X { get; set; }

    [JsonPropertyName("y")]
    public string Y { get; set; }
}
