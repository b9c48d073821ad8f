using MeltaVel.Core.Performances;

namespace MeltaVel.Core.Processes;

/// <summary>
/// Interface représentatning un gestionnaire de tâches de métriques système (CPU, RAM...).
/// </summary>
public interface IPerformanceTaskManager
{
    /// <summary>
    /// Démarre la collecte de métriques pour un utilisateur connecté.
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="cancellationToken"></param>
    void StartTask(string connectionId, CancellationToken cancellationToken);

    /// <summary>
    /// Arrête la collecte de métriques pour un utilisateur connecté.
    /// </summary>
    /// <param name="connectionId"></param>
    void StopTask(string connectionId);
}
