using System.ComponentModel.DataAnnotations;

using Microsoft.AspNetCore.Identity;
using Pelmemex.Blackberry.Services;

namespace EFDataAccessLibrary.Models;

/// <summary>
/// An Identity user (string key) with the profile, password-age and salt columns the account logic
/// keeps for each user.
/// </summary>
public class P11User : IdentityUser, IP11User
{
    [Required]
    [MaxLength(100)]
    public string FirstName { get; set; } = string.Empty;
    [Required]
    [MaxLength(100)]
    public string LastName { get; set; } = string.Empty;
    [Required]
    [MaxLength(100)]
    public string Company { get; set; } = string.Empty;
    [Required]
    [MaxLength(100)]
    public string City { get; set; } = string.Empty;
    public bool Disabled { get; set; }
    public bool ResetRequired { get; set; }
    public DateTime? LastPasswordChange { get; set; }
    [Required]
    public byte[] Salt { get; set; } = Array.Empty<byte>();

    public string GetFullName()
    {
        return $"{FirstName} {LastName}";
    }
}
