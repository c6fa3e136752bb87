/*
 * Tests SteamLauncher's reading of Steam app manifests, which are quoted key/value text with tab
 * separators.
 */
using AionMeter;
using Xunit;

namespace Aion2Nexus.Tests;

public class SteamTests
{
    /// <summary>
    /// The $$ raw string interpolates with doubled braces, so single braces stay literal. The
    /// doubled backslashes are the manifest's own escaping.
    /// </summary>
    static string Manifest(string appId = "3393110", string name = "AION 2") => $$"""
        "AppState"
        {
        	"appid"		"{{appId}}"
        	"Universe"		"1"
        	"name"		"{{name}}"
        	"StateFlags"		"4"
        	"InstallDir"		"AION2"
        	"LauncherPath"		"D:\\Games\\Steam\\steam.exe"
        }
        """;

    [Fact]
    public void ReadValue_FindsKeysCaseInsensitively_AndUnescapesPaths()
    {
        var text = Manifest();
        Assert.Equal("AION2", SteamLauncher.ReadValue(text, "installdir"));
        Assert.Equal(@"D:\Games\Steam\steam.exe", SteamLauncher.ReadValue(text, "LauncherPath"));
        Assert.Null(SteamLauncher.ReadValue(text, "buildid"));
        // Keys match only as whole keys, so a prefix of appid or AppState is not found.
        Assert.Null(SteamLauncher.ReadValue(text, "App"));
    }

    /// <summary>
    /// The name check ignores case and spaces but not extra words, and the app id must match
    /// exactly.
    /// </summary>
    [Theory]
    [InlineData("3393110", "AION 2", true)]
    [InlineData("3393110", "aion2", true)]
    [InlineData("3393111", "AION 2", false)]
    [InlineData("3393110", "AION 2 Soundtrack", false)]
    public void IsAionManifest_NeedsTheAppIdAndTheGameName(string appId, string name, bool expected) =>
        Assert.Equal(expected, SteamLauncher.IsAionManifest(Manifest(appId, name)));

    [Fact]
    public void IsAionManifest_RejectsAManifestWithoutAName() =>
        Assert.False(SteamLauncher.IsAionManifest("\"AppState\" { \"appid\" \"3393110\" }"));
}
