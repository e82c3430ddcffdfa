/*
 * Checks which hash algorithm the provider picks: MD5, or SHA256 when the FIPS flag is set. Also
 * checks that IsHash accepts a value only when it is a hex digest of the named algorithm's length.
 */
using System.Security.Cryptography;
using System.Text;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Interfaces;
using Xunit;

namespace Aras.Tests.Shared;

public class PasswordHashTests
{
    /// <summary>
    /// Fixes the FIPS flag that the provider reads.
    /// </summary>
    private sealed class Fips : IFipsInfo
    {
        public Fips(bool isFipsMode) => IsFipsMode = isFipsMode;

        public bool IsFipsMode { get; }
    }

    /// <summary>
    /// MD5 digest as 32 lowercase hex characters.
    /// </summary>
    private static string Md5Hex(string password) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(password))).ToLowerInvariant();

    /// <summary>
    /// SHA256 digest as 64 uppercase hex characters. Lowercase therefore passes for MD5 and
    /// uppercase for SHA256.
    /// </summary>
    private static string Sha256Hex(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    [Fact]
    public void SentPasswordHashMustHaveTheFormOfTheConfiguredAlgorithm()
    {
        string md5Algorithm = new PasswordHashAlgorithmProvider(new Fips(false)).GetPasswordHashAlgorithm().HashAlgorithmName;
        string fipsAlgorithm = new PasswordHashAlgorithmProvider(new Fips(true)).GetPasswordHashAlgorithm().HashAlgorithmName;

        Assert.Equal("MD5", md5Algorithm);
        Assert.Equal("SHA256", fipsAlgorithm);
        Assert.True(PasswordHashFormatValidateUserCredentialsStrategy.IsHash(md5Algorithm, Md5Hex("innovator")));
        Assert.True(PasswordHashFormatValidateUserCredentialsStrategy.IsHash(fipsAlgorithm, Sha256Hex("innovator")));
    }

    [Fact]
    public void PlainPasswordOrHashOfAnotherAlgorithmIsRejected()
    {
        Assert.False(PasswordHashFormatValidateUserCredentialsStrategy.IsHash("MD5", "innovator"));
        Assert.False(PasswordHashFormatValidateUserCredentialsStrategy.IsHash("MD5", Sha256Hex("innovator")));
        Assert.False(PasswordHashFormatValidateUserCredentialsStrategy.IsHash("SHA256", Md5Hex("innovator")));
        // The length is right at 32, but 'g' is no hex digit, so the value is refused.
        Assert.False(PasswordHashFormatValidateUserCredentialsStrategy.IsHash("MD5", Md5Hex("innovator")[..31] + "g"));
        // A SHA1 digest has 40 hex characters, so a 32-character MD5 digest fails for SHA1.
        Assert.False(PasswordHashFormatValidateUserCredentialsStrategy.IsHash("SHA1", Md5Hex("innovator")));
    }
}
