/*
 * Describes a user account: personal and contact details, disabled and password-reset state, an
 * optional salt, and a full-name accessor.
 */
using System;

namespace Pelmemex.Blackberry.Services
{
    public interface IP11User
    {
        string City { get; set; }
        string Company { get; set; }
        bool Disabled { get; set; }
        string FirstName { get; set; }
        string LastName { get; set; }
        DateTime? LastPasswordChange { get; set; }
        bool ResetRequired { get; set; }
        byte[]? Salt { get; set; }
        string GetFullName();
        string Email { get; set; }
    }
}
