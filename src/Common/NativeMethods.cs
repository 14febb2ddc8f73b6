using NationalInstruments.Core;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace NationalInstruments.Ivi.LabVIEW.Common
{
    /// <summary>
    /// This class holds the native methods and delegates used to access the IVI configuration store, VISA resources, installed devices and LabVIEW IVI sessions
    /// </summary>
    public static class NativeMethods
    {
        #region Fields

        /// <summary>
        /// Some of the configuration imports below use these constants and others repeat the
        /// literal names, so renaming a library means changing both.
        /// </summary>
        private const string IviConfigurationLibraryName = @"iviconfig.dll";
        private const string IviConfigurationVisaLibraryName = @"iviconfig_visa.dll";
        /// <summary>
        /// Only the 64-bit library name is bound, so these imports resolve only in a 64-bit
        /// process.
        /// </summary>
        private const string ModularInstrumentsLibraryName = @"niModInst_64.dll";

        /// <summary>Gets a handle to the ivilvlayer.dll.</summary>
        private static NativeSharedLibrary _iviLvLayer;

        #endregion Fields

        #region Delegates

        /// <summary>
        /// Fills the provided array with the LabVIEW IVI sessions.
        /// </summary>
        /// <param name="sesnArr">The array that receives the sessions.</param>
        /// <param name="sesnArrLen">The length of the array.</param>
        /// <returns>LabVIEW success or failure status codes.</returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int IviLv_GetLvSessionListDelegate(UInt64[] sesnArr, UInt64 sesnArrLen);

        /// <summary>
        /// Gets the number of LabVIEW IVI sessions.
        /// </summary>
        /// <param name="size">Receives the number of sessions.</param>
        /// <returns>LabVIEW success or failure status codes.</returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int IviLv_GetLvSessionListSizeDelegate(ref UInt64 size);

        /// <summary>
        /// Gets the name of a LabVIEW IVI session.
        /// </summary>
        /// <param name="lvSesn">The session.</param>
        /// <param name="nameBuf">The buffer that receives the name.</param>
        /// <param name="nameBufLen">The size of the buffer.</param>
        /// <returns>LabVIEW success or failure status codes.</returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int IviLv_GetNameForSesnDelegate(UInt64 lvSesn, StringBuilder nameBuf, UInt64 nameBufLen);

        /// <summary>
        /// Gets the origin name of a LabVIEW IVI session.
        /// </summary>
        /// <param name="lvSesn">The session.</param>
        /// <param name="originNameBuf">The buffer that receives the origin name.</param>
        /// <param name="originNameBufLen">The size of the buffer.</param>
        /// <returns>LabVIEW success or failure status codes.</returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int IviLv_GetOriginNameForSesnDelegate(UInt64 lvSesn, StringBuilder originNameBuf, UInt64 originNameBufLen);

        #endregion Delegates

        #region Delegate Fields

        /// <summary>This delegate binds to ivilvlayer.IviLv_GetLvSessionList.</summary>
        public static readonly IviLv_GetLvSessionListDelegate IviLv_GetLvSessionList;

        /// <summary>This delegate binds to ivilvlayer.IviLv_GetLvSessionListSize.</summary>
        public static readonly IviLv_GetLvSessionListSizeDelegate IviLv_GetLvSessionListSize;

        /// <summary>This delegate binds to ivilvlayer.IviLv_GetNameForSesn.</summary>
        public static readonly IviLv_GetNameForSesnDelegate IviLv_GetNameForSesn;

        /// <summary>This delegate binds to ivilvlayer.IviLv_GetOriginNameForSesn.</summary>
        public static readonly IviLv_GetOriginNameForSesnDelegate IviLv_GetOriginNameForSesn;
        #endregion Delegate Fields

        #region Methods

        /// <summary>
        /// This method opens the IviConfiguration store and sets the ini parameter to a valid ivi configuration
        /// handle that needs to be closed using IviIni_CloseIniFile if the return value is 0 which is a successful call.
        /// </summary>
        /// <param name="iniFileName">The ini filename</param>
        /// <param name="ini">The ini file handle to IVI Configuration Data</param>
        /// <returns>LabVIEW success or failure status codes.</returns>
        [DllImport(@"iviconfig.dll", EntryPoint = @"IviIni_OpenIniFile", CharSet = CharSet.Ansi, 
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern int IviIni_OpenIniFile(string iniFileName, out SafeIviIniHandle ini);

        /// <summary>
        /// Gets the number of logical names in the specified configuration store.
        /// </summary>
        /// <param name="ini">The ini file handle to IVI Configuration Data</param>
        /// <param name="numberOfLogicalNames">The number of logical names in the specified configuration store.</param>
        /// <returns>LabVIEW success or failure status codes.</returns>
        [DllImport(@"iviconfig.dll", EntryPoint = @"IviIni_GetNumberOfLogicalNames", CharSet = CharSet.Ansi,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern int IviIni_GetNumberOfLogicalNames(SafeIviIniHandle ini, ref int numberOfLogicalNames);

        /// <summary>
        /// Gets the nth logical name based on the configuration store passed in.
        /// </summary>
        /// <param name="ini">The ini file handle to IVI Configuration Data</param>
        /// <param name="index">The logical name index to retrieve in the specified configuration store.</param>
        /// <param name="name">Holds a pointer to where the first character of the string to return should be stored-provides 256 characters.</param>
        /// <returns>LabVIEW success or failure status codes.</returns>
        [DllImport(@"iviconfig.dll", EntryPoint = @"IviIni_GetNthLogicalName", CharSet = CharSet.Ansi,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern int IviIni_GetNthLogicalName(SafeIviIniHandle ini, int index, ref IntPtr name);

        /// <summary>
        /// Gets the IVI Driver ini section name that is coorelated to the logical name passed in.
        /// </summary>
        /// <param name="ini">The ini file handle to IVI Configuration Data</param>
        /// <param name="logicalName">Holds a reference to the logical name to retrieve from the configuration store</param>
        /// <param name="vi">Holds a reference to the characters of the string to return like a C++ array</param>
        /// <param name="viSize">Indicates the size limit of the buffer to be written to by the function.</param>
        /// <returns>LabVIEW success or failure status codes.</returns>
        [DllImport(@"iviconfig.dll", EntryPoint = @"IviIni_GetLogicalNameVI", CharSet = CharSet.Ansi,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern int IviIni_GetLogicalNameVI(SafeIviIniHandle ini, string logicalName, StringBuilder vi, int viSize);

        /// <summary>
        /// Gets the IVI Driver LabVIEW/.NET path based off of the IVI Driver ini section name.
        /// </summary>
        /// <param name="ini">The ini file handle to IVI Configuration Data</param>
        /// <param name="vi">Holds a reference to the IVI Driver ini section name that is used to retrieve the Driver</param>
        /// <param name="driver">Holds a reference to the characters of the string to return like a C++ array</param>
        /// <param name="driverSize">Indicates the size limit of the buffer to be written to by the function.</param>
        /// <returns>LabVIEW success or failure status codes.</returns>
        [DllImport(@"iviconfig.dll", EntryPoint = @"IviIni_GetVIDriver", CharSet = CharSet.Ansi,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern int IviIni_GetVIDriver(SafeIviIniHandle ini, string vi, StringBuilder driver, int driverSize);

        /// <summary>
        /// Gets the IVI Driver IVI Class Driver name based off of the ini section name
        /// </summary>
        /// <param name="ini">The ini file handle to IVI Configuration Data</param>
        /// <param name="driver">Holds a reference to the IVI Driver ini section name that is used to retrieve the Driver Class Driver</param>
        /// <param name="theClass">Holds a reference to the characters of the string to return like a C++ array</param>
        /// <param name="theClassSize">Indicates the size limit of the buffer to be written to by the function.</param>
        /// <returns>LabVIEW success or failure status codes.</returns>
        [DllImport(@"iviconfig.dll", EntryPoint = @"IviIni_GetDriverClass", CharSet = CharSet.Ansi,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern int IviIni_GetDriverClass(SafeIviIniHandle ini, string driver, StringBuilder theClass, int theClassSize);

        /// <summary>
        /// Gets the IVI Driver IVI Prefix driver name based off of the ini section name
        /// </summary>
        /// <param name="ini">The ini file handle to IVI Configuration Data</param>
        /// <param name="driver">Holds a reference to the IVI Driver ini section name that is used to retrieve the Driver Prefix</param>
        /// <param name="prefix">Holds a referenceto the characters of the string to return like a C++ array</param>        
        /// <param name="prefixSize">Indicates the size limit of the buffer to be written to by the function.</param>
        /// <returns>LabVIEW success or failure status codes.</returns>
        [DllImport(@"iviconfig.dll", EntryPoint = @"IviIni_GetDriverPrefix", CharSet = CharSet.Ansi,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern int IviIni_GetDriverPrefix(SafeIviIniHandle ini, string driver, StringBuilder prefix, int prefixSize);

        /// <summary>
        /// Forces any IVI Driver that opens the configuration store to reload the configuration store from disk.
        /// </summary>
        /// <param name="ini">The ini file handle to IVI Configuration Data</param>
        /// <returns>LabVIEW success or failure status codes.</returns>
        [DllImport(IviConfigurationLibraryName, EntryPoint = @"IviIni_ReloadConfiguration", CharSet = CharSet.Ansi,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern int IviIni_ReloadConfiguration(SafeIviIniHandle ini);

        /// <summary>
        /// Checks if the configuration has changed using this IVI Driver since it was last access by this driver.
        /// </summary>
        /// <param name="ini">The ini file handle to IVI Configuration Data</param>
        /// <param name="changed">Holds a nonzero value if the configuration has changed, otherwise, 0 if no change is encountered.</param>
        /// <returns>LabVIEW success or failure status codes.</returns>
        [DllImport(IviConfigurationLibraryName, EntryPoint = @"IviIni_ConfigurationChanged", CharSet = CharSet.Ansi,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern int IviIni_ConfigurationChanged(SafeIviIniHandle ini, ref UInt16 changed);

        /// <summary>
        /// Closes the IVI INI configuration store.
        /// </summary>
        /// <param name="ini">The ini file handle to IVI Configuration Data</param>
        /// <param name="commitChanges">Holds a boolean of true or false as to flush any changes to the configuration store on disk.  False is passed in during diagram execution</param>
        /// <returns>LabVIEW success or failure status codes.</returns>
        [DllImport(IviConfigurationLibraryName, EntryPoint = @"IviIni_CloseIniFile", CharSet = CharSet.Ansi,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern int IviIni_CloseIniFile(IntPtr ini, UInt16 commitChanges);

        /// <summary>
        /// Gets the number of IVI resource descriptors into an array normally used to create a browse resource dialog.
        /// </summary>
        /// <param name="numberOfNames">The size/count of the IVI Resource descriptors found</param>
        /// <param name="firstName">Holds a pointer to where the first character of the string returned.</param>
        /// <param name="findList">Holds a fimn handle to the string array of IVI Resource descriptors</param>
        /// <returns>LabVIEW success or failure status codes.</returns>
        [DllImport(IviConfigurationVisaLibraryName, EntryPoint = @"IviIni_GetNumberOfVisaNames", CharSet = CharSet.Ansi,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern int IviIni_GetNumberOfVisaNames(ref int numberOfNames, StringBuilder firstName, ref UInt32 findList);

        /// <summary>
        /// Gets the next IVI resource descriptor into the name string to be obtained by the user.
        /// </summary>
        /// <param name="findList">Holds a fimn handle to the string array of IVI Resource descriptors</param>
        /// <param name="name">Holds a pointer to where the first character of the IVI Resource descriptor string returned.</param>
        /// <returns>LabVIEW success or failure status codes.</returns>
        [DllImport(IviConfigurationVisaLibraryName, EntryPoint = @"IviIni_GetNextVisaName", CharSet = CharSet.Ansi,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern int IviIni_GetNextVisaName(UInt32 findList, StringBuilder name);

        /// <summary>
        /// Closes the IVI INI VISA configuration store.
        /// </summary>
        /// <param name="findList">Holds a fimn handle to the string array of IVI Resource descriptors</param>
        /// <returns>LabVIEW success or failure status codes.</returns>
        [DllImport(IviConfigurationVisaLibraryName, EntryPoint = @"IviIni_CloseVisaNameList", CharSet = CharSet.Ansi,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern int IviIni_CloseVisaNameList(UInt32 findList);

        /// <summary>
        /// Check if any updates relative to VISA description updates were detected.  This information should not be stored across invocations of your plugin.
        /// </summary>
        /// <param name="visaNeedsRefresh">Holds a nonzero value if the cached VISA resource descriptor list should be refereshed, otherwise, 0 if no change is encountered.</param>
        /// <returns>LabVIEW success or failure status codes.</returns>
        [DllImport(IviConfigurationVisaLibraryName, EntryPoint = @"IviIni_GetVisaRefreshNeeded", CharSet = CharSet.Ansi,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern int IviIni_GetVisaRefreshNeeded(ref UInt16 visaNeedsRefresh);

        /// <summary>
        /// Opens an installed-devices session for the named driver and returns a handle and a
        /// device count; the handle is closed with niModInst_CloseInstalledDevicesSession.
        /// </summary>
        [DllImport(ModularInstrumentsLibraryName, EntryPoint = @"niModInst_OpenInstalledDevicesSession", CharSet = CharSet.Ansi,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern int niModInst_OpenInstalledDevicesSession(string driver, ref UInt32 handle, ref int deviceCount);

        /// <summary>
        /// Reads a string attribute of the device at the given index into a caller buffer whose
        /// size is passed before the buffer itself.
        /// </summary>
        [DllImport(ModularInstrumentsLibraryName, EntryPoint = @"niModInst_GetInstalledDeviceAttributeViString", CharSet = CharSet.Ansi,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern int niModInst_GetInstalledDeviceAttributeViString(UInt32 handle, int index, int attributeID, int attributeValueBufferSize, StringBuilder attributeValue);

        /// <summary>
        /// Releases the handle from niModInst_OpenInstalledDevicesSession; the handle must not be
        /// used again after this call.
        /// </summary>
        [DllImport(ModularInstrumentsLibraryName, EntryPoint = @"niModInst_CloseInstalledDevicesSession", CharSet = CharSet.Ansi,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern int niModInst_CloseInstalledDevicesSession(UInt32 handle);

        /// <summary>
        /// Reports through the ref argument whether the device list behind the handle still matches
        /// the current configuration.
        /// </summary>
        [DllImport(ModularInstrumentsLibraryName, EntryPoint = @"niModInst_IsConfigurationCurrent", CharSet = CharSet.Ansi,
            BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern int niModInst_IsConfigurationCurrent(UInt32 handle, ref UInt16 configurationIsCurrent);
        #endregion Methods

        #region Constructors

        /// <summary>
        /// The session-list delegates come from a library loaded at run time, not from DllImport,
        /// so they are bound here once per AppDomain.
        /// </summary>
        static NativeMethods()
        {
            // The wrapper instance is not kept, so its finalizer may free the library that these
            // delegates still point into.
            _iviLvLayer = new IVILVLayerWrapper().IviLvLayer;
            // Any load failure is swallowed, which leaves the remaining delegates null; callers
            // must check for null before invoking them.
            try
            {
                // Bind delegates only if not initialized.
                if (IviLv_GetLvSessionList == null)
                {
                    // Each entry point is bound separately, so if one is missing, only it and
                    // those after it stay null.
                    IviLv_GetLvSessionList = _iviLvLayer.LoadFunction<IviLv_GetLvSessionListDelegate>("IviLv_GetLvSessionList");
                }
                // The static fields start out null in the static constructor, so these checks
                // always pass on the first run.
                if (IviLv_GetLvSessionListSize == null)
                {
                    IviLv_GetLvSessionListSize = _iviLvLayer.LoadFunction<IviLv_GetLvSessionListSizeDelegate>("IviLv_GetLvSessionListSize");
                }
                if (IviLv_GetNameForSesn == null)
                {
                    IviLv_GetNameForSesn = _iviLvLayer.LoadFunction<IviLv_GetNameForSesnDelegate>("IviLv_GetNameForSesn");
                }
                if (IviLv_GetOriginNameForSesn == null)
                {
                    IviLv_GetOriginNameForSesn = _iviLvLayer.LoadFunction<IviLv_GetOriginNameForSesnDelegate>("IviLv_GetOriginNameForSesn");
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion Constructors
    }
}
