/*
 * Entity mapping an integer key to an IANA time zone identifier string.
 */
using System.ComponentModel.DataAnnotations;

namespace EFDataAccessLibrary.Models;

public class TimeZoneIANA
{
    [Required]
    [Key]
    public int TimeZoneKey { get; set; }
    [Required]
    public string TimeZoneIdIANA { get; set; }
}
