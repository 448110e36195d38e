using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Base;
using Xunit;

namespace Eldelin.Tests
{
    public class HelpersTests
    {
        // Runs a, then puts the named private static fields of t back as they were.
        static void Keeping(Type t, string[] names, Action a)
        {
            // A misspelled name gives null here and fails at GetValue, before a runs.
            var fields = names.Select(f => t.GetField(f, BindingFlags.NonPublic | BindingFlags.Static)).ToArray();
            var saved = fields.Select(f => f.GetValue(null)).ToArray();
            try
            {
                a();
            }
            finally
            {
                // The restore is in finally, so a failed assertion does not leak static state into
                // other tests.
                for (int i = 0; i < fields.Length; i++)
                {
                    fields[i].SetValue(null, saved[i]);
                }
            }
        }

        static void WithAppName(string name, string withmodifier, Action a)
        {
            Keeping(typeof(Base.Utils), new[] { "_appname", "_appnamemodifier" }, () =>
            {
                Base.Utils.SetApplicationName(name, withmodifier);
                a();
            });
        }

        /// <summary>
        /// Each app and modifier owns 10 ports. The modifier match ignores case, and any other
        /// RoonServer modifier shares 9350.
        /// </summary>
        [Theory]
        [InlineData("Zalsabex", "Zalsabex", 9300)]
        [InlineData("Zalsabex", "Zalsabex-dev", 9310)]
        [InlineData("zalsabex", "zalsabex-DEV", 9310)]
        [InlineData("Zalsabex", "Zalsabex-beta", 9320)]
        [InlineData("RoonServer", "RoonServer", 9330)]
        [InlineData("RoonServer", "RoonServer-dev", 9340)]
        [InlineData("RoonServer", "RoonServer-x", 9350)]
        [InlineData("Other", "Other-dev", 0)]
        public void AppPortRangeFollowsAppNameAndModifier(string name, string withmodifier, int start)
        {
            WithAppName(name, withmodifier, () =>
            {
                if (start == 0)
                {
                    // ToList enumerates the range, so a throw that is deferred until enumeration
                    // is still seen.
                    Assert.Throws<NotImplementedException>(() => ZalsabexPorts.AppSpecificPortRange.ToList());
                }
                else
                {
                    Assert.Equal(Enumerable.Range(start, 10), ZalsabexPorts.AppSpecificPortRange);
                }
            });
        }

        /// <summary>
        /// Only WriteTrace is re-implemented. Every other write goes to NullLogWriter.
        /// </summary>
        class Capture : NullLogWriter, ILogWriter
        {
            public string Last;
            void ILogWriter.WriteTrace(string s) { Last = s; }
        }

        [Fact]
        public void ProgressLoggerEstimatesFromTheCountSavedByTheLastEnd()
        {
            var log = new Capture();
            Log.Init(log);
            // The name is unique, so a count saved under it by an earlier run cannot give the
            // first Update an estimate.
            string p = "scan" + Guid.NewGuid().ToString("N");
            TimeSpan? Eta()
            {
                var m = Regex.Match(log.Last, "About (.*) to go");
                return m.Success ? TimeSpan.Parse(m.Groups[1].Value) : (TimeSpan?)null;
            }
            try
            {
                ProgressLogger.Begin(p, "tracks");
                Assert.Throws<InvalidOperationException>(() => ProgressLogger.Begin(p, "tracks"));
                ProgressLogger.Update(p, "tracks", 10);
                Assert.Null(Eta());
                ProgressLogger.End(p, "tracks", 100000);
                Assert.Contains("Finished processing", log.Last);

                // Twice: the first run ends without saving, so the second still sees 100000.
                for (int i = 0; i < 2; i++)
                {
                    ProgressLogger.Begin(p, "tracks");
                    Thread.Sleep(100);
                    ProgressLogger.Update(p, "tracks", 50);
                    // 50 of 100000 done in at least 0.1 s is at most 500 per second, so 99950 left
                    // is at least 199.9 s. The 150 s bound leaves slack.
                    Assert.True(Eta() >= TimeSpan.FromSeconds(150), log.Last);
                    ProgressLogger.End(p, "tracks", 50, persist_count_for_eta: false);
                }
                ProgressLogger.Begin(p, "tracks", estimate_eta: false);
                ProgressLogger.Update(p, "tracks", 50);
                Assert.Null(Eta());
                // The last argument is persist_count_for_eta.
                ProgressLogger.End(p, "tracks", 50, false);
                ProgressLogger.Begin(p, "tracks", total_count: 50);
                ProgressLogger.Update(p, "tracks", 50);
                // With the total given and all 50 done, nothing is left.
                Assert.Equal(TimeSpan.Zero, Eta());
                ProgressLogger.End(p, "tracks", 50);
            }
            finally
            {
                // The log is global, so it is reset for later tests.
                Log.Init(null);
            }
        }

        class Node
        {
            public string Name;
            public Node Next;
            public Node Other { get; set; }
            public int Broken { get { throw new InvalidOperationException("nope"); } }
        }

        [Fact]
        public void PrettyStringCutsCyclesButPrintsSharedObjects()
        {
            var shared = new Node { Name = "c" };
            var a = new Node { Name = "a", Other = shared };
            a.Next = new Node { Name = "b", Next = a, Other = shared };

            // a→b→a is cut once. The shared c is printed under both a and b. The throwing getter
            // shows as an error.
            string s = a.ToPrettyString();
            Assert.Single(Regex.Matches(s, "<circular Node>"));
            Assert.Equal(2, Regex.Matches(s, @"Name\s+: c").Count);
            Assert.Contains("<error: System.InvalidOperationException: nope", s);
            // Members come out in name order.
            Assert.True(s.IndexOf("Broken") < s.IndexOf("Name") && s.IndexOf("Name") < s.IndexOf("Next"));
        }

        [Fact]
        public void SmallValueHelpers()
        {
            Assert.Equal("(1, x)", new Pair<int, string>(1, "x").ToString());
            Assert.Equal("(1, x, y)", new Triple<int, string, char>(1, "x", 'y').ToString());

            Assert.Equal("a/b/c", PathUtils.Combine("a", "b", "c"));
            // A part starting with "/" drops everything before it.
            Assert.Equal("/abs/c", PathUtils.Combine("a", "/abs", "c"));
            Assert.Equal("a", PathUtils.Combine("a"));

            Assert.Equal(1000000000L, new DateTime(2001, 9, 9, 1, 46, 40, DateTimeKind.Utc).UtcToTimeT());
            // One second before the epoch gives -1. An Unspecified kind is taken as UTC.
            Assert.Equal(-1L, new DateTime(1969, 12, 31, 23, 59, 59).UtcToTimeT());
        }

        [Fact]
        public void InternalUserAgentCarriesUserVersionAndApp()
        {
            var saveduser = Debug.UserId;
            var saveddev = Environment.GetEnvironmentVariable("ELDELIN_DEV_ENVIRONMENT");
            // _version is saved because this test clears it below.
            Keeping(typeof(Debug), new[] { "_version" }, () => WithAppName("Zalsabex", "Zalsabex-dev", () =>
            {
                try
                {
                    Environment.SetEnvironmentVariable("ELDELIN_DEV_ENVIRONMENT", "1");
                    Debug.UserId = "user-1";
                    var ua = UserAgentStrings.ZalsabexInternal;
                    Assert.StartsWith("serial=" + Debug.SerialNumber + ",userid=user-1,version=dev,appname=Zalsabex-dev,os=", ua);
                    // The five fields are serial, userid, version, appname and os.
                    Assert.Equal(5, ua.Split(',').Length);

                    Environment.SetEnvironmentVariable("ELDELIN_DEV_ENVIRONMENT", null);
                    // Clearing the cached version makes it be read again from the command line set
                    // next.
                    typeof(Debug).GetField("_version", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                    EldelinCommandLine.Init(new[] { "-version=4321:4.3:earlyaccess" });
                    Debug.UserId = "user-2";
                    // The first and third fields of -version are joined with "-".
                    Assert.Contains(",userid=user-2,version=4321-earlyaccess,", UserAgentStrings.ZalsabexInternal);
                }
                finally
                {
                    EldelinCommandLine.Init(new string[0]);
                    Environment.SetEnvironmentVariable("ELDELIN_DEV_ENVIRONMENT", saveddev);
                    Debug.UserId = saveduser;
                }
            }));
        }
    }
}
