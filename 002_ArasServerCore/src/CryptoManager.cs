/*
 * Decrypts data that was encrypted with an RSA private key by applying the public key through raw
 * modular arithmetic. GetCryptoManager caches one instance per id, each built from the public key
 * XML exposed by CryptoKey.Provider, so every id gets the same key. DecryptWithPublicKey first
 * checks that the key assembly's version matches this assembly. It then builds an RSA provider
 * from the XML, decrypts each '|'-separated Base64 block and joins the UTF-8 text.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

internal class CryptoManager
{
    /// <summary>
    /// Under contention GetOrAdd may run the factory more than once, but only one instance is kept
    /// per id.
    /// </summary>
    static readonly ConcurrentDictionary<string, CryptoManager> ConcurrentDictionary =
        new ConcurrentDictionary<string, CryptoManager>();
    readonly string _rsaXmlString;

    /// <summary>
    /// Returns the CryptoManager instance initialized with the public key.
    /// </summary>
    /// <returns>CryptoManager instance initialized with the public key.</returns>
    public static CryptoManager GetCryptoManager()
    {
        // Uses one fixed id, so every caller of this overload shares a single cached instance.
        return GetCryptoManager(string.Empty);
    }

    /// <summary>
    /// CryptoManager factory method.
    /// </summary>
    /// <param name="id">Cache key.</param>
    /// <returns>CryptoManager instance.</returns>
    public static CryptoManager GetCryptoManager(string id)
    {
        return ConcurrentDictionary.GetOrAdd(id, key =>
        {
            // The id is only a cache key and does not select the key material.
            var publicKey = CryptoKey.Provider.RsaPublicKeyXmlString;

            return new CryptoManager(publicKey);
        });
    }

    CryptoManager(string rsaXmlString)
    {
        _rsaXmlString = rsaXmlString;
    }

    static void RsaFromXmlString(RSACryptoServiceProvider rsa, string xmlString)
    {
        var rsaParameters = new RSAParameters();

        var xmlDoc = new XmlDocument();
        // External resolution is turned off on both the document and the reader, so loading the
        // key XML fetches no outside resources.
        xmlDoc.XmlResolver = null;
        using (var sr = new StringReader(xmlString))
        {
            var settings = new XmlReaderSettings
            {
                XmlResolver = null
            };
            using (var xr = XmlReader.Create(sr, settings))
            {
                xmlDoc.Load(xr);
            }
        }
        // The root must be exactly RSAKeyValue. Child elements with other names are ignored, and
        // absent ones stay null in the parameters.
        if (!xmlDoc.DocumentElement.Name.Equals("RSAKeyValue", StringComparison.Ordinal))
        {
            throw new ArgumentException("Invalid XML RSA key.");
        }
        foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
        {
            switch (node.Name)
            {
                case "Modulus":
                    rsaParameters.Modulus = Convert.FromBase64String(node.InnerText);
                    break;
                case "Exponent":
                    rsaParameters.Exponent = Convert.FromBase64String(node.InnerText);
                    break;
                case "P":
                    rsaParameters.P = Convert.FromBase64String(node.InnerText);
                    break;
                case "Q":
                    rsaParameters.Q = Convert.FromBase64String(node.InnerText);
                    break;
                case "DP":
                    rsaParameters.DP = Convert.FromBase64String(node.InnerText);
                    break;
                case "DQ":
                    rsaParameters.DQ = Convert.FromBase64String(node.InnerText);
                    break;
                case "InverseQ":
                    rsaParameters.InverseQ = Convert.FromBase64String(node.InnerText);
                    break;
                case "D":
                    rsaParameters.D = Convert.FromBase64String(node.InnerText);
                    break;
            }
        }
        rsa.ImportParameters(rsaParameters);
    }

    RSACryptoServiceProvider GetRsaProvider()
    {
        var rsaProvider = new RSACryptoServiceProvider();

        // If the key cannot be loaded, the provider is disposed and the original exception is
        // rethrown.
        try
        {
            RsaFromXmlString(rsaProvider, _rsaXmlString);
        }
        catch
        {
            rsaProvider.Dispose();
            throw;
        }

        return rsaProvider;
    }

    /// <summary>
    /// Decrypts data that were encrypted with the private key.
    /// </summary>
    /// <param name="encryptedData">Data to decrypt.</param>
    /// <returns>New decrypted data.</returns>
    internal string DecryptWithPublicKey([NotNull] string encryptedData)
    {
        // Null and empty input both throw ArgumentNullException.
        if (string.IsNullOrEmpty(encryptedData))
        {
            throw new ArgumentNullException(nameof(encryptedData));
        }

        EnsureCorrectVersionOfCryptoKeyAssembly();

        // Empty segments are dropped, so "A||B|" yields two blocks. Each block is decrypted on its
        // own and its text is appended in order.
        var encdataArray = encryptedData.Split(new[] {"|"}, StringSplitOptions.RemoveEmptyEntries);
        var sb = new StringBuilder();
        using (var rsa = GetRsaProvider())
        {
            foreach (var s in encdataArray)
            {
                var cipherData = Convert.FromBase64String(s);
                cipherData = PublicDecryption(rsa, cipherData);
                var decryptData = Encoding.UTF8.GetString(cipherData);
                sb.Append(decryptData);
            }
        }
        return sb.ToString();
    }

    static void EnsureCorrectVersionOfCryptoKeyAssembly()
    {
        var assembly = typeof(CryptoKey.Provider).Assembly;

        var executingAssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
        var asmVersion = assembly.GetName().Version;

        // Any version difference, including build or revision, throws before decryption starts.
        if (asmVersion != executingAssemblyVersion)
        {
            throw new InvalidOperationException(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} version ({1}) does not match with the application version ({2})",
                    assembly.GetName().Name,
                    asmVersion,
                    executingAssemblyVersion));
        }
    }

    static byte[] PublicDecryption(RSA rsa, byte[] cipherData)
    {
        //https://security.stackexchange.com/questions/195989/public-key-decryption-with-bouncy-castle
        //https://dzone.com/articles/how-does-rsa-work-bouncycastle-and-raw-maths-exampl
        if (cipherData == null)
        {
            throw new ArgumentNullException(nameof(cipherData));
        }
        // The cipher bytes are read as a little-endian two's-complement number. The exponent and
        // modulus pass through GetBig, which reverses their big-endian bytes first.
        var input = new BigInteger(cipherData);
        var parameters = rsa.ExportParameters(false);
        var exponent = GetBig(parameters.Exponent);
        var modulus = GetBig(parameters.Modulus);
        var resultData = BigInteger.ModPow(input, exponent, modulus);//privateData must less that modulus
        // ToByteArray returns little-endian bytes. The code drops the most significant byte,
        // RemovePadding drops the next four, and the reversal restores big-endian order, so a
        // 20-byte result leaves 15 bytes.
        var data = resultData.ToByteArray();
        var data64 = new byte[data.Length - 1];
        Array.Copy(data, data64, data64.Length);
        data64 = RemovePadding(data64);
        Array.Reverse(data64);
        return data64;
    }

    /// <summary>
    /// Reverses the big-endian bytes and appends a zero high byte, so the value is always read as
    /// positive. For example, big-endian FF 01 becomes 65281 instead of a negative number.
    /// </summary>
    static BigInteger GetBig(byte[] data)
    {
        var newData = (byte[]) data.Clone();
        Array.Reverse(newData);
        var data1 = new byte[newData.Length + 1];
        Array.Copy(newData, data1, newData.Length);
        return new BigInteger(data1);
    }

    /// <summary>
    /// Keeps all but the last four bytes; input shorter than four bytes makes the array allocation
    /// throw.
    /// </summary>
    static byte[] RemovePadding(byte[] data)
    {
        var newData = new byte[data.Length - 4];
        Array.Copy(data, newData, newData.Length);
        return newData;
    }
}
