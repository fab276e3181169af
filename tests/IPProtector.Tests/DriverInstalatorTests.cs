/*
 * Runs DriverInstalator.exe with no option and with an unknown one, and checks how its usage
 * answers begin.
 */
using Xunit;

namespace IPProtector.Tests
{
    public class DriverInstalatorTests
    {
        [Fact]
        public void ArgumentsAreAnswered()
        {
            Assert.StartsWith("No arguments. Use -i or -u", Run.Program("DriverInstalator.exe", ""));
            Assert.StartsWith("Theris no -x option. Use -i or -u", Run.Program("DriverInstalator.exe", "-x"));
        }
    }
}
