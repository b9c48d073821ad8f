/*
 * Holds an account's identity, profile and timestamps, plus optional role and ban state. `Id` uses
 * `null!`, so it must be set explicitly.
 */
using System;

namespace MeltaVel.Core.Models
{
    public class User
    {
        public string Id { get; set; } = null!;
        public string? Name { get; set; }
        public string? Email { get; set; }
        public bool EmailVerified { get; set; }
        public string? Image { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string? Username { get; set; }
        public string? Role { get; set; }
        /// <summary>
        /// Nullable, so an unset ban state stays distinct from false.
        /// </summary>
        public bool? Banned { get; set; }
        public string? BanReason { get; set; }
        public DateTime? BanExpires { get; set; }
    }
}
