/*
 * Tests AppVersion's parsing, printing and comparison. Before each test, the constructor stores a
 * three-placeholder format under one cache id, so that ToString output such as 1.22.333 can be
 * checked.
 */
using System;
using Xunit;

public class AppVersionTests
{
    public AppVersionTests()
    {
        HiddenStrings.Set(1424433979, "{0}.{1}.{2}");
    }

    [Fact]
    public void ParsesThreePartsAndPrintsThemThroughTheFormat()
    {
        Assert.Equal("1.22.333", new AppVersion("1.22.333").ToString());
    }

    [Fact]
    public void AnotherNumberOfPartsIsZero()
    {
        // Two parts and four parts both compare equal to Zero, so text without exactly three parts
        // behaves as the zero version.
        Assert.False(new AppVersion("1.2").IsDifferentFrom(AppVersion.Zero));
        Assert.False(new AppVersion("1.2.3.4").IsDifferentFrom(AppVersion.Zero));
    }

    [Fact]
    public void EachPartMakesADifference()
    {
        // The text and integer constructors agree, and changing any single part to 9 makes the
        // versions differ.
        AppVersion version = new AppVersion(1, 2, 3);
        Assert.False(version.IsDifferentFrom(new AppVersion("1.2.3")));
        Assert.True(version.IsDifferentFrom(new AppVersion(9, 2, 3)));
        Assert.True(version.IsDifferentFrom(new AppVersion(1, 9, 3)));
        Assert.True(version.IsDifferentFrom(new AppVersion(1, 2, 9)));
    }
}
