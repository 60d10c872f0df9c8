/*
 * Defines an opaque 64-byte struct for interop.
 */
using System.Runtime.InteropServices;

namespace VstaInterop
{
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    internal struct EHExceptionRecord
    {
        /// <summary>
        /// The only field; Size pads the remaining 56 bytes.
        /// </summary>
        private long eoi;
    }
}
