/*
 * Checks license keys by recomputing them: the license inputs are joined into newline-separated
 * text, hashed with SimpleHashAlgorithm, hex-encoded and compared with the supplied key. The
 * LicenseArgs overload of Validate tries each MAC address of the machine, except for the Verified
 * type, which hashes a fixed placeholder instead. Add-on keys go through the string overload,
 * which rewrites the add-on XML with a hashed result marker. MAC addresses are read through the
 * assignable static fields _wrapper and systemInfo, so the address source can be swapped.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using Aras.Cryptography;
using Aras.Server.Core;

namespace Aras.Server
{
    /// <summary>
    /// Its virtual method wraps the static MAC lookup, so a subclass can return other addresses.
    /// </summary>
    internal class LicenseWrapper
    {
        internal virtual StringCollection GetMacAddressesWrapper()
        {
            return License.GetMacAddresses();
        }
    }

    public static class License
    {
        public const string ArasCorpIssuer = "Aras Corp";
        public const string BatchLoader = "BatchLoader";
        /// <summary>
        /// Hashed in place of a MAC address or an expiration date when a license type does not
        /// depend on them.
        /// </summary>
        private const string EmptyParamValue = "dne";
        public const string SecureKey = "SECURE_KEY_PLACEHOLDER";

        internal static LicenseWrapper _wrapper = new LicenseWrapper();

        internal static ISystemInfo systemInfo = new SystemInfo();

        public static StringCollection GetMacAddresses()
        {
            return systemInfo.GetMacAddresses();
        }

        /// <summary>
        /// Validate sets this to the MAC address whose generated key matched; the Verified path and
        /// a failed check leave it unchanged.
        /// </summary>
        internal static string LicenseMacAddress { get; private set; } = null;

        /// <summary>
        /// Mutates licenseArguments: MacAddress is overwritten on every attempt, and
        /// GenerateLicenseKey may also rewrite LicenseType, Count, ExpirationDate and CompanyName,
        /// so the caller's object does not keep its original values.
        /// </summary>
        public static bool Validate(LicenseArgs licenseArguments, string keyToCheck)
        {
            if (licenseArguments == null)
            {
                throw new ArgumentNullException("licenseArguments");
            }
            if (!string.IsNullOrEmpty(licenseArguments.LicenseType)
                && licenseArguments.LicenseType.Equals("Verified", StringComparison.Ordinal))
            {
                licenseArguments.MacAddress = EmptyParamValue;
                if(GenerateLicenseKey(licenseArguments) == keyToCheck)
                {
                    return true;
                }
            }
            else
            {
                var macAddresses = _wrapper.GetMacAddressesWrapper();
                // Stops at the first address that produces the key. With no addresses the loop is
                // skipped and false is returned.
                foreach (string macAddress in macAddresses)
                {
                    licenseArguments.MacAddress = macAddress;
                    if (GenerateLicenseKey(licenseArguments) == keyToCheck)
                    {
                        LicenseMacAddress = macAddress;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the add-on XML by concatenation, with the issuer fixed to Aras Corp, and returns
        /// whatever the string overload of Validate produces.
        /// </summary>
        public static string ValidateAddOn(string keyToCheck,
                                           string tool,
                                           string version)
        {
            string license = "<add-on name='" + tool + "' issuer='Aras Corp'><version>" +
                             version + "</version>" +
                             "<license_key>" + keyToCheck + "</license_key></add-on>";
            return Validate(license);
        }

        /// <summary>
        /// Returns an empty string when license_key or version is missing or empty. Otherwise it
        /// returns the root element rewritten with issuer, name, version and a hashed marker as
        /// license_key. The marker is the hash of __Aras_Corp_{name}_{version}__ when some MAC
        /// address matched, and the hash of __invalid_license_key__ when none did, so success shows
        /// only in which hash appears.
        /// </summary>
        public static string Validate(string license)
        {
            string licenseKeyText = "__invalid_license_key__";
            var xml = new XmlDocument();
            // A null XmlResolver and a prohibited DTD keep the loader from resolving external
            // resources or expanding a DOCTYPE.
            xml.XmlResolver = null;
            using (var reader = new StringReader(license))
            using (var xmlReader = new XmlTextReader(reader) { DtdProcessing = DtdProcessing.Prohibit })
            {
                xml.Load(xmlReader);
            }

            var addOnsEl = xml.DocumentElement;
            var licenseKeyElement = addOnsEl.SelectSingleNode("license_key");
            var versionElement = addOnsEl.SelectSingleNode("version");
            
            if (licenseKeyElement == null || versionElement == null)
            {
                return string.Empty;
            }

            var toolName = addOnsEl.GetAttribute("name");
            var toolVersion = versionElement.InnerText;
            var licenseKey = licenseKeyElement.InnerText;
            if (string.IsNullOrEmpty(toolVersion) || string.IsNullOrEmpty(licenseKey))
            {
                return string.Empty;
            }
            var macAddresses = _wrapper.GetMacAddressesWrapper();
            foreach (var address in macAddresses)
            {
                if (GenerateLicenseKeyForTool(address, toolName, toolVersion) == licenseKey)
                {
                    licenseKeyText = string.Format(CultureInfo.InvariantCulture, "__Aras_Corp_{0}_{1}__", toolName, toolVersion);
                    break;
                }
            }

            // RemoveAll drops both the attributes and the children of the root, so only the four
            // values written next remain in the output.
            addOnsEl.RemoveAll();
            var nav = addOnsEl.CreateNavigator();
            nav.CreateAttribute("", "issuer", "", ArasCorpIssuer);
            nav.CreateAttribute("", "name", "", toolName);
            nav.AppendChildElement("", "license_key", "", CalcHash(licenseKeyText));
            nav.AppendChildElement("", "version", "", toolVersion);
            return addOnsEl.OuterXml;
        }

        /// <summary>
        /// Throws when Count is null and rejects Named licenses. An empty LicenseType becomes
        /// Unlimited, which fixes Count and ExpirationDate and blanks CompanyName; Verified fixes
        /// Count, ExpirationDate and MacAddress but keeps CompanyName. The hashed text has six
        /// newline-separated fields: version, MAC address, expiration, company, count and salt. The
        /// MAC address loses its dashes and spaces and the count loses its spaces, so a MAC address
        /// of 00-1A 2B becomes 001A2B.
        /// </summary>
        internal static string GenerateLicenseKey(LicenseArgs licenseArguments)
        {
            if (licenseArguments.Count == null)
            {
                throw new ArgumentNullException(licenseArguments.Count, "license count");
            }
            if (string.IsNullOrEmpty(licenseArguments.LicenseType))
            {
                licenseArguments.LicenseType = "Unlimited";
            }
            if (string.Equals("Named", licenseArguments.LicenseType, StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException(licenseArguments.LicenseType);
            }

            if (string.Equals(licenseArguments.LicenseType, "Unlimited", StringComparison.OrdinalIgnoreCase))
            {
                licenseArguments.Count = "Unlimited";
                licenseArguments.ExpirationDate = EmptyParamValue;
                licenseArguments.CompanyName = string.Empty;
            }
            else if (string.Equals(licenseArguments.LicenseType, "Verified", StringComparison.OrdinalIgnoreCase))
            {
                licenseArguments.Count = "Unlimited";
                licenseArguments.ExpirationDate = EmptyParamValue;
                licenseArguments.MacAddress = EmptyParamValue;
            }

            CultureInfo invariantCulture = CultureInfo.InvariantCulture;

            string format = "{0}\n{1}\n{2}\n{3}\n{4}\n{5}";
            return CalcHash(string.Format(invariantCulture, format, licenseArguments.Version.ToString(CultureInfo.InvariantCulture),
                        licenseArguments.MacAddress.Replace("-", string.Empty).Replace(" ", string.Empty),
                        licenseArguments.ExpirationDate,
                        licenseArguments.CompanyName,
                        licenseArguments.Count.Replace(" ", string.Empty),
                        licenseArguments.Salt));
        }

        /// <summary>
        /// Hashes the version with its dots removed (12.0 becomes 120), the MAC address as given
        /// with no stripping, the literal Unlimited, and a tool marker. The marker is
        /// ArasTools.BatchLoader only for that exact tool name and ArasTools.None for every other
        /// name.
        /// </summary>
        internal static string GenerateLicenseKeyForTool(string macAddress, string tool, string version)
        {
            string format = "{0}\n{1}\nUnlimited";
            string licenseStringToHash = string.Format(CultureInfo.InvariantCulture, format, version.Replace(".", string.Empty), macAddress);
            if (tool == License.BatchLoader)
                licenseStringToHash += "\nArasTools.BatchLoader";
            else
                licenseStringToHash += "\nArasTools.None";
            return CalcHash(licenseStringToHash);
        }

        /// <summary>
        /// Encodes the text as ASCII before hashing, so any non-ASCII character becomes '?'. Each
        /// hash byte is then appended as two lowercase hex digits, so an n-byte hash gives 2n
        /// characters.
        /// </summary>
        internal static string CalcHash(string text)
        {
            short i;
            SimpleHashAlgorithm sha = new SimpleHashAlgorithm();
            ASCIIEncoding ascii = new ASCIIEncoding();
            var bytes = ascii.GetBytes(text);
            var secHashBytes = sha.ComputeHash(bytes);

            text = string.Empty;
            for (i = 0; i <= secHashBytes.GetUpperBound(0); i = checked((short)(i + 1)))
            {
                string fullHexStr = secHashBytes[i].ToString("x2", CultureInfo.InvariantCulture);
                text += fullHexStr;
            }
            return text;
        }
    }


    /// <summary>
    /// Mutable input for GenerateLicenseKey. Count and MacAddress are dereferenced there, so both
    /// must be non-null on the non-Verified paths.
    /// </summary>
    public class LicenseArgs
    {
        public string LicenseType { get; set; }
        public string CompanyName { get; set; }
        public string ExpirationDate { get; set; }
        public string MacAddress { get; set; }
        public string Count { get; set; }
        public string Salt { get; set; }
        public int Version { get; set; }
    }
}
