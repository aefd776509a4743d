/*
 * Pins the shared rules: how FileSyncPlanner compares server and local entries, which host years
 * each product takes, and how TryMapCadYear reads full and short years.
 */
using SoftInstaller.Client;
using SoftInstaller.Shared;

namespace PELLADOR.Tests;

public class SharedRulesTests
{
    private static readonly DateTimeOffset T = new(2024, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void FileSyncPlanner_MatchesNamesWithoutCase_KeepsLastDuplicate_ComparesInstants()
    {
        // Trace: "A.dll" and "a.DLL" count as one name, and Keep shows the later entry's time T
        // was used rather than T+5h, with differing sizes causing no download; b at T in +03:00 is
        // the same instant and older than local T+30 min, so Keep; c is a minute newer, so
        // Download; gone is local only, so Delete; new is server only, so Download.
        var server = new[]
        {
            new FileManifestEntry("A.dll", 1, T.AddHours(5)),
            new FileManifestEntry("a.DLL", 2, T),
            new FileManifestEntry("b.dll", 3, T.ToOffset(TimeSpan.FromHours(3))),
            new FileManifestEntry("c.dll", 4, T.AddMinutes(1)),
            new FileManifestEntry("new.dll", 5, T),
        };
        var local = new[]
        {
            new FileManifestEntry("a.dll", 9, T),
            new FileManifestEntry("B.dll", 9, T.AddMinutes(30).ToOffset(TimeSpan.FromHours(-2))),
            new FileManifestEntry("c.dll", 9, T),
            new FileManifestEntry("gone.dll", 9, T),
        };

        var plan = FileSyncPlanner.Build(server, local);

        Assert.Equal(["A.dll:Keep", "b.dll:Keep", "c.dll:Download", "gone.dll:Delete", "new.dll:Download"],
            plan.Select(i => $"{i.FileName}:{i.Action}"));
        var c = plan[2];
        // A planned item carries both sides' times and sizes.
        Assert.Equal((T.AddMinutes(1), T, 4L, 9L), (c.ServerLastWriteTimeUtc, c.LocalLastWriteTimeUtc, c.ServerSizeBytes, c.LocalSizeBytes));
    }

    [Fact]
    public void ProductHostYears_CadProductsTakeR20ToR26_WindowsServerOnlyNone()
    {
        Assert.True(ProductHostYears.IsSupported(Product.Tekla, HostYear.R26));
        Assert.False(ProductHostYears.IsSupported(Product.Revit, HostYear.None));
        Assert.Equal([HostYear.None], ProductHostYears.For(Product.WindowsServer));
    }

    /// <summary>
    /// 2020 and 26 both map to their host year; 2019 and 27 fall outside and give null.
    /// </summary>
    [Theory]
    [InlineData(2020, HostYear.R20)]
    [InlineData(26, HostYear.R26)]
    [InlineData(2019, null)]
    [InlineData(27, null)]
    public void TryMapCadYear_FullAndShortYears(int year, HostYear? expected)
        => Assert.Equal(expected, PluginBootstrap.TryMapCadYear(year));
}
