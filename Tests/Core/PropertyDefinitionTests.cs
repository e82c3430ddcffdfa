/*
 * Checks the definition providers that turn a PropertyInfo into a typed property definition for
 * reading item rows from a data set. Info builds the PropertyInfo with a fixed name and the chosen
 * data type, required flag and extended flag. Read asks a provider for its definition and returns
 * the .NET type of the property it would create. One test also writes an unsigned big integer
 * property through the XML writer chosen for it.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.InnovatorTypes;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;
using Aras.Server.Core.ObjectModel.Serialization.Xml;
using Xunit;

namespace Aras.Tests.Core;

public class PropertyDefinitionTests
{
    /// <summary>
    /// Only an extended property is given a storage table, here xp_t.
    /// </summary>
    private static PropertyInfo Info(InnovatorDataType type, bool required = false, bool extended = false) =>
        new(new PropertyInfoDescriptor(name: "p", dataType: type, isRequired: required, isExtended: extended, storageTable: extended ? "xp_t" : null));

    /// <summary>
    /// The first argument is always null here; only the reader options vary between calls.
    /// </summary>
    private static Type Read(PropertyInfoDefinitionProvider provider, DataSetReaderOptions options = DataSetReaderOptions.None) =>
        provider.GetPropertyDefinition(null, options).PropertyType;

    [Fact]
    public void UnsignedBigIntValueIsReadAsUlongAndWrittenAsItsNumber()
    {
        var property = new PropertyUnsignedBigIntDefinitionProvider(Info(InnovatorDataType.ubigint_))
            .GetPropertyDefinition(null, DataSetReaderOptions.None).CreateProperty();
        // The value as PropertyUnsignedBigIntValueSetter sets it from the row.
        property.SetValue((ulong?)UBigIntConverter.ToULong(new byte[] { 0, 0, 0, 0, 0, 0, 0, 42 }));

        var text = new StringBuilder();
        using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
        {
            // PropertyXmlWriterCreator picks a writer for the property. The writer names the
            // element after its second argument and writes the number as decimal text.
            PropertyXmlWriterCreator.Create(property).Write(writer, "p", property);
        }

        Assert.Equal("<p>42</p>", text.ToString());
    }

    [Fact]
    public void EachDataTypeIsReadIntoTheTypeItsValueSetterCastsTo()
    {
        var list = new PropertyMultiValueListDefinitionProvider(Info(InnovatorDataType.mv_list_));
        Assert.Equal(typeof(MultiValueList<string>?), Read(list));
        // With SelectSubList the list holds XElement items instead of strings.
        Assert.Equal(typeof(MultiValueList<XElement>?), Read(list, DataSetReaderOptions.SelectSubList));
        Assert.Equal(typeof(ItemObject), Read(new PropertyItemDefinitionProvider(Info(InnovatorDataType.item_, required: true))));
        Assert.Equal(typeof(MultilingualString), Read(new PropertyMultiLingualStringDefinitionProvider(Info(InnovatorDataType.ml_string_, required: true))));
        // Required and not extended, so the global version is read as plain ulong; the extended
        // case below differs.
        Assert.Equal(typeof(ulong), Read(new PropertyUnsignedBigIntDefinitionProvider(Info(InnovatorDataType.global_version_, required: true))));
        // A required xProperty may have no value row, so it stays nullable.
        Assert.Equal(typeof(ulong?), Read(new PropertyUnsignedBigIntDefinitionProvider(Info(InnovatorDataType.ubigint_, required: true, extended: true))));
    }
}
