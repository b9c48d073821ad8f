// Déclare l'espace de noms importé par IPerformanceTaskManager.cs, dont l'implémentation viendra ici.
// Ce fichier peut disparaître dès qu'un type y est déclaré.
namespace MeltaVel.Core.Performances
{
}
