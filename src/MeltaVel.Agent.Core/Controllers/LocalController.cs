using System.IdentityModel.Tokens.Jwt;
using MeltaVel.Agent.Core;
using MeltaVel.Core.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace MeltaVel.AgentApp.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class LocalController(IConfiguration configuration, AgentStorage agentStorage) : ControllerBase
    {
        /// <summary>
        /// Donne au navigateur le token de l'utilisateur connecté (cookie "token", lu par CustomJwtBearerEvents)
        /// puis l'envoie sur le launcher. Sans token, l'utilisateur n'est pas connecté : 401.
        /// </summary>
        [HttpGet("Authenticate")]
        public IActionResult Authenticate()
        {
            if (!System.IO.File.Exists(Const.AuthDllPath))
            {
                return Unauthorized();
            }

            var token = System.IO.File.ReadAllText(Const.AuthDllPath);
            agentStorage.Username = new JwtSecurityToken(token).Claims.FirstOrDefault(c => c.Type == "name")?.Value;
            Response.Cookies.Append("token", token);
            return Redirect(configuration["LauncherUrl"]!);
        }
    }
}
