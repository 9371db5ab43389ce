/*
 * Measures elapsed time with the Windows performance counter over repeated Start and Stop pairs.
 * It keeps the running total and the longest interval in raw counter ticks. Ticks become seconds
 * only when ToString reads the counter frequency, and the report shows sample count, maximum and
 * average.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;

namespace Obtanix.Utility
{
    public class HiResTimer
    {
        // Fields
        private long _initialCount;
        /// <summary>
        /// Sum of all measured intervals in counter ticks. ToString divides it by the sample count
        /// and the frequency, so 3,000,000 ticks over 3 samples at 10,000,000 per second gives 0.1
        /// seconds.
        /// </summary>
        private long _accumulatedCounts;
        private long _max;
        /// <summary>
        /// Counted on each Start, so the average divides by the number of Start calls.
        /// </summary>
        private int _sampleCount;
        private string _name;

        // P/Invoke methods
        [ DllImport( "kernel32.dll" ) ]
        [ SuppressUnmanagedCodeSecurity ]
        private static extern bool QueryPerformanceCounter( out long count );

        [ DllImport( "kernel32.dll" ) ]
        [ SuppressUnmanagedCodeSecurity ]
        private static extern bool QueryPerformanceFrequency( out long frequency );

        // Methods
        public HiResTimer( string name )
        {
            _name = name;
        }

        public void Start()
        {
            QueryPerformanceCounter( out _initialCount );
            ++_sampleCount;
        }

        public void Stop()
        {
            if ( _sampleCount <= 0 )
            {
                return;
            }

            long endCount;
            QueryPerformanceCounter( out endCount );
            long currentCount = endCount - _initialCount;
            _max = Math.Max( _max, currentCount );
            _accumulatedCounts += currentCount;
        }

        public override string ToString()
        {
            if ( _sampleCount < 1 )
            {
                return _name + " never started";
            }
            long frequency;
            QueryPerformanceFrequency( out frequency );
            double averageSeconds = ( ( double )_accumulatedCounts / _sampleCount ) / frequency; 

            return _name 
                + "\n\tSamples: " + _sampleCount
                + "\n\tMax Seconds: " + ( ( double )_max / frequency)
                + "\n\tAverage Seconds: " + averageSeconds + "\n";
        }
    }
}
