/*
 * Checks that building the feature tree fails with its decrypt exception while the feature tree
 * file sits in the data folder beside the test binaries.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Licensing;
using Xunit;

namespace Aras.Tests.Licensing;

public class FeatureTreeTests
{
    /// <summary>
    /// The messages the database would give: each is its name.
    /// </summary>
    private sealed class MessageNames : IErrorLookup
    {
        /// <summary>
        /// Every overload returns the name it is given and ignores its parameters, so an
        /// exception's message shows which message name was requested.
        /// </summary>
        public string Lookup(string name) => name;
        public string Lookup(string name, string par1) => name;
        public string Lookup(string name, string par1, string par2) => name;
        public string Lookup(string name, object par1, string par2, string par3) => name;
        public string Lookup(string name, object[] parameters) => name;
    }

    [Fact]
    public void TheLicenceManagersFolderBesideTheServerHoldsAFeatureTreeThatItRefusesWithItsOwnMessage()
    {
        var refused = Assert.Throws<FeatureTreeDecryptException>(() => FeatureTree.CreateFeatureTree(true, new MessageNames()));

        // The requested message name is the exception type's full name, and the data file is
        // present, so the refusal happens with the file in place.
        Assert.Equal(typeof(FeatureTreeDecryptException).FullName, refused.Message);
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "data", "FeatureTreeInfo.xml")));
    }
}
