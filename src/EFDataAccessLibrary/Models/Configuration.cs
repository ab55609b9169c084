/*
 * Entity holding password and lockout policy settings, where Range attributes bound each numeric
 * value during validation.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;

namespace EFDataAccessLibrary.Models
{
    public class Configuration
    {
        public int Id { get; set; }

        [Range(8, 20)]
        public int MinPasswordLength { get; set; }

        [Range(5, 20)]
        public int MinUniqueChars { get; set; }

        public string? MinCharacterTypes { get; set; }

        /// <summary>
        /// Zero is allowed here, unlike every other ranged setting in this class.
        /// </summary>
        [Range(0, 30)]
        public int NumberOfRecentPasswords { get; set; }

        [Range(30, 730)]
        public int PasswordAgeLimit { get; set; }

        public bool PasswordAgingEnabled { get; set; }

        [Range(3, 99)]
        public int FailedAttempts { get; set; }

        public bool ForcePasswordChangeOnNewOrReset { get; set; }
    }
}
