/*
 * Checks that IniFileHelper lists section names in file order and looks up values, and how each
 * call behaves when the file is missing.
 */
using NorreRio.Helpers;
using Xunit;

namespace NorreRio.Tests;

public class IniFileHelperTests
{
    [Fact]
    public void ReadsSectionsInOrderAndValuesInTheirSection()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllLines(path, new[]
            {
                "[Beta]", "Path=C:\\b", "[Alpha]", "PathOld=C:\\old", "Path=C:\\a=1", "[Beta]",
            });
            // A repeated section is listed each time it appears.
            Assert.Equal(new[] { "Beta", "Alpha", "Beta" }, IniFileHelper.ReadIniFile(path, _ => { }));
            // The section matches regardless of case, PathOld does not match Path, and the value
            // keeps everything after the first =.
            Assert.Equal("C:\\a=1", IniFileHelper.GetIniValue(path, "alpha", "Path"));
            Assert.Null(IniFileHelper.GetIniValue(path, "Alpha", "Missing"));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void MissingFileGivesNoSectionsButGetValueThrows()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
        var log = new List<string>();
        Assert.Empty(IniFileHelper.ReadIniFile(path, log.Add));
        Assert.Contains(log, l => l.StartsWith("Error reading INI file"));
        Assert.Throws<FileNotFoundException>(() => IniFileHelper.GetIniValue(path, "A", "B"));
    }
}
