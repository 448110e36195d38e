/*
 * Returns the current macOS user's account picture as JPEG or PNG bytes, or null when there is not
 * exactly one identity match, no image, or another image type.
 */
using System;
using OSXUtils;
using Base;

namespace Eldelin
{
    public static class UserImage
    {
        public static byte[] GetUserImage ()
        {
            var query = OSXUtils.OSServices.CSIdentityQueryCreateForCurrentUser (IntPtr.Zero);
            OSXUtils.OSServices.CSIdentityQueryExecute (query, 0, IntPtr.Zero);
            var results = new CFArray (OSXUtils.OSServices.CSIdentityQueryCopyResults (query), false);
            // Each return path releases the query first, so it is freed however the method exits.
            if (results.Count != 1) {
                CoreFoundation.CFRelease (query);
                return null;
            }
            var me = results [0];

            var idimgdata = OSXUtils.OSServices.CSIdentityGetImageData (me);
            if (idimgdata == IntPtr.Zero) {
                CoreFoundation.CFRelease (query);
                return null;
            }
            var bits = new CFData (idimgdata).GetAllBytes ();
            var type = new CFString (OSXUtils.OSServices.CSIdentityGetImageDataType (me)).ToString ();
            // The type is compared as a uniform type identifier; any other format is logged and
            // dropped.
            if (type != "public.jpeg" && type != "public.png") {
                Debug.WriteWarning ("unknown user image type: " + type);
                bits = null;
            }

            CoreFoundation.CFRelease (query);

            return bits;
        }
    }
}
