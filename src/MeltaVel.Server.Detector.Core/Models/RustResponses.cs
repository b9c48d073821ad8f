/*
 * Turns Rust RCON replies into typed objects: a JSON array of players becomes
 * RustPlayerListResponse, and plain-text STATUS output is read field by field with regexes into
 * RustStatusResponse. Both parsers return an object even when parsing fails and write the error to
 * the console. Callers therefore get empty lists or default fields instead of exceptions.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MeltaVel.Server.Detector.Core.Models;
public class RustPlayerListResponse
{
    public List<RustPlayerInfo> Players { get; set; } = new();
    
    public static RustPlayerListResponse FromJson(string json)
    {
        try
        {
            // Property names match case-insensitively; a literal JSON null deserializes to null
            // and becomes an empty list.
            var players = JsonSerializer.Deserialize<List<RustPlayerInfo>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return new RustPlayerListResponse { Players = players ?? new() };
        }
        catch (Exception ex)
        {
            Console.WriteLine("❌ Erreur parsing playerlist: " + ex.Message);
            return new RustPlayerListResponse();
        }
    }
}

public class RustStatusResponse
{
    public string Hostname { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Map { get; set; } = string.Empty;
    public int Players { get; set; }
    public int MaxPlayers { get; set; }
    public int Queued { get; set; }
    public int Joining { get; set; }

    public static RustStatusResponse FromText(string raw)
    {
        var result = new RustStatusResponse();

        try
        {
            // Each field is matched on its own, so a missing line leaves only that property empty
            // or zero; (.+) stops at the line end because . excludes newline, and Trim drops a
            // trailing carriage return.
            var hostnameMatch = Regex.Match(raw, @"hostname:\s*(.+)");
            if (hostnameMatch.Success)
            {
                result.Hostname = hostnameMatch.Groups[1].Value.Trim();
            }

            var versionMatch = Regex.Match(raw, @"version\s*:\s*(.+)");
            if (versionMatch.Success)
            {
                result.Version = versionMatch.Groups[1].Value.Trim();
            }

            var mapMatch = Regex.Match(raw, @"map\s*:\s*(.+)");
            if (mapMatch.Success)
            {
                result.Map = mapMatch.Groups[1].Value.Trim();
            }

            // Example: "players : 3 (50 max) (0 queued) (1 joining)" gives Players 3, MaxPlayers
            // 50, Queued 0, Joining 1; if any part of the pattern differs, all four stay 0.
            var playerMatch = Regex.Match(raw, @"players\s*:\s*(\d+)\s*\((\d+)\s*max\)\s*\((\d+)\s*queued\)\s*\((\d+)\s*joining\)");
            if (playerMatch.Success)
            {
                result.Players = int.Parse(playerMatch.Groups[1].Value);
                result.MaxPlayers = int.Parse(playerMatch.Groups[2].Value);
                result.Queued = int.Parse(playerMatch.Groups[3].Value);
                result.Joining = int.Parse(playerMatch.Groups[4].Value);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ Erreur parsing STATUS: {ex.Message}");
        }

        return result;
    }

    public override string ToString()
    {
        return $"{Hostname} — {Map} | {Players}/{MaxPlayers} joueurs (Queued: {Queued}, Joining: {Joining})";
    }
}
