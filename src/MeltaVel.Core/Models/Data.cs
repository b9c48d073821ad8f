/*
 * Describes the JSON shape of a game-lookup response for System.Text.Json deserialization.
 * `SteamGridGameApiResponse` is the root: it holds a success flag and a `Data` object. `Data`
 * branches into platform details (steam → metadata → image variants), basic game info, header and
 * logo assets, and asset totals. Nearly all scalar properties are nullable, so absent keys stay
 * null instead of becoming zero or false. Mapping relies on `[JsonPropertyName]`, and by default
 * any key with no matching property is ignored.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MeltaVel.Core.Models
{
    public class Data
    {

        [JsonPropertyName("platforms")]
        public Platforms Platforms { get; set; }

        [JsonPropertyName("game")]
        public GameInfo Game { get; set; }

        [JsonPropertyName("header")]
        public Header Header { get; set; }

        [JsonPropertyName("logo")]
        public Logo Logo { get; set; }

        [JsonPropertyName("totals")]
        public Totals Totals { get; set; }

        /// <summary>
        /// Typed as object, so System.Text.Json keeps whatever JSON arrives here as a `JsonElement`
        /// rather than a fixed shape.
        /// </summary>
        [JsonPropertyName("itad")]
        public object Itad { get; set; }
    }

    public class GameInfo
    {

        [JsonPropertyName("id")]
        public int? Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>
        /// An integer, not a date type; any conversion is left to the consumer.
        /// </summary>
        [JsonPropertyName("release_date")]
        public int? ReleaseDate { get; set; }

        /// <summary>
        /// Starts empty, so the list always exists even when the key is absent.
        /// </summary>
        [JsonPropertyName("types")]
        public List<string> Types { get; set; } = new();

        [JsonPropertyName("verified")]
        public bool? Verified { get; set; }
    }

    public class Header
    {

        [JsonPropertyName("external")]
        public bool? External { get; set; }

        /// <summary>
        /// The JSON key is matched literally as written in the attribute, so a payload that uses a
        /// different spelling leaves this property null.
        /// </summary>
        [JsonPropertyName("externa_url")]
        public string ExternaUrl { get; set; }

        /// <summary>
        /// Object-typed like `Itad`, so the asset can be an object, a string or null without
        /// failing deserialization.
        /// </summary>
        [JsonPropertyName("asset")]
        public object Asset { get; set; }


    }
    /// <summary>
    /// `HeaderImageFull`, `Image` and `Image2x` each map only the "english" key; other language
    /// keys in the payload are dropped.
    /// </summary>
    public class HeaderImageFull
    {
        [JsonPropertyName("english")]
        public string English { get; set; }
    }

    public class Image
    {

        [JsonPropertyName("english")]
        public string English { get; set; }

    }

    public class Image2x
    {

        [JsonPropertyName("english")]
        public string English { get; set; }

    }
    /// <summary>
    /// Pairs a standard image with an `Image2x` variant; `LibraryLogoFull` below has only the
    /// standard one.
    /// </summary>
    public class LibraryCapsuleFull
    {
        [JsonPropertyName("image")]
        public Image Image { get; set; }

        [JsonPropertyName("image2x")]
        public Image2x Image2x { get; set; }

    }

    public class LibraryHeroFull
    {
        [JsonPropertyName("image")]
        public Image Image { get; set; }

        [JsonPropertyName("image2x")]
        public Image2x Image2x { get; set; }

    }

    public class LibraryLogoFull
    {
        [JsonPropertyName("image")]
        public Image Image { get; set; }
    }

    public class Logo
    {

        [JsonPropertyName("external")]
        public bool? External { get; set; }

        [JsonPropertyName("externa_url")]
        public string ExternaUrl { get; set; }

        [JsonPropertyName("asset")]
        public object Asset { get; set; }


    }

    public class Metadata
    {

        /// <summary>
        /// The plain string fields that follow sit beside their `*_full` counterparts at the end of
        /// this class, which hold the per-language image objects.
        /// </summary>
        [JsonPropertyName("store_asset_mtime")]
        public int? StoreAssetMtime { get; set; }

        [JsonPropertyName("library_capsule")]
        public string LibraryCapsule { get; set; }

        [JsonPropertyName("library_logo")]
        public string LibraryLogo { get; set; }

        [JsonPropertyName("library_hero")]
        public string LibraryHero { get; set; }

        [JsonPropertyName("steam_release_date")]
        public int? SteamReleaseDate { get; set; }

        /// <summary>
        /// Object rather than int, unlike `SteamReleaseDate`, so the payload may supply any JSON
        /// type here.
        /// </summary>
        [JsonPropertyName("original_release_date")]
        public object OriginalReleaseDate { get; set; }

        [JsonPropertyName("logo_position")]
        public string LogoPosition { get; set; }

        [JsonPropertyName("header_image")]
        public string HeaderImage { get; set; }

        [JsonPropertyName("clienticon")]
        public string Clienticon { get; set; }

        [JsonPropertyName("icon")]
        public string Icon { get; set; }

        [JsonPropertyName("header_image_full")]
        public HeaderImageFull HeaderImageFull { get; set; }

        [JsonPropertyName("library_capsule_full")]
        public LibraryCapsuleFull LibraryCapsuleFull { get; set; }

        [JsonPropertyName("library_hero_full")]
        public LibraryHeroFull LibraryHeroFull { get; set; }

        [JsonPropertyName("library_logo_full")]
        public LibraryLogoFull LibraryLogoFull { get; set; }
    }

    /// <summary>
    /// Only a steam entry is mapped; any other platform keys are ignored.
    /// </summary>
    public class Platforms
    {

        [JsonPropertyName("steam")]
        public Steam Steam { get; set; }
    }

    /// <summary>
    /// Check `Success` before using `Data`: both are nullable, and `Data` can be missing.
    /// </summary>
    public class SteamGridGameApiResponse
    {

        [JsonPropertyName("success")]
        public bool? Success { get; set; }

        [JsonPropertyName("data")]
        public Data Data { get; set; }
    }

    /// <summary>
    /// `Id` is a string while `GameId` is a nullable integer, so the two keys arrive in different
    /// JSON types.
    /// </summary>
    public class Steam
    {

        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("gameId")]
        public int? GameId { get; set; }

        [JsonPropertyName("metadata")]
        public Metadata Metadata { get; set; }
    }

    /// <summary>
    /// Each count stays null when its key is absent, which keeps "not reported" distinct from zero.
    /// </summary>
    public class Totals
    {

        [JsonPropertyName("grids")]
        public int? Grids { get; set; }

        [JsonPropertyName("heroes")]
        public int? Heroes { get; set; }

        [JsonPropertyName("logos")]
        public int? Logos { get; set; }

        [JsonPropertyName("icons")]
        public int? Icons { get; set; }

    }

}
