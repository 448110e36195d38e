/*
 * Links three runtime switches (Bits) to static debug settings. Each initializer requests its bit
 * prefix, applies the bit's current value once, and applies it again whenever the bit changes.
 * Init runs the child-process, thread-pool and byte-buffer setups in that order.
 */
using System;
using Base;

namespace Eldelin
{
    public static class DebugBits
    {
        public static void Init()
        {
            InitChildProcessBits();
            InitThreadPoolBits();
            InitByteBufferBits();
        }

        private static void InitByteBufferBits()
        {
            try
            {
                Bits.AddRequestPrefix("zalsabex.debug.");

                // The update delegate is shared by the Changed handler and the direct call below,
                // so the setting is correct from startup and not only after the first change. An
                // unset bit means tracing is off.
                var bit = Bits.Get("zalsabex.debug.bytebuffer");
                Action update = delegate()
                {
                    ByteBuffer.EnableDiagnosticTrace = bit.GetBool(false);
                };

                // A failure inside a change notification is logged with (1) and swallowed, so it
                // does not reach whatever raised Changed. A failure during setup is logged with
                // (2).
                bit.Changed += delegate(Bit z)
                {
                    try
                    {
                        update();
                    }
                    catch( Exception e )
                    {
                        Log.WriteException( "while updating bytebuffer bits (1)", e );
                    }
                };
                update();
            }
            catch (Exception e)
            {
                Log.WriteException("while updating bytebuffer bits (2)", e);
            }
        }

        private static void InitThreadPoolBits()
        {
            try
            {
                Bits.AddRequestPrefix("zalsabex.debug.");

                // Same pattern as the byte-buffer bit; if the bit is unset, ThreadUtil.DebugMode
                // is set to false.
                var bit = Bits.Get("zalsabex.debug.threadpool");
                Action update = delegate()
                {
                    ThreadUtil.DebugMode = bit.GetBool(false);
                };

                bit.Changed += delegate (Bit z)
                {
                    try
                    {
                        update();
                    }
                    catch (Exception e)
                    {
                        Log.WriteException("while updating threadpool bits (1)", e);
                    }
                };
                update();

            }
            catch (Exception e)
            {
                Log.WriteException("while updating threadpool bits (2)", e);
            }
        }

        private static void InitChildProcessBits()
        {
            try
            {
                Bits.AddRequestPrefix("zalsabex.childprocess.");

                var bit = Bits.Get("zalsabex.childprocess.use_unix_childprocess");
                Action update = delegate()
                {
                    // Unlike the other two bits, an unset value defaults to true, which selects
                    // the Unix child process. Each update also traces which implementation is now
                    // active.
                    Base.ChildProcess.UseUnixChildProcess = bit.GetBool(true);
                    if (Base.ChildProcess.UseUnixChildProcess)
                    {
                        Debug.WriteTrace("[childprocess] using unix child process");
                    }
                    else
                    {
                        Debug.WriteTrace("[childprocess] using .NET child process");
                    }
                };

                bit.Changed += delegate (Bit z)
                {
                    try
                    {
                        update();
                    }
                    catch (Exception e)
                    {
                        Log.WriteException("while updating childprocess bits (1)", e);
                    }
                };
                update();

            }
            catch (Exception e)
            {
                Log.WriteException("while updating childprocess bits (2)", e);
            }
        }
    }
}
