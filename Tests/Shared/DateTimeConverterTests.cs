/*
 * Checks how text in a session's time zone becomes a stored UTC value and back, the minutes
 * between two zones, whether a zone name is known, and that text outside the neutral form is
 * refused.
 */
using Aras.I18NUtils;
using Xunit;

namespace Aras.Tests.Shared;

public class DateTimeConverterTests
{
    [Fact]
    public void DatesAreStoredInUtcAndShownInTheSessionTimeZone()
    {
        // Berlin is UTC+2 in summer and UTC+1 in winter.
        DateTime stored = DateTimeConverter.ParseFromLocal("Europe/Berlin", "2024-07-01T12:00:00");

        // In July Berlin is UTC+2, so 12:00 there is stored as 10:00.
        Assert.Equal(new DateTime(2024, 7, 1, 10, 0, 0), stored);
        // In January Berlin is UTC+1, so a stored 12:30 is shown as 13:30.
        Assert.Equal("2024-01-15T13:30:00", DateTimeConverter.ToLocalString("Europe/Berlin", new DateTime(2024, 1, 15, 12, 30, 0)));
        // Without a time zone the text is taken and written as it stands.
        Assert.Equal("2024-07-01T12:00:00", DateTimeConverter.ToLocalString(null!, DateTimeConverter.ParseFromLocal(null!, "2024-07-01T12:00:00")));
        // In July London is UTC+1 and Berlin UTC+2, so the offset between them is 60 minutes.
        Assert.Equal(60, DateTimeConverter.OffsetBetweenTimeZones("Europe/London", "Europe/Berlin", new DateTime(2024, 7, 1)));
    }

    [Fact]
    public void TextOutsideTheNeutralFormatIsRejected()
    {
        Assert.Throws<FormatException>(() => DateTimeConverter.ParseFromLocal(null!, "07/01/2024"));
        Assert.False(DateTimeConverter.HasTimeZone("No/Such_Zone"));
        Assert.True(DateTimeConverter.HasTimeZone("Europe/Berlin"));
    }
}
