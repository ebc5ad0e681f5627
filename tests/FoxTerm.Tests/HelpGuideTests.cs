/*
 * Checks that the help guide's built-in topics load, that the Macros topic mentions WaitFor, and
 * that each example macro topic passes MacroValidation with the expected syntax number.
 */
using Xunit;

namespace FoxTerm.Tests;

public class HelpGuideTests
{
    [Fact]
    public void GuideLoadsItsTopicsAndItsExampleMacrosValidate()
    {
        var topics = HelpGuideDialog.LoadTopics();
        Assert.Contains(topics, topic => topic.Title == "Macros" && topic.Text.Contains("WaitFor"));
        string path = Path.GetTempFileName();
        try
        {
            // automation.ftm and loop.ftm use the new syntax (2), startup.ftm the old one (1).
            foreach (var (name, syntax) in new[] { ("automation.ftm", 2), ("startup.ftm", 1), ("loop.ftm", 2) })
            {
                // One temp file is reused for every example and deleted in the finally block.
                File.WriteAllText(path, topics.Single(topic => topic.Title == name).Text);
                Assert.Equal(syntax, MacroValidation.Validate(path));
            }
        }
        finally { File.Delete(path); }
    }
}
