using MeltaVel.Core.Models;
using MeltaVel.Core.Services;

namespace MeltaVel.Core.GameManagers;

/// <summary>
/// Classe de gestion des jeux.
/// </summary>
public class LocalGamesManager
{
    private Storage _storage;
    private IniManager _iniManager;

    public LocalGamesManager(Storage storage, IniManager iniManager)
    {
        _storage = storage;
        _iniManager = iniManager;
    }



    /// <summary>
    /// Détecte la présence des jeux dans le dossier de jeux local
    /// </summary>
    /// <returns>Liste des jeux trouvés</returns>
    public async Task<List<InstallableGame>> GetAllGames(string? gamesDir = null)
    {
        List<InstallableGame> games = new List<InstallableGame>();

        // vérifie si le dossier local des jeux existe
        if (!Directory.Exists(gamesDir))
        {
            // Thrown also when gamesDir is null, since Directory.Exists returns false for a null
            // path; callers must pass a folder even though the parameter is optional.
            throw new DirectoryNotFoundException($"Le dossier de jeux {gamesDir} n'existe pas");
        }
        else
        {
            // vérifie si le jeu est présent dans chaque sous-dossier.
            foreach (string dir in Directory.GetDirectories(gamesDir))
            {
                // Vérifie si le jeux est installable
                if (File.Exists(Path.Combine(dir, "game.ini")))
                {
                    // Awaited one folder at a time, so games come back in the order
                    // Directory.GetDirectories returns them.
                    InstallableGame game = await GetGame(dir);

                    // Installed means a game.ini exists under the same folder name in the local
                    // games dir, which overrides the looser directory check done in GetGame.
                    game.IsInstalled = File.Exists(Path.Combine(_storage.LocalGamesDir, game.FolderSlug, "game.ini"));

                    games.Add(game);
                }
            }
        }
       
        

        return games;
    }



    public async Task<InstallableGame> GetGame(string gameFolder)
    {
        string iniPath = Path.Combine(gameFolder, "game.ini");
        if (!File.Exists(iniPath))
        {
            throw new FileNotFoundException("Le fichier game.ini n'existe pas");
        }

        // lit le fichier game.ini
        InstallableGame installableGame = _iniManager.ReadGameIni(iniPath, true);
        // The slug is the last segment of the folder path, so renaming a folder changes the game's
        // identity.
        installableGame.FolderSlug = Path.GetFileName(gameFolder);
        // Only checks that the folder exists; an empty or partial install counts as installed
        // here.
        installableGame.IsInstalled = Directory.Exists(Path.Combine(_storage.LocalGamesDir, installableGame.FolderSlug));

        return installableGame;

    }

    


}
