using System;
using System.Threading.Tasks;
using Base;
using Eldelin.Stubs;
using Xunit;

namespace Eldelin.Tests
{
    public class BitsUpdateTests : IDisposable
    {
        public BitsUpdateTests()
        {
            // The version a program's bundle holds (the request names it), and a bit set on the
            // command line.
            EldelinCommandLine.Init(new[] { "-version=100:1.0 (100):test", "-bit:svc.cli=true" });
            Bits.AddRequestPrefix("svc.");
        }

        public void Dispose()
        {
            Bits.RemoveRequestPrefix("svc.");
            EldelinCommandLine.Init(new string[0]);
        }

        [Fact]
        public async Task UpdateAppliesAndCachesTheBitsOfTheRequestedPrefixes()
        {
            using (var services = new Services())
            {
                services.Bits.Set("svc.level", "3");
                services.Bits.Set("svc.name", "\"blue\"");
                services.Bits.Set("other.level", "4");
                services.Bits.Set("svc.cli", "false");
                await Bits.Update();
            }

            Assert.Equal(3, Bits.Get("svc.level").GetInt(0));
            Assert.Equal("blue", Bits.Get("svc.name").GetString(null));
            Assert.False(Bits.Get("other.level").IsSet);
            // The command line wins over the server.
            Assert.True(Bits.Get("svc.cli").GetBool(false));
            var cached = (JDictionary)JSON.JsonDecode(EldelinRegistry.Get("Core", "bits").String);
            // The cache holds the server's answer as it came.
            Assert.Equal(3, cached["svc.level"]);
            Assert.Equal(false, cached["svc.cli"]);
            Assert.False(cached.ContainsKey("other.level"));
        }

        [Fact]
        public async Task LaterUpdatesUnsetWhatIsGoneButFailedOrCachedOnesChangeNothing()
        {
            var cli = Bits.Get("svc.cli");
            using (var services = new Services())
            {
                services.Bits.Set("svc.level", "1");
                services.Bits.Set("svc.gone", "1");
                await Bits.Update();
                var gone = Bits.Get("svc.gone");
                services.Bits.Remove("svc.gone");
                services.Bits.Set("svc.level", "2");
                await Bits.Update();

                Assert.Equal(2, Bits.Get("svc.level").GetInt(0));
                Assert.False(Bits.Get("svc.gone").IsSet);
                Assert.True(cli.IsSet);

                services.Bits.Set("svc.level", "5");
                services.Bits.Set("svc.gone", "3");
                await Bits.UpdateIfUncached();
                Assert.Equal(2, Bits.Get("svc.level").GetInt(0));
                EldelinRegistry.Get("Core", "bits").Delete();
                await Bits.UpdateIfUncached();
                Assert.Equal(5, Bits.Get("svc.level").GetInt(0));
                // A bit held while an update left it out sees its value come back.
                Assert.Equal(3, gone.GetInt(0));
            }

            // Nothing answers now: the bits and their cache stay as they were.
            await Bits.Update();
            Assert.Equal(5, Bits.Get("svc.level").GetInt(0));
            Assert.Contains("\"svc.level\":5", EldelinRegistry.Get("Core", "bits").String);
        }
    }
}
