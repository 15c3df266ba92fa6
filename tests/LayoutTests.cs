using System.IO;
using Xunit;

namespace ZalbeRio.Tests
{
    public class LayoutTests
    {
        // J17: the self test's contract checks, through the program's own entry.
        [Fact]
        public void SelfTestPasses()
        {
            var file = Path.GetTempFileName();
            int fails = SelfTest.Layouts(file);
            var lines = File.ReadAllLines(file);
            Assert.True(fails == 0, string.Join("\n", lines));
            Assert.Equal("ALL PASS", lines[lines.Length - 1]);
        }
    }
}
