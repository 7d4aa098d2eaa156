/*
 * Downloads the whole response body of a URI as a byte array, with a semaphore shared by all calls
 * on one instance limiting how many downloads run at once.
 */
using System;
using System.Net;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Gem.Core
{
    public class ThrottledHttp
    {
        SemaphoreSlim throttle;

        public ThrottledHttp (int maxConcurrent)
        {
            // Initial and maximum counts are both maxConcurrent: with 4, four Gets can run and a
            // fifth waits in WaitAsync.
            throttle = new SemaphoreSlim (maxConcurrent, maxConcurrent);
        }

        public async Task<byte[]> Get (Uri uri, CancellationToken ct)
        {
            await throttle.WaitAsync (ct);
            try {
                var req = WebRequest.Create (uri);

                var response = await req.GetResponseAsync ();
                using (Stream input = response.GetResponseStream ()) {
                    var bytes = new byte[0x10000];
                    using (var ms = new MemoryStream ()) {
                        while (true) {
                            var readAmount = await input.ReadAsync (bytes, 0, bytes.Length);
                            // ReadAsync returns 0 at end of stream, which ends the loop; each pass
                            // appends up to 64 KiB.
                            if (readAmount < 1)
                                break;
                            ms.Write (bytes, 0, readAmount);
                        }
                        return ms.ToArray ();
                    }
                }
            } finally {
                // The slot is released in finally, so a failed request still frees it; a cancelled
                // wait happens before the try and releases nothing.
                throttle.Release ();
            }
        }
    }
}
