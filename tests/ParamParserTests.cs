/*
 * Checks ParamParser on key=value strings: the indexer matches keys regardless of case and gives
 * empty for absent or malformed entries, while GetValue gives the supplied default instead.
 */
using BugReport;
using Xunit;

public class ParamParserTests
{
    [Fact]
    public void IndexerMatchesKeyWithoutRegardToCase()
    {
        var parser = new ParamParser(new[] { "pid=42", "Version=2.1.0" });
        Assert.Equal("42", parser["PID"]);
        Assert.Equal("2.1.0", parser["version"]);
        Assert.Equal("42", parser.GetValue("Pid", "none"));
    }

    [Fact]
    public void AbsentKeyOrTwoSeparatorsGiveEmptyAndGetValueGivesDefault()
    {
        // An entry with two '=' signs is not read as a value for DumpFile.
        var parser = new ParamParser(new[] { "DumpFile=a=b" });
        Assert.Equal("", parser["DumpFile"]);
        Assert.Equal("", parser["LogFile"]);
        Assert.Equal("none", parser.GetValue("DumpFile", "none"));
        Assert.Equal("none", parser.GetValue("LogFile", "none"));
    }
}
