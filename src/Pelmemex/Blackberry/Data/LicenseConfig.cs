/*
 * Holds a list of licenses, maps it to and from a stored form, and reports whether each license is
 * active. Loading from the store goes through AddLicense, so a license whose key is already
 * present is skipped. Saving hands the same list object to the stored form rather than a copy. The
 * active state and the formatted expiry date are computed on demand and left out of JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Pelmemex.Blackberry.ConfigStore;

namespace Pelmemex.Blackberry.Data
{
    public sealed class LicenseConfig
    {
        public List<License> Licenses = new List<License>();
        public void AddLicense(License license)
        {
            // Keys are compared with ordinal, case-sensitive string equality, so "ab" and "AB" are
            // both added.
            if(!Licenses.Any(l => l.LicenseKey == license.LicenseKey))
            {
                Licenses.Add(license);
            }            
        }
    }

    public sealed class LicenseConfigDto
    {
        public List<License> Licenses { get; set; }
    }

    public sealed class LicenseConfigMapper : IConfigMapper<LicenseConfig, LicenseConfigDto>
    {
        public void FromStore(LicenseConfigDto dto, LicenseConfig cfg)
        {
            // A null dto or a null list loads nothing.
            foreach (License f in dto?.Licenses ?? new List<License>())
            {
                cfg.AddLicense(f);
            }
        }

        public LicenseConfigDto ToStore(LicenseConfig cfg)
        {
            return new LicenseConfigDto()
            {
                Licenses = cfg.Licenses,
            };
        }
    }

    public sealed class License
    {
        public string LicenseKey { get; set; } = string.Empty;
        public string Purpose { get; set; } = string.Empty;
        public DateTime ExpiryDay { get; set; }
        public bool Perpetual { get; set; } = false;

        /// <summary>
        /// A perpetual license never expires and is always active.  Otherwise, the current day is compared with the expiry day given.
        /// </summary>
        [JsonIgnore]
        public bool IsActive
        {
            get
            {
                // A license whose expiry falls on today's date still counts as active.
                return (Perpetual == true) || (ExpiryDay.CompareTo(DateTime.Now.Date) >= 0);
            }
        }
        [JsonIgnore]
        public string ExpiryDate
        {
            get
            {
                return ExpiryDay.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }
}
