/*
 * Checks Version's text and JSON round trips and its sort order, then equality, hashing and
 * ordering of Soonet node and service ids built from one Guid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Base;
using Xunit;

namespace Eldelin.Tests
{
    public class VersionTests
    {
        [Fact]
        public void VersionRoundTripsThroughTextAndJson()
        {
            // The padding around display value and branch is trimmed, as the expected serialized
            // text shows.
            var v = new Version(1234, " 1.2 (build 1234) ", " stable ");
            Assert.Equal("1234\n1.2 (build 1234)\nstable", v.Serialize());
            string display = v;
            Assert.Equal("1.2 (build 1234)", display);
            // Deserialize reads the first three lines and ignores the trailing extra one.
            var back = Version.Deserialize(v.Serialize() + "\nextra");
            Assert.Equal((1234, "1.2 (build 1234)", "stable"), (back.MachineValue, back.DisplayValue, back.Branch));

            var json = (JDictionary)JSON.JsonDecode(JSON.JsonEncode(v.ToJSON()));
            back = Version.FromJSON(json);
            Assert.Equal((1234, "1.2 (build 1234)", "stable"), (back.MachineValue, back.DisplayValue, back.Branch));

            json.Remove("branch");
            Assert.Null(Version.FromJSON(json));
            // A machine value that is not a number, or a missing third line, yields null rather
            // than an exception.
            Assert.Null(Version.Deserialize("12a\n1.2\nstable"));
            Assert.Null(Version.Deserialize("12\n1.2"));
        }

        [Fact]
        public void VersionsOrderByBranchThenMachineValue()
        {
            var list = new List<Version>
            {
                new Version(300, "3", "stable"), new Version(20, "0.2", "beta"),
                new Version(100, "1", "stable"), new Version(900, "9", "beta"),
            };
            list.Sort();
            // Branch decides first, so beta (20, 900) comes before stable (100, 300); machine
            // value orders only within a branch.
            Assert.Equal(new[] { 20, 900, 100, 300 }, list.Select(x => x.MachineValue));
            // Display value plays no part in comparison.
            Assert.Equal(0, new Version(5, "a", "b").CompareTo(new Version(5, "c", "b")));
        }

        [Fact]
        public void SoonetIdsCompareByGuidAndNeverAcrossKinds()
        {
            var g = Guid.NewGuid();
            var n = new Soonet.NodeId(g);
            Assert.True(n == new Soonet.NodeId(g) && n.Equals((object)new Soonet.NodeId(g)) && n.GetHashCode() == g.GetHashCode());
            Assert.True(n != Soonet.NodeId.None && Soonet.NodeId.None == default(Soonet.NodeId));
            // Same Guid but a different kind: Equals is false in both directions.
            Assert.False(n.Equals((object)new Soonet.ServiceId(g)) || new Soonet.ServiceId(g).Equals((object)n));
            Assert.True(new Soonet.ServiceId(g) == new Soonet.ServiceId(new Guid(g.ToByteArray())));
            // Only the sign is compared, and it must match the Guid's own CompareTo.
            Assert.Equal(Math.Sign(g.CompareTo(Guid.Empty)), Math.Sign(n.CompareTo(Soonet.NodeId.None)));
        }
    }
}
