/*
 * Drives the PowerState singleton through IOKit.SetPowerSources and checks that IsPluggedIn
 * follows the power source list and that IsPluggedInChanged fires only on real changes. The
 * finally block removes the handler and resets the sources so that no state carries into other
 * tests.
 */
using System;
using System.Collections.Generic;
using OSXUtils;
using Xunit;

namespace Eldelin.Tests
{
    public class PowerStateTests
    {
        [Fact]
        public void PluggedInFollowsThePowerSources()
        {
            var ps = PowerState.Instance;
            var seen = new List<bool>();
            Callback<bool> cb = v => seen.Add(v);
            ps.IsPluggedInChanged += cb;
            try
            {
                // Before any source is set, the state reads as plugged in.
                Assert.True(ps.IsPluggedIn);

                IOKit.SetPowerSources("Battery Power");
                Assert.False(ps.IsPluggedIn);
                IOKit.SetPowerSources("Battery Power");
                IOKit.SetPowerSources("AC Power");
                Assert.True(ps.IsPluggedIn);
                IOKit.SetPowerSources(new string[] { null });
                IOKit.SetPowerSources("Battery Power", "Battery Power");
                IOKit.SetPowerSources("UPS Power");
                IOKit.SetPowerSources();

                // There are four transitions in all. The repeated "Battery Power" raises no event,
                // and the sources set after "AC Power" produce exactly one fall to false and one
                // return to true.
                Assert.Equal(new[] { false, true, false, true }, seen);
            }
            finally
            {
                ps.IsPluggedInChanged -= cb;
                IOKit.SetPowerSources();
            }
        }
    }
}
