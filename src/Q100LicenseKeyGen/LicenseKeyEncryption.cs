/*
 * Makes and checks ten-character license keys that bind an instrument name to a day count.
 * Generation reads four characters of the name's hash as a base-36 offset and adds it to the days.
 * It then hashes name, days and a fixed salt, and interleaves six of those hash characters with
 * the four encoded-day characters. Validation undoes the interleave, subtracts the same offset and
 * accepts the key only if the rebuilt hash matches.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Q100LicenseKeyGen
{
    class LicenseKeyEncryption
    {
        const string base36Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        const string strSALT = "SALT-PLACEHOLDER";

        /// <summary>
        /// Writes a value in base 36, left-padded to at least four characters. For example, 100 =
        /// 2*36+28 gives 002S. Zero or a negative value gives 0000.
        /// </summary>
        static string ConvertToString36(int value)
        {
            string result = "";
            while (value > 0) { result = base36Chars[value % 36] + result; value /= 36; }
            return result.PadLeft(4, '0');
        }

        /// <summary>
        /// The inverse for digits and upper-case letters: 002S gives 2*36+28 = 100.
        /// </summary>
        static int FromString36(string base36Text)
        {
            int result = 0;
            foreach (var c in base36Text)
                result = result * 36 + (c < 'A' ? (c - '0') : (c - 'A' + 10));
            return result;
        }

        public static string GenerateLicenseKey(string instrument, int expiry)
        {
            var licenseKey = new StringBuilder();

            string instrumentID = GenUniqueID(instrument);
            var periodBin = ConvertToString36(expiry);

            licenseKey.Append(instrumentID[1]); licenseKey.Append(instrumentID[2]);
            licenseKey.Append(instrumentID[3]); licenseKey.Append(instrumentID[4]);

            // The offset is four hash characters read as base 36, so it lies between 0 and 36^4-1.
            var salt = FromString36(licenseKey.ToString());
            var encodedDays = ConvertToString36(expiry + salt);
            // Keeping the last four digits subtracts 36^4 when expiry plus offset reaches it;
            // validation adds that back.
            if (encodedDays.Length > 4)
                encodedDays = encodedDays.Substring(encodedDays.Length - 4);

            // periodBin is the padded day text, the same form the validator rebuilds from the
            // recovered days.
            instrumentID = GenUniqueID(instrument + periodBin + strSALT);

            licenseKey.Clear();

            // Key positions 0–9 hold hash[5], days[3], hash[0], hash[3], days[0], hash[2],
            // hash[1], days[1], hash[4] and days[2].
            licenseKey.Append(instrumentID[5]);
            licenseKey.Append(encodedDays[3]);
            licenseKey.Append(instrumentID[0]);
            licenseKey.Append(instrumentID[3]);
            licenseKey.Append(encodedDays[0]);
            licenseKey.Append(instrumentID[2]);
            licenseKey.Append(instrumentID[1]);
            licenseKey.Append(encodedDays[1]);
            licenseKey.Append(instrumentID[4]);
            licenseKey.Append(encodedDays[2]);

            return licenseKey.ToString();
        }

        public static bool ValidateLicenseKey(string licenseKey, string instrument, out int daysToExpire)
        {
            daysToExpire = 0;

            var encodedDays = new StringBuilder();
            // A key shorter than ten characters throws IndexOutOfRangeException here.
            encodedDays.Append(licenseKey[4]);
            encodedDays.Append(licenseKey[7]);
            encodedDays.Append(licenseKey[9]);
            encodedDays.Append(licenseKey[1]);

            var instrumentID = new StringBuilder();
            instrumentID.Append(licenseKey[2]);
            instrumentID.Append(licenseKey[6]);
            instrumentID.Append(licenseKey[5]);
            instrumentID.Append(licenseKey[3]);
            instrumentID.Append(licenseKey[8]);
            instrumentID.Append(licenseKey[0]);

            var uniqueID = GenUniqueID(instrument);

            var salt = new StringBuilder();
            salt.Append(uniqueID[1]);
            salt.Append(uniqueID[2]);
            salt.Append(uniqueID[3]);
            salt.Append(uniqueID[4]);

            var salt36 = FromString36(salt.ToString());

            var actualDays = FromString36(encodedDays.ToString()) - salt36;

            if (actualDays < 0)
                actualDays += 1679616; // max assumes 4 bytes are used for salt encoding (36^4)

            uniqueID = GenUniqueID(instrument + ConvertToString36(actualDays) + strSALT);

            // The comparison is ordinal and case-sensitive. On failure, daysToExpire stays 0.
            bool result = uniqueID.Equals(instrumentID.ToString());
            if (result)
                daysToExpire = actualDays;

            return result;
        }

        static string GenUniqueID(string name)
        {
            // ASCII encoding turns each non-ASCII character into '?', so names differing only
            // there hash alike.
            var str = Encoding.ASCII.GetBytes(name);

            string unique;
            using (var sha256Managed = new SHA256Managed())
            {
                var hashStr = Convert.ToBase64String(sha256Managed.ComputeHash(str));
                // Removing '+', '/' and '=' from the upper-cased Base64 leaves only base-36
                // characters, and the last six form the ID.
                unique = Regex.Replace(hashStr.ToUpper(), @"[^A-Z0-9]", String.Empty);
            }

            return unique.Substring(unique.Length - 6, 6);
        }
    }
}
