/*
 * Entity holding a password hash and last-use time for one P11User through UserId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EFDataAccessLibrary.Models;

public class Password
{
    public Password()
    {
        // Each new instance gets a fresh GUID string as its key.
        Id = Guid.NewGuid().ToString();
    }

    public string Id { get; set; }
    [Required]
    [ForeignKey("User")]
    public string UserId { get; set; }
    public P11User User { get; set; }
    [Required]
    public string PasswordHash { get; set; }
    [Required]
    public DateTime LastUsed { get; set; }
}
