using Microsoft.Win32.SafeHandles;
using System.Security.Permissions;
using System.Runtime.ConstrainedExecution;

namespace NationalInstruments.Ivi.LabVIEW.Common
{
    /// <summary>
    /// A safe handle to the IVI Configuration store that closes the store when it is released
    /// </summary>
    public class SafeIviIniHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Initializes a new instance of the SafeIviIniHandle class.
        /// </summary>
        private SafeIviIniHandle()
            : base(true)
        {
        }

        /// <summary>
        /// A function to release the Handle Pointer by decrementing the referency counter on the 
        /// IVI INI File.
        /// </summary>
        /// <returns>True if successful, else False</returns>
        protected override bool ReleaseHandle()
        {
            // The handle must be valid before calling native methods.
            return (NativeMethods.IviIni_CloseIniFile(handle, 0) == 0);
        }
    }
}
