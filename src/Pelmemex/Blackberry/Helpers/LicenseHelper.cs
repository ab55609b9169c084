/*
 * Validates license keys and records them in the license configuration store. AddLicense screens
 * the key's format and requires a non-blank token. AddDataIntegrityLicense then asks the key
 * library to validate the key and supply a day count, turns that count into an expiry day measured
 * from a fixed reference day, and appends and persists a License. GetLicenses returns the stored
 * licenses as an array.
 */
using Pelmemex.Blackberry.ConfigStore;
using Pelmemex.Blackberry.Data;
using Q100LicenseKeyGen;
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pelmemex.Blackberry.Helpers
{
    public static class LicenseHelper
    {
        public static bool AddLicense(string licenseKey, string validationToken, IConfigStore<LicenseConfig> licenseConfigStore)
        {
            // Exactly ten digits or uppercase letters; lowercase or any other length is rejected
            // before validation.
            Regex r = new Regex("^[0-9A-Z]{10}$");
            if (r.IsMatch(licenseKey) == false)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(validationToken))
            {
                return false;
            }
            
            return AddDataIntegrityLicense(licenseKey, validationToken, licenseConfigStore);
        }

        public static License[] GetLicenses(IConfigStore<LicenseConfig> licenseConfigStore)
        {
            // ToArray copies the list, so changing the returned array does not alter the store.
            return licenseConfigStore.Data.Licenses.ToArray();
        }


        private static bool AddDataIntegrityLicense(string licenseKey, string validationToken, IConfigStore<LicenseConfig> licenseConfigStore)
        {
            var isValid = LicenseKeyEncryption.ValidateLicenseKey(licenseKey, validationToken, out int numDays);
            if (!isValid)
            {
                return false;
            }

            DateTime timeStampDay = DateTime.ParseExact("15-09-2022", "dd-MM-yyyy", CultureInfo.InvariantCulture);
            // Expiry is the fixed reference day plus numDays; counts beyond 100 years are flagged
            // perpetual, so 40000 days (about 109 years) is perpetual while 3650 days is not.
            DateTime expiryDay = timeStampDay.AddDays(numDays);
            bool perpetual = expiryDay > timeStampDay.AddYears(100);
            License license = new License()
            {
                ExpiryDay = expiryDay,
                Perpetual = perpetual,
                LicenseKey = licenseKey,
                Purpose = "Data integrity"
            };
            // The license is added in memory and then persisted; exceptions from Store are not
            // caught here.
            licenseConfigStore.Data.AddLicense(license);

            licenseConfigStore.Store();
            return true;
        }
    }
}
