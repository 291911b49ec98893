/*
 * Checks how Config reads, cleans and rewrites plurality.cfg, and that FmtAvatar gives an empty
 * string for a lone fronter without an avatar.
 */
using PluralRichPresence;
using PluralRichPresence.SimplyPlural;

namespace BackEnd.Tests;

public class RuleTests
{
    [Fact]
    public void ConfigKeepsOneKeyValueALineInTheWorkingFolder()
    {
        // Config reads plurality.cfg in the working folder once, on first use.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("backend-config").FullName);
        File.WriteAllText("plurality.cfg", "SIMPLY_PLURAL_API_URI: http://127.0.0.1:5080 \nPLURAL_ICON_NAME:plural\n");

        Assert.Equal("http://127.0.0.1:5080", Config.GetEntry("SIMPLY_PLURAL_API_URI"));
        // Line breaks are dropped from a value as it is set, so abc\r\ndef\n is stored and read
        // back as abcdef.
        Config.SetEntry("SIMPLY_PLURAL_TOKEN", "abc\r\ndef\n");
        Assert.Equal("abcdef", Config.GetEntry("SIMPLY_PLURAL_TOKEN"));
        // A missing key gives the default, and the file then holds it as a new last line, as the
        // check below expects.
        Assert.Equal("app", Config.GetEntry("DISCORD_APPLICATION_ID", "app"));

        Assert.Equal(new[]
        {
            "SIMPLY_PLURAL_API_URI:http://127.0.0.1:5080",
            "PLURAL_ICON_NAME:plural",
            "SIMPLY_PLURAL_TOKEN:abcdef",
            "DISCORD_APPLICATION_ID:app"
        }, File.ReadAllLines("plurality.cfg"));
    }

    [Fact]
    public void FmtAvatarGivesAnEmptyStringForAFronterWithNoAvatar()
    {
        Member noAvatar = new Member("system1", "Cy", "they/them", "cy", "", "");

        Assert.Equal("", Program.FmtAvatar(new[] { noAvatar }));
    }
}
