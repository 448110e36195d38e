using System;
using System.Linq;
using Xunit;

namespace Eldelin.Tests
{
    public class EldelinCommandLineTests : IDisposable
    {
        public void Dispose()
        {
            EldelinCommandLine.Init(new string[0]);
        }

        [Fact]
        public void OptionsAreDashNameOrDashNameEqualsValue()
        {
            EldelinCommandLine.Init(new[] { "-flag", "-url=http://h/?a=b", "-empty=", "plain", "-", "-=x", "-n=1", "-n=2", "--two" });

            Assert.Equal(new[] { "-two", "empty", "flag", "n", "url" }, EldelinCommandLine.CommandLine.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal("", EldelinCommandLine.Get("flag"));
            Assert.Equal("http://h/?a=b", EldelinCommandLine.Get("url"));
            Assert.Equal("", EldelinCommandLine.Get("empty"));
            Assert.Equal("2", EldelinCommandLine.Get("n"));
            Assert.Null(EldelinCommandLine.Get("plain"));
        }
    }
}
