/*
 * Owns a module handle loaded with the Windows LoadLibrary call and frees it with FreeLibrary when
 * the SafeHandle is released. It also resolves exported functions into managed delegates of a type
 * the caller chooses. FindFunction returns null when an export is missing, while GetFunction
 * throws.
 */
using System;
using System.ComponentModel;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace Obtanix.Utility
{
    [HostProtection(SecurityAction.LinkDemand, MayLeakOnAbort = true)]
    [SuppressUnmanagedCodeSecurity]
    public sealed class Win32LibraryHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        private static extern bool FreeLibrary( IntPtr moduleHandle );

        /// <summary>
        /// Returning the SafeHandle type lets the marshaller wrap the module handle directly. On
        /// failure the handle is zero and IsInvalid is true, and the error code stays available
        /// through Marshal.GetLastWin32Error.
        /// </summary>
        [ DllImport( "Kernel32", EntryPoint = "LoadLibrary", CharSet = CharSet.Unicode, SetLastError = true ) ]
        private static extern Win32LibraryHandle ExternalLoadLibrary( string path );

        /// <summary>
        /// Declared Ansi with exact spelling because GetProcAddress exists only in that form and
        /// takes export names as single-byte strings.
        /// </summary>
        [ DllImport( "Kernel32", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true ) ]
        private static extern IntPtr GetProcAddress( IntPtr moduleHandle, string procedureName );

        public static Win32LibraryHandle LoadLibrary( string path )
        {
            return ExternalLoadLibrary( path );
        }

        /// <summary>
        /// Called by the marshaller; passing true makes the handle owned, so ReleaseHandle frees
        /// it.
        /// </summary>
        private Win32LibraryHandle()
            : base( true )
        {
        }

        protected override bool ReleaseHandle()
        {
            return FreeLibrary( handle );
        }

        public TDelegate GetFunction< TDelegate >( string functionName ) where TDelegate : class
        {
            TDelegate function = FindFunction< TDelegate >( functionName );

            if ( function == null )
            {
                // The inner Win32Exception picks up the last Win32 error that GetProcAddress set.
                throw new Exception( String.Format( "Failed to find function ({0}) in library", functionName ), new Win32Exception() );
            }

            return function;
        }

        public TDelegate FindFunction< TDelegate >( string functionName ) where TDelegate : class
        {
            IntPtr functionPointer = GetProcAddress( handle, functionName );

            return ( !functionPointer.Equals( IntPtr.Zero ) )
                ? Marshal.GetDelegateForFunctionPointer( functionPointer, typeof( TDelegate ) ) as TDelegate
                : default( TDelegate );
        }
    }
}
