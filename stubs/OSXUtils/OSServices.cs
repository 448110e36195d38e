// Stand-in for macOS CoreServices identities: one identity, the current user, whose image is ~/.face when present.
using System;
using System.Collections.Generic;
using System.IO;

namespace OSXUtils
{
    public static class OSServices
    {
        class IdentityQuery : IHoldsHandles
        {
            public IntPtr Results;

            public IEnumerable<IntPtr> Handles
            {
                get { return new[] { Results }; }
            }
        }

        class Identity : IHoldsHandles
        {
            public IntPtr ImageData;
            public IntPtr ImageDataType;

            public IEnumerable<IntPtr> Handles
            {
                get { return new[] { ImageData, ImageDataType }; }
            }
        }

        /// <summary>
        /// A new query (the caller releases it); it finds nothing until executed.
        /// </summary>
        public static IntPtr CSIdentityQueryCreateForCurrentUser(IntPtr allocator)
        {
            return CFHandles.Add(new IdentityQuery());
        }

        /// <summary>
        /// Looks up the current user now, reading ~/.face; false for an unknown query.
        /// </summary>
        public static bool CSIdentityQueryExecute(IntPtr query, int flags, IntPtr error)
        {
            var q = CFHandles.Get(query) as IdentityQuery;
            if (q == null)
                return false;
            var identity = CFHandles.Add(_CurrentUser());
            var results = CFHandles.AddArray(identity);
            CFHandles.Release(identity);
            IntPtr old;
            lock (q)
            {
                old = q.Results;
                q.Results = results;
            }
            CFHandles.Release(old);
            return true;
        }

        /// <summary>
        /// The identities found (an array the caller releases), empty before the query ran.
        /// </summary>
        public static IntPtr CSIdentityQueryCopyResults(IntPtr query)
        {
            var q = CFHandles.Get(query) as IdentityQuery;
            if (q == null)
                return CFHandles.AddArray();
            lock (q)
            {
                if (q.Results == IntPtr.Zero)
                    return CFHandles.AddArray();
                CFHandles.Retain(q.Results);
                return q.Results;
            }
        }

        /// <summary>
        /// The image bytes, owned by the identity; IntPtr.Zero when the user has no image.
        /// </summary>
        public static IntPtr CSIdentityGetImageData(IntPtr identity)
        {
            var id = CFHandles.Get(identity) as Identity;
            return id == null ? IntPtr.Zero : id.ImageData;
        }

        /// <summary>
        /// The image's type ("public.png", "public.jpeg", else "public.data"), owned by the
        /// identity; IntPtr.Zero when the user has no image.
        /// </summary>
        public static IntPtr CSIdentityGetImageDataType(IntPtr identity)
        {
            var id = CFHandles.Get(identity) as Identity;
            return id == null ? IntPtr.Zero : id.ImageDataType;
        }

        static Identity _CurrentUser()
        {
            var id = new Identity();
            byte[] image = null;
            try
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".face");
                if (File.Exists(path))
                    image = File.ReadAllBytes(path);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            if (image != null && image.Length > 0)
            {
                id.ImageData = CFHandles.Add(image);
                id.ImageDataType = CFHandles.Add(_ImageType(image));
            }
            return id;
        }

        static string _ImageType(byte[] data)
        {
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data.Length >= png.Length && data.AsSpan(0, png.Length).SequenceEqual(png))
                return "public.png";
            if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
                return "public.jpeg";
            return "public.data";
        }
    }
}
