#region

using System.Diagnostics;
using IGDB.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using MeltaVel.Core.Helpers;
using MeltaVel.Core.Hubs;
using MeltaVel.Core.Models;
using MeltaVel.Core.Models.Api;
using MeltaVel.Core.Services;
using MeltaVel.Core.Utils;
using Renci.SshNet;
using Renci.SshNet.Sftp;

#endregion

namespace MeltaVel.Core.GameManagers;

public class GamesManagerFtp(
    ILogger<GamesManagerFtp> logger,
    IConfiguration configuration,
    Storage storage,
    IHubContext<AgentHub> agentHub,
    AgentStorage agentStorage,
    IOptions<FtpConfiguration> ftpConfig,
    ProcessHelper processHelper,
    UsernameConfigsService usernameConfigsService,
    IniManager iniManager
) : IGamesManager
{
    private SemaphoreSlim _lock = new(1, 1);


    /// <summary>
    ///     Informe si un chemin existe sur le serveur FTP
    /// </summary>
    /// <returns>TR true si le chemin existe</returns>
    public async Task<TR<bool>> PathExists(string path)
    {
        var token = default(CancellationToken);
        try
        {
            using var ftp = new SftpClient(ftpConfig.Value.Host, ftpConfig.Value.Port, ftpConfig.Value.User,
                ftpConfig.Value.Password);
            await ftp.ConnectAsync(token);
            if (await ftp.ExistsAsync(path, token))
            {
                logger.LogInformation("Le dossier existe : {path}", path);
                return TR<bool>.Success("Le dossier existe", true);
            }
            logger.LogWarning("Le dossier n'existe pas : {path}", path);
            return TR<bool>.Error("Le dossier n'existe pas", false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erreur lors de la vérification de l'existence du dossier {path}", path);
            return TR<bool>.Error("Erreur lors de la vérification de l'existence du dossier : " + ex.Message, false);
        }
    }

    /// <summary>
    ///     Télécharge un jeu depuis le serveur SFTP et l'installe sur le poste utilisateur
    /// </summary>
    /// <param name="gameSlug">Slug du jeu</param>
    /// <param name="username">Nom d'utilisateur du joueur</param>
    /// <returns>TR success si le téléchargement est réussi</returns>
    public async Task<TR> DownloadAndInstallGameFromSFTP(string gameSlug, string username)
    {
        var localDir = storage.LocalGamesDir;
        var gameDir = Path.Combine(localDir, gameSlug);
        var localGameSetupCmd = Path.Combine(localDir, gameSlug, "game_setup.cmd");
        var token = default(CancellationToken);

        var remoteGameDir = PathUtils.Combine("/", ftpConfig.Value.GamesDir, gameSlug);
        using var ftp = new SftpClient(ftpConfig.Value.Host, ftpConfig.Value.Port, ftpConfig.Value.User,
            ftpConfig.Value.Password);
        await ftp.ConnectAsync(token);
        var localGameDir = Path.Combine(storage.LocalGamesDir, gameSlug);


        try
        {
            logger.LogInformation("Vérification de l'existence du dossier distant {remotgeGameDir}", remoteGameDir);
            if (!await ftp.ExistsAsync(remoteGameDir, token))
            {
                logger.LogWarning("Le dossier distant n'existe pas : {remotgeGameDir}", remoteGameDir);
                return TR.Error("Le dossier distant n'existe pas : " + remoteGameDir);
            }
            
            logger.LogInformation("Le dossier distant existe : {remotgeGameDir}", remoteGameDir);

            // On prépare le téléchargement
            await agentHub.Clients.All.SendAsync("GameStatusChanged", gameSlug, "Préparation...", token);

            // On ajoute une pause de 3 secondes pour laisser le temps au FTP d'effectuer d'autres opérations
            var delayTask = Task.Delay(TimeSpan.FromSeconds(3));

            logger.LogInformation("Démarrage du listing des fichiers dans {remotgeGameDir}", remoteGameDir);
            // Pour les très gros jeux, le FTP fait un premier parcours des fichiers si on lance que la méthode GetTotalSizeAsync.
            // On passe donc par le listing des fichiers qui lui fait un parcours avant
            var fileListing = ftp.ListDirectoryAsync(remoteGameDir, token);


            // On ajoute une pause de 5 secondes pour laisser le temps au FTP d'effectuer d'autres opérations
            delayTask = Task.Delay(TimeSpan.FromSeconds(5));

            logger.LogInformation("Listing des fichiers et calcul de la taille du dossier du jeu...");
            // On définit la taille du dossier du jeu
            await agentHub.Clients.All.SendAsync("GameStatusChanged", gameSlug, "Calcul de la taille...", token);
            var totalSizeTask = GetTotalSizeAsync(ftp, remoteGameDir, token);

            // On ajoute une pause de 10 secondes pour laisser le temps au FTP d'effectuer d'autres opérations
            delayTask = Task.Delay(TimeSpan.FromSeconds(10));

            // Vérifier si totalSizeTask a terminé ou continuer à attendre
            if (await Task.WhenAny(totalSizeTask, delayTask) == delayTask)
            {
                logger.LogInformation("Still waiting for task");
                // Envoyer un message à l’utilisateur indiquant de patienter
                await agentHub.Clients.All.SendAsync("GameStatusChanged", gameSlug, "Sois patient 🤗", token);
            }


            var totalSize = await totalSizeTask;
            var sizeInGb = Math.Round(totalSize / 1024.0 / 1024 / 1024, 1);
            logger.LogInformation("Taille du dossier : {sizeInGb}Go", sizeInGb);

            await agentHub.Clients.All.SendAsync("GameStatusChanged", gameSlug, "C'est parti ! 🚀", token);

            // Initialisation de la classe pour suivre le progrès
            ulong totalDownloaded = 0;
            double totalProgress = 0;

            var sw = new Stopwatch();
            sw.Start();
            // Lancer DownloadDirectoryAsync en tant que tâche
            var downloadTask = DownloadDirectoryAsync(ftp, remoteGameDir, localGameDir, token, totalSize,
                progress =>
                {
                    totalDownloaded += progress;

                    // Calculer le pourcentage basé sur la taille totale
                    var previousProgress = totalProgress;
                    totalProgress = Math.Round(totalDownloaded / (double)totalSize * 100);

                    if (previousProgress != totalProgress)
                    {
                        agentHub.Clients.All.SendAsync("TotalProgressChanged", gameSlug, totalProgress, token);
                    }
                });

            var funnyWaitingMessages = new List<string>
            {
                "Formattage du disque dur",
                "Installation d'un virus",
                "Téléchargement de RAM",
                "Visionnage des dossiers X",
                "Installation du GPU",
                "Nettoyage du clavier",
                "Branchement de la souris",
                "Vol des mots de passes",
                "Prélèvement de 500€",
                "Activation du GPU",
                "Optimisation des pixels",
                "Mise à jour des câbles",
                "Suppression des dossiers pédo",
                "Chat avec papa sur MSN",
                "Décontamination de MST",
                "Achat d'une PS5 sur Wish",
                "Changement des piles du plug",
                "Changement de caleçon",
                "Activation des cheats"
            };

            // On boucle sur un tableau de messages pour les afficher pendant le téléchargement (sans doublons)
            var sentMessages = new List<string>();
            var random = new Random();
            var interval = TimeSpan.FromSeconds(5);

            // Boucler jusqu'à ce que la tâche de téléchargement soit terminée
            while (!downloadTask.IsCompleted)
            {
                // Si tous les messages ont déjà été envoyés, réinitialiser la liste pour les envoyer de nouveau
                if (funnyWaitingMessages.Count == 0)
                {
                    funnyWaitingMessages.AddRange(sentMessages);
                    sentMessages.Clear();
                }

                // Sélectionner un message au hasard dans le tableau
                var randomIndex = random.Next(funnyWaitingMessages.Count);
                var waitingMessage = funnyWaitingMessages[randomIndex];

                // Envoyer le message au front-end
                await agentHub.Clients.All.SendAsync("GameStatusChanged", gameSlug, waitingMessage, token);
                sentMessages.Add(waitingMessage);
                funnyWaitingMessages.RemoveAt(randomIndex);

                // Attendre l'intervalle avant de récupérer un autre message au hasard pour le front
                await Task.Delay(interval);
            }

            logger.LogInformation("Téléchargement en cours...");
            await downloadTask;
            sw.Stop();
            logger.LogInformation("Téléchargement terminé. Durée : {x}", sw.Elapsed);


            // Exécution du game_setup.cmd proprement dit
            if (File.Exists(localGameSetupCmd))
            {
                logger.LogInformation("Exécution du script de configuration : {LocalGameSetupCmd}", localGameSetupCmd);
                await processHelper.RunAsync(localGameSetupCmd, null, gameDir);
                logger.LogInformation("Script de configuration terminé : {LocalGameSetupCmd}", localGameSetupCmd);

                // On renomme le fichier game_setup pour éviter qu'il soit exécuté (.cmd -> .old)
                var newFileName = Path.ChangeExtension(localGameSetupCmd, ".old");
                if (File.Exists(newFileName))
                {
                    logger.LogInformation(
                        "Suppression de l'ancien fichier de configuration : {NewFileName}", newFileName);
                    File.Delete(newFileName);
                }

                logger.LogInformation(
                    "Renommage du fichier de configuration : {LocalGameSetupCmd} -> {NewFileName}", localGameSetupCmd,
                    newFileName);
                File.Move(localGameSetupCmd, newFileName);
            }


            // On met à jour le pseudo du joueur dans le fichier de configuration du jeu
            var game = await GetGame(gameSlug);
            await CompleteDownload(username, game);

            // Tout s'est bien passé, on informe les clients que le jeu est installé
            await agentHub.Clients.All.SendAsync("GameInstalled", game);
            logger.LogInformation("Installation terminée");
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error while downloading files");
            return TR.Error("Erreur lors du téléchargement : " + e.Message);
        }
        finally
        {
            logger.LogInformation("Déconnexion du ftp...");
            ftp.Disconnect();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        return TR.Success("Installation démarrée");
    }

    /// <summary>
    ///     Récupère la taille d'un fichier via une URL HTTP
    /// </summary>
    /// <param name="url"></param>
    /// <returns></returns>
    public async Task<long?> GetHttpFileSizeAsync(string url)
    {
        try
        {
            using var client = new HttpClient();

            // On demande les infos du fichier sans le télécharger
            var request = new HttpRequestMessage(HttpMethod.Head, url);
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
            {
                NoCache = true, NoStore = true, MustRevalidate = true, MaxAge = TimeSpan.Zero
            };
            request.Headers.Pragma.ParseAdd("no-cache");

            var response = await client.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            if (response.Content.Headers.ContentLength.HasValue)
            {
                return response.Content.Headers.ContentLength.Value;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }


    /// <summary>
    ///     Télécharge un jeu depuis une archive 7z sur le serveur SFTP et l'installe sur le poste utilisateur
    /// </summary>
    /// <param name="gameSlug"></param>
    /// <param name="username"></param>
    /// <returns></returns>
    public async Task<TR> DownloadAndInstallGameFromArchive(string gameSlug, string username)
    {
        var localArchivePath = Path.Combine(storage.LocalGamesDir, $"{gameSlug}.7z");
        var remoteFilePath = PathUtils.Combine("/", storage.CompressedGamesDir, gameSlug + ".7z");
        var gameIniFile = PathUtils.Combine("/", ftpConfig.Value.GamesDir, gameSlug, "game.ini");

        var cancellationTokenSource = new CancellationTokenSource();
        var token = cancellationTokenSource.Token;

        // Dossier d'extraction (ex: E:\Games)
        var localDir = storage.LocalGamesDir;
        var localGameIni = Path.Combine(localDir, gameSlug, "game.ini");


        try
        {
            using var ftp = new SftpClient(ftpConfig.Value.Host, ftpConfig.Value.Port, ftpConfig.Value.User,
                ftpConfig.Value.Password);
            await ftp.ConnectAsync(token);

            // Créer le dossier si nécessaire
            if (!Directory.Exists(storage.LocalGamesDir))
            {
                Directory.CreateDirectory(storage.LocalGamesDir);
            }

            // --- ÉTAPE 1 : Télécharger l’archive .7z ---
            var downloadProgress = 0;
            await DownloadFileWithProgressAsync(ftp, remoteFilePath, localArchivePath,
                progress =>
                {
                    var previousProgress = downloadProgress;
                    downloadProgress = (int)progress;
                    if (previousProgress != downloadProgress)
                    {
                        agentHub.Clients.All.SendAsync(
                            "TotalProgressChanged", gameSlug, downloadProgress, token);
                    }
                }, token);

            logger.LogInformation("Archive téléchargée dans {LocalArchivePath}", localArchivePath);

            // --- ÉTAPE 2 : Extraire l’archive avec 7z.exe ---
            await agentHub.Clients.All.SendAsync("GameStatusChanged", gameSlug, "Extraction de l’archive…", token);

            var gameDir = Path.Combine(storage.LocalGamesDir, gameSlug);
            if (!Directory.Exists(gameDir))
            {
                Directory.CreateDirectory(gameDir);
            }

            // Construit le chemin vers l’exécutable intégré
            var sevenZipPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Tools", "7z.exe");

            await Extract7zWithProgressAsync(
                sevenZipPath,
                localArchivePath,
                localDir,
                progress =>
                {
                    _ = agentHub.Clients.All.SendAsync("TotalProgressChanged", gameSlug, progress, token);
                }, token);

            logger.LogInformation("Archive extraite avec succès dans {LocalDir}", localDir);

            // Maj de la version du ini si la version a changé
            if (await ftp.ExistsAsync(gameIniFile, token))
            {
                await using var outputStream = File.Create(localGameIni);
                ftp.DownloadFile(gameIniFile, outputStream);
            }

            // --- ÉTAPE 3 : Installation & complétion ---
            var game = await GetGame(gameSlug);
            await CompleteDownload(username, game);

            await agentHub.Clients.All.SendAsync("GameInstalled", game, token);

            // Supprimer le fichier de l’archive après l’extraction
            if (File.Exists(localArchivePath))
            {
                File.Delete(localArchivePath);
                logger.LogInformation("Archive supprimée : {LocalArchivePath}", localArchivePath);
            }

            return TR.Success("Jeu téléchargé, extrait et installé !");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erreur lors du téléchargement ou extraction de l’archive");
            return TR.Error("Erreur : " + ex.Message);
        }
    }

    public async Task Extract7zWithProgressAsync(
        string exePath,
        string archivePath,
        string destinationPath,
        Action<int> onProgress,
        CancellationToken cancellationToken = default)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = exePath,
            ArgumentList = { "x", archivePath, $"-o{destinationPath}", "-y", "-bsp1", "-bso0" }, // On désactive les logs du programme
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        var process = new Process();
        process.StartInfo = startInfo;
        process.EnableRaisingEvents = true;

        try
        {
            var errorBuilder = new System.Text.StringBuilder();

            process.OutputDataReceived += (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    logger.LogDebug("[7za OUT] " + e.Data);
                    var match = System.Text.RegularExpressions.Regex.Match(e.Data, @"(\d+)%");
                    if (match.Success && int.TryParse(match.Groups[1].Value, out var percent))
                    {
                        onProgress?.Invoke(percent);
                    }
                }
            };

            process.ErrorDataReceived += (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    logger.LogError("[7za ERR] " + e.Data);
                    errorBuilder.AppendLine(e.Data);
                }
            };

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            using (cancellationToken.Register(() =>
                   {
                       try
                       {
                           if (!process.HasExited)
                           {
                               logger.LogWarning("Extraction annulée. Kill du process 7za.");
                               process.Kill();
                           }
                       }
                       catch
                       {
                       }
                   }))
            {
                await Task.Run(() => process.WaitForExit(), cancellationToken);
            }

            process.CancelOutputRead();
            process.CancelErrorRead();

            if (process.ExitCode != 0)
            {
                var errorMessage = errorBuilder.ToString();
                throw new Exception($"7za exited with code {process.ExitCode}: {errorMessage}");
            }
        }
        finally
        {
            process?.Dispose();
        }
    }

    private async Task DownloadFileWithProgressAsync(SftpClient ftp, string remoteFilePath, string localFilePath,
        Action<double> onProgress,
        CancellationToken cancellationToken = default)
    {
        var file = ftp.Get(remoteFilePath);
        var totalSize = file.Length;

        await using var fs = new FileStream(localFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
        var tcs = new TaskCompletionSource<bool>();

        void ProgressHandler(ulong transferred)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                tcs.TrySetCanceled();
                return;
            }

            if (totalSize > 0)
            {
                var progress = transferred / (double)totalSize * 100;
                onProgress(progress);
            }
        }

        ftp.BeginDownloadFile(remoteFilePath, fs, ar =>
        {
            try
            {
                ftp.EndDownloadFile(ar);
                tcs.TrySetResult(true);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        }, null, ProgressHandler);

        using (cancellationToken.Register(() => tcs.TrySetCanceled()))
        {
            await tcs.Task;
        }
    }


    /// <summary>
    ///     Récupère la liste des dossiers de jeux dans le dossier de jeux
    /// </summary>
    /// <returns></returns>
    public async Task<List<string>> GetGameFolders()
    {
        var token = default(CancellationToken);
        using var ftp = new SftpClient(ftpConfig.Value.Host, ftpConfig.Value.Port, ftpConfig.Value.User,
            ftpConfig.Value.Password);
        await ftp.ConnectAsync(token);
        var slugs = (await ftp.ListDirectoryAsync(ftpConfig.Value.GamesDir, token).ToListAsync(token))
            .Where(d => d.IsDirectory && !d.Name.StartsWith("."))
            .Select(d => d.Name)
            .OrderBy(d => d)
            .ToList()
            .Where(d => !ftp.Exists(PathUtils.Combine("/", ftpConfig.Value.GamesDir, d, "game.ini")))
            .ToList();
        slugs.Remove("_COMPRESSED_");
        return slugs;
    }

    /// <summary>
    ///     Récupère la taille d'un dossier de manière récursive
    /// </summary>
    private async Task<long> GetTotalSizeAsync(SftpClient ftp, string remoteDir, CancellationToken token)
    {
        long totalSize = 0;

        var list = await ftp.ListDirectoryAsync(remoteDir, token).ToListAsync(token);
        foreach (var entry in list)
        {
            if (entry.Name.StartsWith(".")) continue;

            if (entry.IsDirectory)
            {
                totalSize += await GetTotalSizeAsync(ftp, entry.FullName, token);
            }
            else
            {
                totalSize += entry.Length;
            }
        }

        return totalSize;
    }


    private async Task DownloadDirectoryAsync(SftpClient ftp, string remoteDir, string localDir,
        CancellationToken token,
        long totalSize, Action<ulong> onProgress)
    {
        Directory.CreateDirectory(localDir);

        var filesList = ftp.ListDirectoryAsync(remoteDir, token);

        // On sépare bien les fichiers et les dossiers
        await foreach (var entry in filesList.WithCancellation(token))
        {
            if (entry.Name.StartsWith(".")) continue;

            var localPath = Path.Combine(localDir, entry.Name);

            // On check si n'est pas un dossier
            if (entry.IsDirectory)
            {
                await DownloadDirectoryAsync(ftp, entry.FullName, localPath, token, totalSize, onProgress);
            }
            else
            {
                // On télécharge le fichier
                await using var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write);

                var previousProgress = 0UL;

                // SSH.NET rappelle sur des threads du pool, dans le désordre et même après la fin :
                // seule une hausse compte, et les derniers octets du fichier sont comptés à la fin.
                void Count(ulong progress)
                {
                    lock (fileStream)
                    {
                        if (progress <= previousProgress) return;
                        var transferred = progress - previousProgress;
                        previousProgress = progress;
                        onProgress(transferred);
                    }
                }

                // On lance le téléchargement en tâche de fond
                var result = ftp.BeginDownloadFile(entry.FullName, fileStream, null, null, Count);

                // On attend la fin du téléchargement
                await Task.Run(() => ftp.EndDownloadFile(result));
                Count((ulong)entry.Length);
            }
        }
    }


    /// <summary>
    ///     Récupère la liste de tous les jeux disponibles depuis le dossier de jeux
    /// </summary>
    /// <returns></returns>
    public async Task<List<InstallableGame>> GetAllGames(string? gamesDir = null)
    {
        var token = default(CancellationToken);
        var games = new List<InstallableGame>();

        gamesDir ??= ftpConfig.Value.GamesDir;
        if (string.IsNullOrEmpty(gamesDir))
        {
            logger.LogWarning("Games directory is not set in the configuration");
            return games;
        }

        logger.LogInformation("Getting all games from {gamesDir} on server {x}:{y}", gamesDir,
            ftpConfig.Value.Host, ftpConfig.Value.Port);
        using var ftp = new SftpClient(ftpConfig.Value.Host, ftpConfig.Value.Port, ftpConfig.Value.User,
            ftpConfig.Value.Password);
        await ftp.ConnectAsync(token);

        try
        {
            var directories = await ftp.ListDirectoryAsync(ftpConfig.Value.GamesDir, token).ToListAsync(token);

            foreach (var directory in directories)
            {
                if (directory.Name.StartsWith(".")) continue;

                // Chemin vers le fichier game.ini
                var gameIniFilePath = PathUtils.Combine("/",
                    ftpConfig.Value.GamesDir,
                    directory.Name, "game.ini");

                // Uniquement si le dossier contient un fichier game.ini
                if (!await ftp.ExistsAsync(gameIniFilePath, token)) continue;

                var game = await GetGame(directory.Name, ftp, token);
                if (game != null)
                {
                    games.Add(game);
                }
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error while getting games");
        }
        finally
        {
            ftp.Disconnect();
        }

        return games;
    }

    public async Task<InstallableGame?> GetGame(string gameSlug, SftpClient ftp, CancellationToken token)
    {
        InstallableGame? game = null;

        try
        {
            var gameDirPath = PathUtils.Combine("/", ftpConfig.Value.GamesDir,
                gameSlug);
            // Vérifie que le dossier du jeu existe
            if (!ftp.Exists(gameDirPath))
            {
                logger.LogWarning("Couldn't find the corresponding directory {gameslug}", gameSlug);
                return null;
            }

            var foundGameDirectory = ftp.Get(gameDirPath);

            var iniFileName = "game.ini";
            var iniFilePath = PathUtils.Combine("/", ftpConfig.Value.GamesDir,
                foundGameDirectory.Name, iniFileName);

            // Vérification de l'existence du fichier game.ini
            if (!await ftp.ExistsAsync(iniFilePath, token))
            {
                logger.LogWarning("Game {g} doesn't have a game.ini file", foundGameDirectory.Name);
                return null;
            }

            // Lecture du fichier .ini
            var iniContent = ftp.ReadAllText(iniFilePath);
            game = iniManager.ReadGameIni(iniContent);

            game.FolderSlug = foundGameDirectory.Name;


            // Vérification à partir des noms de fichiers
            var resourcesDir = PathUtils.Combine("/", ftpConfig.Value.GamesDir,
                foundGameDirectory.Name, "resources");
            if (await ftp.ExistsAsync(resourcesDir, token))
            {
                // Cover
                var coverPath = PathUtils.Combine("/", resourcesDir, game.Cover);
                if (await ftp.ExistsAsync(coverPath, token))
                {
                    game.Cover = Path.GetFileName(coverPath);
                }

                // Récupérer les screenshots listés im <game>/resources qui commencent par "screenshot" et qui se terminent par ".jpg"
                var files = (await ftp.ListDirectoryAsync(resourcesDir, token).ToListAsync(token)).Where(f =>
                    f.Name.StartsWith("screenshot") && f.Name.EndsWith(".jpg"));


                foreach (var screenshot in files)
                {
                    game.Screenshots.Add(screenshot.Name);
                }
            }

            game.IsCompressedAvailable = await ftp.ExistsAsync(
                PathUtils.Combine("/", storage.CompressedGamesDir, game.FolderSlug + ".7z"), token);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error while getting game");
        }

        return game;
    }

    /// <summary>
    ///     Récupère un jeu par son slug depuis le serveur FTPS
    /// </summary>
    /// <param name="gameSlug">Slug du jeu</param>
    /// <returns>Le jeu</returns>
    public async Task<InstallableGame?> GetGame(string gameSlug)
    {
        var token = default(CancellationToken);

        InstallableGame? game = null;

        using var ftp = new SftpClient(ftpConfig.Value.Host, ftpConfig.Value.Port, ftpConfig.Value.User,
            ftpConfig.Value.Password);
        await ftp.ConnectAsync(token);

        try
        {
            game = await GetGame(gameSlug, ftp, token);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error while getting game");
        }
        finally
        {
            ftp.Disconnect();
        }

        return game;
    }

    /// <summary>
    ///     Ajoute un jeu officiellement sur le serveur
    /// </summary>
    /// <param name="game"></param>
    /// <returns></returns>
    public async Task<TR> AddGame(AddGameModel game)
    {
        var token = default(CancellationToken);


        if (string.IsNullOrEmpty(game.FolderSlug))
        {
            return TR.Error("Folder slug is empty");
        }

        using var ftp = new SftpClient(ftpConfig.Value.Host, ftpConfig.Value.Port, ftpConfig.Value.User,
            ftpConfig.Value.Password);
        await ftp.ConnectAsync(token);

        var gameDir = PathUtils.Combine("/", ftpConfig.Value.GamesDir,
            game.FolderSlug);
        var resourcesDir = PathUtils.Combine("/", gameDir, "resources");
        var localResourcesDir = storage.LocalResourcesDir;

        // Création du dossier du jeu et de ses ressources dans le serveur FTP s'ils n'existent pas
        if (!await EnsureDirectoryExistsAsync(ftp, gameDir, token) || !await EnsureDirectoryExistsAsync(ftp, resourcesDir, token))
            return TR.Error("FTP Permission denied while accessing directory " + gameDir);

        // Dossier de ressources temporaire local
        if (!EnsureLocalDirectoryExists(localResourcesDir))
            return TR.Error("FTP Permission denied while accessing directory " + localResourcesDir);

        var installableGame = new InstallableGame
        {
            Title = game.Title,
            Description = game.Description,
            FolderSlug = game.FolderSlug,
            StartCommand = game.StartCommand,
            Genres = game.Genres,
            SizeGb = game.Size,
            MaxPlayers = game.MaxPlayers,
            MainProcessName = game.MainProcessName,
            UseNotifications = game.UseNotifications,
            GameModes = game.GameModes,
            IsFeatured = game.IsFeatured,
            DateAdded = game.DateAdded,
            DateUpdated = game.DateUpdated
        };


        if (game.Cover.Count > 0)
        {
            var firstCover = game.Cover.First();
            var coverPath = PathUtils.Combine("/", resourcesDir, firstCover.Key);
            if (!await UploadFileAsync(ftp, coverPath, firstCover.Value, token))
                return TR.Error("Error uploading cover to " + coverPath);

            installableGame.Cover = firstCover.Key;
        }

        if (game.Screenshots.Count > 0)
        {
            foreach (var screenshot in game.Screenshots)
            {
                var screenshotPath = PathUtils.Combine("/", resourcesDir, screenshot.Key);
                if (!await UploadFileAsync(ftp, screenshotPath, screenshot.Value, token))
                    return TR.Error("Error uploading screenshot to " + screenshotPath);

                installableGame.Screenshots.Add(screenshot.Key);
            }
        }

        if (game.Logo.Count > 0)
        {
            var firstLogo = game.Logo.First();
            var logoPath = PathUtils.Combine("/", resourcesDir, firstLogo.Key);
            if (!await UploadFileAsync(ftp, logoPath, firstLogo.Value, token))
                return TR.Error("Error uploading logo to " + logoPath);

            installableGame.Logo = firstLogo.Key;
        }

        // Création du fichier game.ini
        var iniFile = PathUtils.Combine("/", gameDir, "game.ini");
        logger.LogInformation("Creating ini file {f}", iniFile);
        try
        {
            var iniContent = iniManager.ConvertToIni(installableGame);
            await using var stream = ftp.CreateText(iniFile);
            await stream.WriteAsync(iniContent);
            storage.Games[installableGame.FolderSlug] = installableGame;
            return TR.Success("Game created");
        }
        catch (Exception e)
        {
            return TR.Error("Error while creating ini file " + iniFile + " : " + e.Message);
        }
    }


    /// <summary>
    ///     Écrit un fichier depuis une orniginie base64
    ///     <example>
    ///         <paramref name="base64Content" /> : /j/4AAQSkZJRgABAQEAlgCWAAD/2wBDAAMCAgMCAgMDAwMEAwMEBQgFBQQEBQ31BQU..
    ///     </example>
    /// </summary>
    /// <param name="ftp"></param>
    /// <param name="path"></param>
    /// <param name="base64Content"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    private async Task<bool> UploadFileAsync(SftpClient ftp, string path, string base64Content,
        CancellationToken token)
    {
        try
        {
            //si on reçoit un dataurl on enlève le préfixe pour ne garder que le base64
            if (base64Content.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
            {
                var commaIndex = base64Content.IndexOf(',');
                if (commaIndex > -1)
                    base64Content = base64Content.Substring(commaIndex + 1);
            }

            var bytes = Convert.FromBase64String(base64Content);
            await using var stream = ftp.CreateText(path);

            // On écrit les octets dans le fichier
            await stream.BaseStream.WriteAsync(bytes, token);

            logger.LogInformation("File uploaded to {path}", path);
            return true;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error while uploading file to {path}", path);
            return false;
        }
    }

    /// <summary>
    ///     Vérifie si un dossier existe sur le serveur FTP et le crée si nécessaire
    /// </summary>
    /// <param name="ftp"></param>
    /// <param name="directory"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    private async Task<bool> EnsureDirectoryExistsAsync(SftpClient ftp, string directory, CancellationToken token)
    {
        if (await ftp.ExistsAsync(directory, token))
        {
            logger.LogInformation("Directory {directory} already exists", directory);
            return true;
        }

        try
        {
            logger.LogInformation("Creating directory {directory}", directory);
            await ftp.CreateDirectoryAsync(directory, token);
            return true;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error while creating the directory {directory}", directory);
            return false;
        }
    }

    /// <summary>
    ///     Écrit un fichier depuis une orniginie base64
    ///     <example>
    ///         <paramref name="base64Content" /> : /j/4AAQSkZJRgABAQEAlgCWAAD/2wBDAAMCAgMCAgMDAwMEAwMEBQgFBQQEBQ31BQU..
    ///     </example>
    /// </summary>
    /// <param name="path"></param>
    /// <param name="base64Content"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    private async Task<bool> UploadFileAsync(string path, string base64Content, CancellationToken token)
    {
        try
        {
            //si on reçoit un dataurl on enlève le préfixe pour ne garder que le base64
            if (base64Content.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
            {
                var commaIndex = base64Content.IndexOf(',');
                if (commaIndex > -1)
                    base64Content = base64Content.Substring(commaIndex + 1);
            }

            var bytes = Convert.FromBase64String(base64Content);
            await File.WriteAllBytesAsync(path, bytes, token);

            logger.LogInformation("File uploaded to {path}", path);
            return true;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error while uploading file to {path}", path);
            return false;
        }
    }

    /// <summary>
    ///     Vérifie si un dossier local existe et le crée si nécessaire
    /// </summary>
    /// <param name="directory"></param>
    /// <returns></returns>
    private bool EnsureLocalDirectoryExists(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                logger.LogInformation("Directory {directory} already exists", directory);
                return true;
            }

            logger.LogInformation("Creating directory {directory}", directory);
            Directory.CreateDirectory(directory);
            return true;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error while creating the directory {directory}", directory);
            return false;
        }
    }


    /// <summary>
    ///     Télécharge une ressource d'un jeu depuis le serveur FTPS
    /// </summary>
    /// <param name="gameSlug">Slug du jeu</param>
    /// <param name="resourceName">Le nom de la ressource à télécharger</param>
    /// <param name="localPath">Le chemin local où sauvegarder la ressource</param>
    public async Task DownloadResource(string gameSlug, string resourceName, string localPath)
    {
        await _lock.WaitAsync();
        try
        {
            var token = default(CancellationToken);
            using var ftp = new SftpClient(ftpConfig.Value.Host, ftpConfig.Value.Port, ftpConfig.Value.User,
                ftpConfig.Value.Password);
            await ftp.ConnectAsync(token);

            var gamesDir = ftpConfig.Value.GamesDir;
            var gameDir = PathUtils.Combine("/", gamesDir, gameSlug);
            var resource = PathUtils.Combine("/", gameDir, "resources", resourceName);
            if (!await ftp.ExistsAsync(resource, token)) return;

            var directory = Path.GetDirectoryName(localPath);
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);

            // Télécharger et sauvegarder la ressource
            await using (var stream = new FileStream(localPath, FileMode.Create, FileAccess.Write))
                ftp.DownloadFile(resource, stream);
            if (File.Exists(localPath))
            {
                logger.LogInformation("Resource downloaded to {localPath}", localPath);
                var bytes = await File.ReadAllBytesAsync(localPath);
                await File.WriteAllBytesAsync(localPath, bytes);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    public Task<bool> IsServerDetected()
    {
        return Task.FromResult(false);
    }

    /// <summary>
    ///     Retourne la taille d'un jeu
    /// </summary>
    /// <param name="gameSlug"></param>
    /// <returns></returns>
    public async Task<double> GetGameSize(string gameSlug)
    {
        var token = default(CancellationToken);

        var size = -1.0d;

        using var ftp = new SftpClient(ftpConfig.Value.Host, ftpConfig.Value.Port, ftpConfig.Value.User,
            ftpConfig.Value.Password);
        await ftp.ConnectAsync(token);

        try
        {
            var gameDirectory = PathUtils.Combine("/", ftpConfig.Value.GamesDir, gameSlug);

            if (!ftp.Exists(gameDirectory))
            {
                logger.LogWarning("Couldn't find the corresponding directory {gameslug}", gameSlug);
                return -1;
            }

            var gameDir = ftp.Get(gameDirectory);

            // On récupère la taille du dossier
            await ftp.ListDirectoryAsync(gameDirectory, token).ToListAsync(token);


            size = await GetTotalSizeAsync(ftp, gameDirectory, token);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error while getting game size");
            return -1;
        }
        finally
        {
            ftp.Disconnect();
        }

        return Math.Round(size / 1024.0 / 1024 / 1024, 1);
    }

    /// <summary>
    ///     Récupère la liste des fichiers exécutables de démarrage du jeu
    /// </summary>
    /// <param name="gameSlug"></param>
    /// <returns></returns>
    public async Task<List<string>> ListGameStartExecutables(string gameSlug)
    {
        var token = default(CancellationToken);

        using var ftp = new SftpClient(ftpConfig.Value.Host, ftpConfig.Value.Port, ftpConfig.Value.User,
            ftpConfig.Value.Password);
        await ftp.ConnectAsync(token);

        try
        {
            // Chemin vers le fichier game_start.cmd
            var gameStartFile = PathUtils.Combine("/", ftpConfig.Value.GamesDir,
                gameSlug, "game_start.cmd");

            // Vérifier si le fichier existe
            if (!await ftp.ExistsAsync(gameStartFile, token))
            {
                return [];
            }

            // On lit le fichier et on récupère la liste des .exe (sans doublon)
            return System.Text.RegularExpressions.Regex.Matches(ftp.ReadAllText(gameStartFile), @"\\([^\\""]+\.exe)""")
                .Where(m => m is { Success: true, Groups.Count: > 1 })
                .Select(m => m.Groups[1].Value)
                .Distinct()
                .ToList();
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error while getting game size");
        }
        finally
        {
            ftp.Disconnect();
        }

        return [];
    }

    /// <summary>
    ///     Supprime un jeu du serveur
    /// </summary>
    /// <param name="game">Jeu à supprimer</param>
    /// <returns>TR True si le jeu a bien été supprimé</returns>
    public async Task<bool> RemoveGame(InstallableGame game)
    {
        var token = default(CancellationToken);

        try
        {
            // On supprime le fichier game.ini
            var gameIniPath = PathUtils.Combine("/", ftpConfig.Value.GamesDir, game.FolderSlug, "game.ini");


            using var ftp = new SftpClient(ftpConfig.Value.Host, ftpConfig.Value.Port, ftpConfig.Value.User,
                ftpConfig.Value.Password);
            await ftp.ConnectAsync(token);

            if (await ftp.ExistsAsync(gameIniPath, token))
            {
                await ftp.DeleteFileAsync(gameIniPath, token);
            }

            // on retire du storage
            if (storage.Games.ContainsKey(game.FolderSlug))
            {
                storage.Games.TryRemove(game.FolderSlug, out _);
            }

            return true;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error while removing game {game}", game.FolderSlug);
        }

        return false;
    }

    /// <summary>
    ///     Informe au serveur que le téléchargement est terminé pour l'utilisateur
    /// </summary>
    /// <param name="username"></param>
    /// <param name="game"></param>
    public async Task CompleteDownload(string username, InstallableGame game)
    {
        var accountNameFile = "";
        try
        {
            // Si le slug n'est pas dans le fichier de configuration, on arrête le traitement
            var config =
                agentStorage.UsernameFileConfigs.FirstOrDefault(c =>
                    c.FolderSlug.Equals(game.FolderSlug, StringComparison.CurrentCultureIgnoreCase));
            if (config == null)
            {
                await agentHub.Clients.All.SendAsync(
                    "NoGameConfig",
                    game.Title);
                return;
            }

            logger.LogInformation("Configuration de nom d'utilisateur trouvée. Type : {x}", config.ConfigType);

            // on récupère la localisation de la config
            accountNameFile = usernameConfigsService.EvaluateVariables(config.Path, game.FolderSlug);
            Directory.CreateDirectory(Path.GetDirectoryName(accountNameFile));

            switch (config.ConfigType)
            {
                case "SimpleFile":
                    await File.WriteAllTextAsync(accountNameFile, username);
                    break;

                case "ReplaceInFile":
                    var newValue = config.Variable.Replace("%PLAYER_NAME%", username);
                    // Lire le fichier en tant que tableau de bytes
                    await usernameConfigsService.ReplaceInFileAsync(accountNameFile, config.Variable, newValue);
                    break;
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Erreur lors de la mise à jour du pseudo dans le fichier de configuration {x}", accountNameFile);
        }
    }

    /// <summary>
    ///     Met à jour la propriété IsFeatured d'un jeu sur le FTP
    /// </summary>
    /// <param name="folderSlug">Le slug du dossier (identifiant unique du jeu)</param>
    /// <param name="isFeatured">La nouvelle valeur pour IsFeatured</param>
    public async Task SetGameIsFeatured(string folderSlug, bool isFeatured)
    {
        var token = default(CancellationToken);

        try
        {
            var gameIniPath = PathUtils.Combine("/", ftpConfig.Value.GamesDir, folderSlug, "game.ini");

            using var ftp = new SftpClient(ftpConfig.Value.Host, ftpConfig.Value.Port, ftpConfig.Value.User,
                ftpConfig.Value.Password);
            await ftp.ConnectAsync(token);

            if (await ftp.ExistsAsync(gameIniPath, token))
            {
                // Lire le contenu actuel
                var iniContent = ftp.ReadAllText(gameIniPath);
                var existingGame = iniManager.ReadGameIni(iniContent);

                // Modifier uniquement le mode vedette
                existingGame.IsFeatured = isFeatured;
                existingGame.FolderSlug = folderSlug; // Assurer la cohérence

                // Sauvegarder les modifications
                iniContent = iniManager.ConvertToIni(existingGame);
                ftp.WriteAllText(gameIniPath, iniContent);
            }
            
            if (storage.Games.TryGetValue(folderSlug, out var game))
            {
                game.IsFeatured = isFeatured;
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Erreur lors de la mise à jour du mode vedette pour {x}", folderSlug);
        }
    }
}
