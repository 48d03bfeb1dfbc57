/*
 * Provides a retry wrapper for actions and a lazy line reader for streams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace despatcherLocationPatch
{

    public static class ExtensionMethods
    {

        /// <summary>
        /// Retries by recursion: numberOfRetries 3 allows four attempts, with a two-second pause
        /// before each retry, and then rethrows the last exception unchanged.
        /// </summary>
        public static void InvokeWithRetries(this Action @this, ushort numberOfRetries)
        {
            try
            {
                @this.Invoke();
            }
            catch (Exception)
            {
                // Give up
                if (numberOfRetries == 0) throw;

                // Fixed delay before the next attempt
                Thread.Sleep(2000);
                InvokeWithRetries(@this, --numberOfRetries);
            }
        }



        public static IEnumerable<string> Lines(this StreamReader source)
        {
            // Because this is an iterator, the null check runs only when enumeration starts, not
            // at the call.
            if (source == null) throw new ArgumentNullException("source");
            string line;
            while ((line = source.ReadLine()) != null)
            {
                yield return line;
            }
        }
        
    }
}
