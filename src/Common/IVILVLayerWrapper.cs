using System;

namespace NationalInstruments.Ivi.LabVIEW.Common
{
    using NationalInstruments.Core;
    using NationalInstruments.Core.IO;

    /// <summary>
    /// This object holds a handle reference for ivilvlayer.dll since it is loaded
    /// in native code through this object and not the NativeMethods object we have
    /// created.
    /// </summary>
    public class IVILVLayerWrapper
    {
        #region Fields

        /// <summary>Name of ivilvlayer.dll.</summary>
        private const string _ivilvLayerName = "ivilvlayer.dll";

        /// <summary>Handle to the ivilvlayer library.</summary>
        private NativeSharedLibrary _iviLvLayer;

        #endregion Fields

        #region Properties

        /// <summary>Gets the loaded ivilvlayer library.</summary>
        public NativeSharedLibrary IviLvLayer
        {
            // Returns the library loaded in the constructor, which stays null only if the
            // constructor threw.
            get
            {
                return _iviLvLayer;
            }
        }

        #endregion Properties

        #region Construction/Destruction

        /// <summary>Initializes a new instance of the <see cref="IVILVLayerWrapper"/> class.</summary>
        public IVILVLayerWrapper()
        {
            // The field is per instance and is still null here, so every new wrapper loads its own
            // handle to the library.
            if (_iviLvLayer == null)
                _iviLvLayer = new NativeSharedLibrary(LongPath.Combine(@"", _ivilvLayerName), false);
        }

        /// <summary>Finalizes an instance of the <see cref="IVILVLayerWrapper"/> class.</summary>
        ~IVILVLayerWrapper()
        {
            // Exceptions are swallowed because an exception thrown from a finalizer would end the
            // process.
            try
            {
                if (IviLvLayer != null)
                {
                    // Frees this instance's handle even if delegates bound through it are still in
                    // use elsewhere.
                    IviLvLayer.FreeLibrary();
                }
            }
            catch (Exception)
            { }
        }

        #endregion Construction/Destruction
    }
}
