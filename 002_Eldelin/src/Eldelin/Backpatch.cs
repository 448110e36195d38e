/*
 * Replays a command stream onto a writable, seekable output, so bytes can be written, the position
 * moved, and earlier bytes overwritten. Reassemble checks a "BPCH" tag and version 1, then loops
 * over four-character ASCII operations. WRIT copies a length-prefixed block, SEEK moves the
 * output, and CLOS closes the output and ends the loop. All integers are big-endian and are read
 * through read_buf, whose read_all helper throws when the input ends early, so an input with no
 * CLOS fails with an IOException.
 */
using System;
using System.Text;
using System.IO;
using Base;


namespace Eldelin
{
    public static class Backpatch
    {
        static int read_be32(System.IO.Stream stream)
        {
            return unpack_be32(read_buf(stream,4),0);
        }
        static long read_be64(System.IO.Stream stream)
        {
            return unpack_be64(read_buf(stream,8),0);
        }
        public static int read_byte(System.IO.Stream stream)
        {
            return read_buf(stream,1)[0];
        }
        static int unpack_be32(byte[] buf,int off)
        {
            // Each byte is promoted to int before shifting, so a first byte of 0x80 or more gives
            // a negative result; 00 00 01 02 gives 258.
            return (buf[off + 0] << 24)|(buf[off + 1] << 16)|(buf[off + 2] << 8)|(buf[off + 3] << 0);
        }
        public static long unpack_be64(byte[] buf,int off)
        {
            // The low half is cast to uint so it is not sign-extended when widened to long. For 00
            // 00 00 01 80 00 00 00, the high part is 0x100000000 and the low part 0x80000000,
            // giving 0x180000000; a signed low half would have set every upper bit.
            return ((long)unpack_be32(buf,off) << 32)|(uint)unpack_be32(buf,off + 4);
        }
        public static byte[] read_buf(System.IO.Stream stream,int count)
        {
            byte[] buf = new byte[count];
            read_all(stream,buf,0,count);
            return buf;
        }
        /// <summary>
        /// Loops until count bytes arrive, because Stream.Read may return fewer; end of stream
        /// before that throws. A count of 0 reads nothing.
        /// </summary>
        private static void read_all(System.IO.Stream stream,byte[] buf,int off,int count)
        {
            if (count == 0)
            {
                return;
            }
            int nread = stream.Read(buf,off,count);
            if (nread <= 0)
            {
                throw new IOException("backpatch: short read");
            }
            if (nread != count)
            {
                read_all(stream,buf,off + nread,count - nread);
            }
        }

        public static void Reassemble(System.IO.Stream input,System.IO.Stream output)
        {
            // The output is checked before any input is read, and ArgumentException is thrown
            // unless it can both write and seek.
            if (!output.CanWrite || !output.CanSeek)
            {
                throw new ArgumentException();
            }
            string op = Encoding.ASCII.GetString(read_buf(input,4));
            if (op != "BPCH")
            {
                throw new FormatException("backpatch: expected BPCH header");
            }
            // Only version 1 is accepted; any other value throws before any operation runs.
            int vers = read_be32(input);
            switch (vers)
            {
                case 1:
                    break;

                default:
                    throw new FormatException("backpatch: invalid stream version " + vers);
            }
            for (;;)
            {
                op = Encoding.ASCII.GetString(read_buf(input,4));
                switch (op)
                {
                    case "CLOS":
					    // CLOS is the only normal exit, and it closes the output stream, so the
					    // caller cannot keep using it afterwards.
					    output.Close();
                        return;

                    case "WRIT": 
                    { 
                        // The length is a signed 32-bit value; a negative one makes the array
                        // allocation throw.
                        int len = read_be32(input);
                        byte[] buf = Backpatch.read_buf(input,len);
                        output.Write(buf,0,len);
                    } break;

                    case "SEEK": 
                    { 
                        long off = Backpatch.read_be64(input);
                        // whence is a single byte from 0 to 255; 0, 1 and 2 map to Begin, Current
                        // and End, and anything else throws.
                        int whence = Backpatch.read_byte(input);
                        switch (whence)
                        {
                            case 0:
                                output.Seek(off,SeekOrigin.Begin);
                                break;

                            case 1:
                                output.Seek(off,SeekOrigin.Current);
                                break;

                            case 2:
                                output.Seek(off,SeekOrigin.End);
                                break;

                            default:
                                throw new FormatException("backpatch: invalid whence " + whence);
                        }
                    } break;

                    // An unknown four-character tag throws, so an operation cannot be skipped
                    // over.
                    default:
                        throw new FormatException("backpatch: invalid operation");
                }
            }
        }
    }
}
