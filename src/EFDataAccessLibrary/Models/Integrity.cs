/*
 * Entity Framework Core entity holding an organization's signing key pair, another public key and
 * an approval signature, all required, plus a record timestamp.
 */
using System.ComponentModel.DataAnnotations;

using Microsoft.EntityFrameworkCore;

namespace EFDataAccessLibrary.Models;

/// <summary>
/// Unique indexes make the database reject a second row that reuses either signing key.
/// </summary>
[Index(nameof(PrivateSigningKey), IsUnique = true)]
[Index(nameof(PublicSigningKey), IsUnique = true)]
public class Integrity
{
    public Integrity(int id, DateTime timestamp, string organization, byte[] privateSigningKey, byte[] publicSigningKey, byte[] lorlemexPublicKey, byte[] lorlemexApprovalSignature)
    {
        Id = id;
        // The passed timestamp replaces the UtcNow value set by the property initializer.
        Timestamp = timestamp;
        Organization = organization;
        PrivateSigningKey = privateSigningKey;
        PublicSigningKey = publicSigningKey;
        LorlemexPublicKey = lorlemexPublicKey;
        LorlemexApprovalSignature = lorlemexApprovalSignature;
    }

    [Required]
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    [Key]
    public int Id { get; set; }
    [Required]
    [MaxLength(100)]
    public string Organization { get; set; }
    [Required]
    public byte[] PrivateSigningKey { get; set; }
    [Required]
    public byte[] PublicSigningKey { get; set; }
    [Required]
    public byte[] LorlemexPublicKey { get; set; }
    [Required]
    public byte[] LorlemexApprovalSignature { get; set; }
}
