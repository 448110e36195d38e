/*
 * Points HOME at a fresh temporary directory and checks that UserImage.GetUserImage returns the
 * exact bytes of its .face file when they are PNG or JPEG data, and null when the file is missing
 * or holds anything else.
 */
using System;
using System.IO;
using Xunit;

namespace Eldelin.Tests
{
    public class UserImageTests
    {
        [Fact]
        public void TheImageIsHomeFaceWhenPngOrJpeg()
        {
            var home = Environment.GetEnvironmentVariable("HOME");
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "home-" + Guid.NewGuid().ToString("N"))).FullName;
            var face = Path.Combine(dir, ".face");
            // HOME is put back and the directory removed in finally, so a failing assertion cannot
            // leave later tests reading this temporary home.
            Environment.SetEnvironmentVariable("HOME", dir);
            try
            {
                Assert.Null(UserImage.GetUserImage());

                var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
                File.WriteAllBytes(face, png);
                Assert.Equal(png, UserImage.GetUserImage());

                var jpeg = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 9 };
                File.WriteAllBytes(face, jpeg);
                Assert.Equal(jpeg, UserImage.GetUserImage());

                File.WriteAllBytes(face, "GIF89a"u8.ToArray());
                Assert.Null(UserImage.GetUserImage());
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", home);
                Directory.Delete(dir, true);
            }
        }
    }
}
