/*
 * Checks that CommandLine.Parse pairs each dash-prefixed name with the argument after it, stores
 * "true" for a name followed by another name, and trims or drops blank arguments.
 */
using FeedBack;
using Xunit;

namespace FeedBack.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void ParseGivesPairsFlagsAndSkipsBlanks()
        {
            CommandArgs cmd = CommandLine.Parse(new[] { "-S", "me@example.org", " ", "-F", "-P", " 12 ", "-X" });
            Assert.Equal("me@example.org", cmd.ArgPairs["S"]);
            Assert.Equal("true", cmd.ArgPairs["F"]);
            Assert.Equal("12", cmd.ArgPairs["P"]);
            // A name given last, with nothing after it, is not stored at all.
            Assert.False(cmd.ArgPairs.ContainsKey("X"));
            Assert.Equal(3, cmd.ArgPairs.Count);
        }
    }
}
