using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Linq;

namespace MeltaVel.Core.Attributes;

/// <summary>
/// Grants access to the admin role or any role named in Roles, answering 401 when not authenticated
/// and 403 when authenticated but in none of the roles.
/// </summary>
public class AuthorizeAdminOrAttribute : AuthorizeAttribute, IAuthorizationFilter
{
    public string Roles { get; set; }

    public void OnAuthorization(AuthorizationFilterContext context)
    {
        var user = context.HttpContext.User;

        // Vérifier si l'utilisateur est authentifié
        if (!user.Identity.IsAuthenticated)
        {
            // L'utilisateur n'est pas authentifié, retourner 401
            context.Result = new StatusCodeResult(401);
            // Stops here so an anonymous caller gets 401 and never reaches the role check.
            return;
        }

        // Vérifier si l'utilisateur appartient au rôle "admin" ou à l'un des rôles spécifiés

        // Liste des rôles ajoutés comme paramètres
        var roles = Roles?.Split(',') ?? Array.Empty<string>();

        // Avec admin ou l'un des rôles spécifié
        var isInRole = user.IsInRole("admin") || roles.Any(role => user.IsInRole(role.Trim()));

        // Leaving Result unset lets the request go on; admin always passes even when Roles is null
        // or empty, which gives an empty list.
        if (!isInRole)
        {
            // L'utilisateur n'appartient pas aux rôles requis, retourner 403
            context.Result = new StatusCodeResult(403);
        }
    }
}
