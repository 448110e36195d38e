/*
 * Tests how Bits are read from the registry cache and the command line, how their typed getters
 * behave, when Changed fires, and how debug bits drive their switches. Tests that need Bits loaded
 * anew make a FreshCore, a separate copy of the core whose Bits read the cache at start. The other
 * tests change the shared Bits through TestBits. Changed handlers are added under an InlineContext
 * so that they run inside the Set call that raises them.
 */
using System;
using System.Collections.Generic;
using Base;
using Xunit;

namespace Eldelin.Tests
{
    public class BitsTests : IDisposable
    {
        public void Dispose()
        {
            // The cache is deleted after each test so that its bits do not load into the next
            // test's FreshCore.
            EldelinRegistry.Get("Core", "bits").Delete();
        }

        [Fact]
        public void CachedBitsLoadAtStartAndCommandLineBitsWin()
        {
            EldelinRegistry.Get("Core", "bits").String = "{\"t.count\":3,\"t.name\":\"cached\",\"t.on\":true}";
            // The -bit values are JSON, so "given" is a string and 2.9 is a number. t.name is both
            // cached and on the command line, and the command line wins.
            var core = new FreshCore("-bit:t.name=\"given\"", "-bit:t.ratio=2.9");
            Func<string, dynamic> get = name => core.Call("Bits", "Get", name);

            Assert.Equal(3, get("t.count").GetInt(0));
            Assert.Equal("given", get("t.name").GetString(null));
            Assert.True(get("t.on").GetBool(false));
            Assert.Equal(2.9, get("t.ratio").GetDouble(0));
        }

        [Theory]
        [InlineData("{\"t.n\":5}", 5)]
        [InlineData("{not json", 0)]
        public void TypedGettersGiveTheDefaultOnlyWhenUnsetAndThrowOnTheWrongType(string cache, int cached)
        {
            EldelinRegistry.Get("Core", "bits").String = cache;
            var core = new FreshCore("-bit:t.ratio=-2.9", "-bit:t.s=\"x\"", "-bit:t.null=null", "-bit:t.list=[1,2]", "-bit:t.dict={\"a\":1}");
            Func<string, dynamic> get = name => core.Call("Bits", "Get", name);

            // The "{not json" cache yields no bits, so t.n is unset and GetInt(7) gives its
            // default of 7.
            Assert.Equal(cached == 0 ? 7 : cached, get("t.n").GetInt(7));
            Assert.Equal(cached != 0, get("t.n").IsSet);
            // -2.9 read as an int gives -2: it is truncated toward zero, not floored or rounded to
            // -3.
            Assert.Equal(-2, get("t.ratio").GetInt(0));
            Assert.Equal(new object[] { 1, 2 }, (JList)get("t.list").GetJList(null));
            Assert.Equal(1, get("t.dict").GetJDictionary(null)["a"]);
            // A JSON null counts as set, so GetString gives null rather than the default, while
            // GetInt on it throws.
            Assert.Null(get("t.null").GetString("default"));
            Assert.True(get("t.null").IsSet);
            Assert.Equal(4.5, get("t.unset").GetDouble(4.5));
            // Assert.Throws<Exception> needs that exact type, so the getters must throw a plain
            // Exception, not a subclass of it.
            Assert.Throws<Exception>(() => get("t.s").GetInt(0));
            Assert.Throws<Exception>(() => get("t.s").GetDouble(0));
            Assert.Throws<Exception>(() => get("t.s").GetBool(false));
            Assert.Throws<Exception>(() => get("t.null").GetInt(0));
            Assert.Throws<Exception>(() => get("t.ratio").GetString(null));
            Assert.Throws<Exception>(() => get("t.list").GetJDictionary(null));
            Assert.Throws<Exception>(() => get("t.dict").GetJList(null));
        }

        [Fact]
        public void ChangedIsRaisedOnlyOnARealChange()
        {
            const string name = "eldelin.test.changed";
            var seen = new List<string>();
            using (new InlineContext())
            {
                Bits.Get(name).Changed += b => seen.Add(b.IsSet ? JSON.JsonEncode(b.GetObject(null)) : "unset");
            }

            foreach (var value in new object[] { 1, 1, 2, "2", null, null, new JList { 1 }, new JList { 1 }, new JList { 2 } })
            {
                TestBits.Set(name, value);
            }
            TestBits.Set(name, null, unset: true);
            TestBits.Set(name, null, unset: true);

            // Traced: the second 1, the second null, the second [1] (equal by content) and the
            // second unset raise nothing. The string "2" differs from the int 2, so it raises.
            Assert.Equal(new[] { "1", "2", "\"2\"", "null", "[1]", "[2]", "unset" }, seen);
        }

        [Fact]
        public void DebugBitsSetTheirSwitchesNowAndWheneverTheyChange()
        {
            var names = new[] { "zalsabex.debug.bytebuffer", "zalsabex.debug.threadpool", "zalsabex.childprocess.use_unix_childprocess" };
            Func<bool[]> switches = () => new[] { ByteBuffer.EnableDiagnosticTrace, ThreadUtil.DebugMode, ChildProcess.UseUnixChildProcess };
            try
            {
                TestBits.Set(names[0], true);
                ByteBuffer.EnableDiagnosticTrace = false;
                ThreadUtil.DebugMode = true;
                ChildProcess.UseUnixChildProcess = false;
                using (new InlineContext())
                {
                    DebugBits.Init();
                }
                // Init applies the bits' current values: t0 is true, and the two unset bits reset
                // DebugMode to false and UseUnixChildProcess to true.
                Assert.Equal(new[] { true, false, true }, switches());

                // After Init, later changes reach the switches at once, with no further call.
                TestBits.Set(names[1], true);
                TestBits.Set(names[2], false);
                Assert.Equal(new[] { true, true, false }, switches());
            }
            finally
            {
                foreach (var name in names)
                {
                    TestBits.Set(name, null, unset: true);
                }
            }
            // Once all three bits are unset, the switches return to their defaults: false, false,
            // true.
            Assert.Equal(new[] { false, false, true }, switches());
        }
    }
}
