/*
 * Re-checks an already accepted JWT against one P-521 ECDSA public key read from the injected
 * Storage and, on success, replaces the request principal. MessageReceived runs first and only
 * takes the raw token from a "token" cookie. TokenValidated runs after the handler's own
 * validation and can still fail the request.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using MeltaVel.Core.Models;

namespace MeltaVel.Core
{
    public class CustomJwtBearerEvents : JwtBearerEvents
    {
        private Storage _storage = null!;
        private readonly IDataService _dataService;

        public CustomJwtBearerEvents(IDataService dataService, Storage storage) : base()
        {
            _storage = storage;
            _dataService = dataService;
        }

        public override async Task TokenValidated(TokenValidatedContext context)
        {
            var handler = new JsonWebTokenHandler();
            var jwt = context.SecurityToken as JsonWebToken;
            // The kid only has to be present; it does not pick the key, which always comes from
            // _storage.
            var kid = jwt?.Kid;

            if (string.IsNullOrEmpty(kid))
            {
                context.Fail("Aucun 'kid' trouvé dans l'en-tête du token.");
                return;
            }

            // Bad key coordinates (a FormatException from Base64UrlDecode), an invalid curve point
            // or a validation exception all end in context.Fail(ex) rather than escaping.
            try
            {
                using ECDsa ecdsa = ECDsa.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP521,
                    Q = new ECPoint
                    {
                        X = Base64UrlDecode(_storage.EcdsaPublicKey.X),
                        Y = Base64UrlDecode(_storage.EcdsaPublicKey.Y)
                    }
                });

                // Only signature and lifetime are checked here. Signature providers are not cached
                // because the ECDsa behind the key is disposed when the using scope ends.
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

                // Swaps in a principal built from this validation, so the "role" and "name" claims
                // drive IsInRole and Identity.Name.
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
            // Without the cookie, Token stays null and JwtBearerHandler reads the Authorization
            // header itself.
            if (context.Request.Cookies.TryGetValue("token", out var tokenFromCookie))
            {
                context.Token = tokenFromCookie;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Maps base64url to base64 and restores the padding. A tail of length 2 mod 4, e.g. "AQ",
        /// becomes "AQ==" and decodes to one byte.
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
