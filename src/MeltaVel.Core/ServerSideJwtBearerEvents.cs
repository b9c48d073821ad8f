/*
 * Validates JWT bearer tokens a second time against a P-521 ECDSA public key looked up by the
 * token's kid through IDataService, then replaces the request principal. MessageReceived takes the
 * raw token from a "token" cookie first, or else from an Authorization Bearer header.
 * TokenValidated then fetches the key JSON, decodes its coordinates and re-validates the signature
 * and lifetime.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using MeltaVel.Core.Models;

namespace MeltaVel.Core
{
    public class ServerSideJwtBearerEvents : JwtBearerEvents
    {
        private readonly IDataService _dataService;

        public ServerSideJwtBearerEvents(IDataService dataService) : base()
        {
            _dataService = dataService;
        }

        public override async Task TokenValidated(TokenValidatedContext context)
        {
            var handler = new JsonWebTokenHandler();
            var jwt = context.SecurityToken as JsonWebToken;
            var kid = jwt?.Kid;

            // The kid is required because it is the lookup value passed to GetPublicKey.
            if (string.IsNullOrEmpty(kid))
            {
                context.Fail("Aucun 'kid' trouvé dans l'en-tête du token.");
                return;
            }

            // publicKey holds the key as JSON with base64url X and Y coordinates of a P-521 point.
            var publickey = _dataService.GetPublicKey(kid);
            // A null or empty publicKey string means the lookup returned nothing usable for this
            // kid.
            if (string.IsNullOrEmpty(publickey.publicKey))
            {
                context.Fail("Clé publique introuvable.");
                return;
            }

            EcdsaPublicKey? ecdsaPublicKey=JsonSerializer.Deserialize<EcdsaPublicKey>(publickey.publicKey);
            // Deserialize returns null when the stored text is the JSON literal null.
            if(ecdsaPublicKey==null)
            {
                context.Fail("Clé publique invalide.");
                return;
            }
            // Decoding and curve-point errors inside this block end in context.Fail(ex) rather
            // than escaping.
            try
            {
                using ECDsa ecdsa = ECDsa.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP521,
                    Q = new ECPoint
                    {
                        X = Base64UrlDecode(ecdsaPublicKey.X),
                        Y = Base64UrlDecode(ecdsaPublicKey.Y)
                    }
                });

                // Only signature and lifetime are checked, with "role" and "name" as claim types.
                // Signature providers are not cached because the ECDsa is disposed at the end of
                // the using scope.
                var validationParameters = new TokenValidationParameters
                {
                    RoleClaimType = "role", NameClaimType="name",
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new ECDsaSecurityKey(ecdsa),
                    CryptoProviderFactory = new CryptoProviderFactory
                    {
                        CacheSignatureProviders = false
                    }
                };

                var result = await handler.ValidateTokenAsync(jwt?.UnsafeToString(), validationParameters);
                if (!result.IsValid)
                {
                    context.Fail("Token invalide.");
                    return;
                }

                // The handler's principal is replaced by the one from this validation.
                context.Principal = new System.Security.Claims.ClaimsPrincipal(result.ClaimsIdentity);
                context.Success();
            }
            catch (Exception ex)
            {
                context.Fail(ex);
            }
        }

        public override Task MessageReceived(MessageReceivedContext context)
        {
            // The cookie wins over the header when both are sent.
            if (context.Request.Cookies.TryGetValue("token", out var tokenFromCookie))
            {
                context.Token = tokenFromCookie;
            }
            else if (context.Request.Headers.Authorization.Count > 0)
            {
                var authHeader = context.Request.Headers.Authorization.ToString();

                if (authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, "bearer  abc.def.ghi " yields "abc.def.ghi": the prefix match
                    // ignores case, and Trim removes the extra spaces.
                    context.Token = authHeader["Bearer ".Length..].Trim();
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Performs the same base64url-to-base64 conversion as in CustomJwtBearerEvents. For
        /// example, a tail of length 3 mod 4 gets one "=" appended.
        /// </summary>
        private static byte[] Base64UrlDecode(string input)
        {
            string padded = input.Replace('-', '+').Replace('_', '/');
            switch (padded.Length % 4)
            {
                case 2: padded += "=="; break;
                case 3: padded += "="; break;
                case 1: padded += "==="; break;
            }
            return Convert.FromBase64String(padded);
        }
    }
}
