/*
 * Exercises the text report that HiResTimer gives before and after one timed interval. Also
 * exercises Win32LibraryHandle loading a shared library and looking up exported functions as typed
 * delegates.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using NUnit.Framework;

namespace Obtanix.Utility
{
    /// <summary>
    /// HiResTimer and Win32LibraryHandle over the kernel32 stand-in (stubs/kernel32).
    /// </summary>
    [ TestFixture ]
    public sealed class Kernel32Test
    {
        /// <summary>
        /// Cdecl with a double-to-double signature matches the C cos function, so the looked-up
        /// pointer can be called directly.
        /// </summary>
        [ UnmanagedFunctionPointer( CallingConvention.Cdecl ) ]
        private delegate double MathFunction( double x );

        [ Test ]
        public void HiResTimerReportsNeverStartedThenTheTimeMeasured()
        {
            var timer = new HiResTimer( "sleep" );
            Assert.AreEqual( "sleep never started", timer.ToString() );

            timer.Start();
            Thread.Sleep( 50 );
            timer.Stop();

            Match match = Regex.Match( timer.ToString(), @"^sleep\n\tSamples: 1\n\tMax Seconds: (\S+)\n\tAverage Seconds: (\S+)\n$" );
            Assert.IsTrue( match.Success, timer.ToString() );
            double seconds = double.Parse( match.Groups[ 1 ].Value, CultureInfo.CurrentCulture );
            // The 50 ms sleep sets the lower bound with a little slack; the upper bound only
            // catches a report in the wrong unit.
            Assert.That( seconds, Is.InRange( 0.045, 5.0 ) );
            // With a single sample the maximum and the average are the same value and print
            // identically.
            Assert.AreEqual( match.Groups[ 1 ].Value, match.Groups[ 2 ].Value );
        }

        [ Test ]
        public void LibraryHandleCallsARealFunctionAndMissesAMissingName()
        {
            using ( Win32LibraryHandle library = Win32LibraryHandle.LoadLibrary( "libm.so.6" ) )
            {
                Assert.IsFalse( library.IsInvalid );
                Assert.AreEqual( Math.Cos( 0.5 ), library.GetFunction< MathFunction >( "cos" )( 0.5 ) );

                // FindFunction returns null for an unknown name, while GetFunction turns the same
                // miss into an exception.
                Assert.IsNull( library.FindFunction< MathFunction >( "no_such_function" ) );
                Assert.Throws< Exception >( () => library.GetFunction< MathFunction >( "no_such_function" ) );
            }
        }
    }
}
