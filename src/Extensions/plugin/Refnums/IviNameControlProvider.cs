/*
 * Builds the list of instrument resource names offered by a name control for IVI refnums, and
 * supplies the icons for it. It gathers four sources into one shared list of SessionTag entries:
 * IVI logical names from the IVI configuration store, installed modular instruments, VISA
 * resources reported by the local hardware manager, and sessions already open in the LabVIEW IVI
 * layer. Each source is reconciled into the list by a status state machine, so entries that vanish
 * are marked rather than dropped. GetResourcesAsync drives a full or incremental rebuild, filters
 * the list by the instance's UdrClass and returns sorted display entries. Refresh and hardware
 * events only flag or clear state for the next call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media;
using NationalInstruments.Core;
using NationalInstruments.Ivi.LabVIEW.Common;
using NationalInstruments.SystemApi;
using NationalInstruments.SystemApi.Hardware;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.Shell;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.PlatformFramework;
namespace NationalInstruments.Ivi.LabVIEW.Extensions.plugin.Refnums
{
    /// <summary>
    /// Binds the provider to the IVI refnum namespace, the same value SupportedUdrNamespaces
    /// yields; all cached resource state lives on the instance and is shared across every name
    /// control it serves.
    /// </summary>
    [UdrNamespace(IviRefnumInformation.UdrNamespace)]
    public class IviNameControlProvider : EditorNameControlProviderBase, IDisposable
    {
        /// <summary>
        /// Loaded on first use, which happens only when a listed resource is open; later calls
        /// reuse the same image.
        /// </summary>
        private readonly Lazy<ImageSource> _openSessionImage = new Lazy<ImageSource>(() =>
            (ImageSource)ResourceHelpers.LoadImage(typeof(IviRefnumInformation), @"Refnums/Resources/OpenSession.png"));

        /// <summary>
        /// Stays false until the first GetResourcesAsync call, which uses it to force one full
        /// master-list build even though _refreshStatus starts at 0.
        /// </summary>
        private bool _forceRefreshed;
        /// <summary>
        /// Integer codes held in _refreshStatus: RefreshMasterList asks the next GetResourcesAsync
        /// call for a full rebuild, RefreshOnlyIfNecessary for the cheaper incremental path.
        /// </summary>
        internal class RefreshStatus
        {
            public const int RefreshOnlyIfNecessary = 0;
            public const int RefreshMasterList = 1;
        }
        /// <summary>
        /// Defaults to 0, which is RefreshOnlyIfNecessary; Refresh and the first call set it to
        /// RefreshMasterList, and a completed full rebuild sets it back.
        /// </summary>
        private int _refreshStatus;

        /// <summary>
        /// Combined list of every resource type with its status, guarded by _sessionMasterListLock.
        /// Entries that disappear from their source are kept with a DELETED status; only VISA
        /// entries are ever removed, by ClearAllCachedResources.
        /// </summary>
        private List<SessionTag> _sessionList = new List<SessionTag>();

        /// <summary>
        /// Each source builder holds its own lock and then takes _sessionMasterListLock inside it;
        /// the VISA code likewise takes _visaResourceLock before the session lock, so that order
        /// must be kept when adding new code.
        /// </summary>
        private readonly object _visaResourceLock = new object();
        private readonly object _iviMasterListLock = new object();
        private readonly object _modInstrMasterListLock = new object();
        private readonly object _openedSessionMasterListLock = new object();
        private readonly object _sessionMasterListLock = new object();
        private readonly object _sessionFilterListLock = new object();

        private bool _disposed = false;
        /// <summary>
        /// Opened on demand by GetResourcesAsync or GetIVIMasterList whenever it is null, invalid
        /// or closed, and released in Dispose.
        /// </summary>
        private SafeIviIniHandle _iviIniHandle;

        private IVILVLayerWrapper _iviLvLayerManager = new IVILVLayerWrapper();

        /// <summary>
        /// Zero means no installed-devices session is open; GetModInstrMasterList closes and
        /// reopens the session on every pass to get a fresh device count.
        /// </summary>
        private uint _modInstrHandle;
        private const string ModularInstrumentsDriver = "niModularInstrument";
        private const string UdrClassDefault = "default";
        /// <summary>
        /// Capacity of every StringBuilder handed to the native calls, and the size passed
        /// alongside it.
        /// </summary>
        private const int BufferLength = 256;
        /// <summary>
        /// Keys are UdrClass values matched case-sensitively by the default comparer, and each
        /// entry holds only Medium and Large paths. For example, UdrClass "niScope" with Large
        /// gives niscopecontrolglyph_24x24.xml, while an unlisted class falls back to the "default"
        /// entry.
        /// </summary>
        private readonly Dictionary<string, Dictionary<NameControlIconSize, string>> _modInstrClassIconDictionary = new Dictionary<string, Dictionary<NameControlIconSize, string>>
            {
                {
                    "niDmm", new Dictionary<NameControlIconSize, string>
                    {
                        {NameControlIconSize.Medium, @"refnums/resources/nidmmconstantglyph_16x16.xml" },
                        {NameControlIconSize.Large, @"refnums/resources/nidmmcontrolglyph_24x24.xml" }
                    }
                },
                {
                    "niScope", new Dictionary<NameControlIconSize, string>
                    {
                        {NameControlIconSize.Medium, @"refnums/resources/niscopeconstantglyph_16x16.xml" },
                        {NameControlIconSize.Large, @"refnums/resources/niscopecontrolglyph_24x24.xml" }
                    }
                },
                {
                    "niFgen", new Dictionary<NameControlIconSize, string>
                    {
                        {NameControlIconSize.Medium, @"refnums/resources/nifgenconstantglyph_16x16.xml" },
                        {NameControlIconSize.Large, @"refnums/resources/nifgencontrolglyph_24x24.xml" }
                    }
                },
                {
                    "niSwitch", new Dictionary<NameControlIconSize, string>
                    {
                        {NameControlIconSize.Medium, @"refnums/resources/niswitchconstantglyph_16x16.xml" },
                        {NameControlIconSize.Large, @"refnums/resources/niswitchcontrolglyph_24x24.xml" }
                    }
                },
                {
                    "niDCPwr", new Dictionary<NameControlIconSize, string>
                    {
                        {NameControlIconSize.Medium, @"refnums/resources/nidcpowerconstantglyph_16x16.xml" },
                        {NameControlIconSize.Large, @"refnums/resources/nidcpowercontrolglyph_24x24.xml" }
                    }
                },
                {
                    UdrClassDefault, new Dictionary<NameControlIconSize, string>
                    {
                        {NameControlIconSize.Medium, @"refnums/resources/iviconstantglyph_16x16.xml" },
                        {NameControlIconSize.Large, @"refnums/resources/ivicontrolglyph_24x24.xml" }
                    }
                }
            };

        /// <summary>
        /// Null until the first VISA update, when InitializeHardwareManagerIfNeededAsync attaches
        /// it and subscribes to its events.
        /// </summary>
        private HardwareManager _hardwareManager;

        /// <summary>
        /// Attribute ids passed to niModInst_GetInstalledDeviceAttributeViString to read each
        /// device's name and its driver prefix.
        /// </summary>
        private const int NIModularInstrumentAttributeDeviceName = 0;
        private const int NIModularInstrumentAttributeSpecificDriverPrefix = 4;

        /// <summary>
        /// Filled by MEF composition through the Import attribute.
        /// </summary>
        [Import]
        public Lazy<IDocumentManager> DocumentManager { get; set; }

        /// <summary>
        /// One resource entry. Name is the text shown to the user, OriginName is the configured
        /// name it came from, Class and Prefix drive filtering, and ResourceType and ResourceStatus
        /// record the source and the reconciliation state. Entries are mutable and are updated in
        /// place by the Update methods.
        /// </summary>
        public class SessionTag : IEquatable<SessionTag>
        {
            /// <summary>
            /// UNKNOWN marks opened sessions whose source could not be matched; the filter lists
            /// select only IVI, MI or VISA, so UNKNOWN entries are never shown.
            /// </summary>
            public enum SessionResourceType
            {
                UNKNOWN,
                IVI,
                MI,
                VISA,
            }
            /// <summary>
            /// IDLE means present in its source and not open; OPENED means present and open;
            /// OPENEDBUTDELETED means open but gone from its source; DELETED means neither.
            /// UpdateWithResourceTypeList and UpdateWithOpenedList move entries between these
            /// states.
            /// </summary>
            public enum SessionResourceStatus
            {
                IDLE,
                OPENED,
                OPENEDBUTDELETED,
                DELETED,
            }
            public string Name { get; set; }
            public string OriginName { get; set; }
            public string Class { get; set; }
            public string Prefix { get; set; }
            public SessionResourceType ResourceType { get; set; }
            public SessionResourceStatus ResourceStatus { get; set; }

            [SuppressMessage("Microsoft.Quality", "CA1309:UseOrdinalStringComparison", MessageId = "System.String.Equals(System.String,System.StringComparison)")]
            public bool Filter(string typeClass)
            {
                if (string.IsNullOrEmpty(typeClass) || typeClass.Equals(IviRefnumInformation.IviDefaultClassName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                else if (typeClass.Equals(Class, StringComparison.OrdinalIgnoreCase) || typeClass.Equals(Prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Matches on Name and OriginName only, ignoring case, because opened-session tags
            /// carry no class, prefix or type. A DELETED tag never matches, not even another tag
            /// with identical fields.
            /// </summary>
            public bool LooseCompare(SessionTag other)
            {
                if (other == null)
                {
                    return false;
                }
                return (Name.Equals(other.Name, StringComparison.OrdinalIgnoreCase) && OriginName.Equals(other.OriginName, StringComparison.OrdinalIgnoreCase)
                    && (ResourceStatus != SessionResourceStatus.DELETED) && (other.ResourceStatus != SessionResourceStatus.DELETED));
            }

            /// <summary>
            /// Compares the five identity fields and ignores ResourceStatus, so a tag still matches
            /// itself after its status changes.
            /// </summary>
            public bool StrictCompare(SessionTag other)
            {
                if (other == null)
                {
                    return false;
                }

                return (Name.Equals(other.Name, StringComparison.OrdinalIgnoreCase) && OriginName.Equals(other.OriginName, StringComparison.OrdinalIgnoreCase)
                    && Class.Equals(other.Class, StringComparison.OrdinalIgnoreCase) && Prefix.Equals(other.Prefix, StringComparison.OrdinalIgnoreCase)
                    && ResourceType == other.ResourceType);
            }

            /// <summary>
            /// Returns the position of the first strictly equal element, or -1 when the list is
            /// null, empty or has no match.
            /// </summary>
            public int IndexOfByStrict(List<SessionTag> list)
            {
                if (list != null && list.Any())
                {
                    foreach (var session in list)
                    {
                        if (StrictCompare(session))
                        {
                            return list.IndexOf(session);
                        }
                    }
                }
                return -1;
            }
            /// <summary>
            /// Scans in order and returns a list position for a loosely matching element, or -1
            /// when the list is null, empty or has no match.
            /// </summary>
            public int IndexOfByLoose(List<SessionTag> list)
            {
                if (list != null && list.Any())
                {
                    foreach (var session in list)
                    {
                        if (LooseCompare(session))
                        {
                            return list.IndexOf(session);
                        }
                    }
                }
                return -1;
            }

            /// <summary>
            /// Delegates to StrictCompare, so List.IndexOf and other default-equality lookups treat
            /// tags with the same five identity fields as equal.
            /// </summary>
            public bool Equals(SessionTag other)
            {
                if (other == null)
                {
                    return false;
                }
                else
                {
                    return StrictCompare(other);
                }
            }
            public override bool Equals(object obj)
            {
                return base.Equals(obj as SessionTag);
            }

            public override int GetHashCode()
            {
                // Uses the same fields as StrictCompare, ignoring case as it does, so equal tags get
                // equal hashes.
                return StringComparer.OrdinalIgnoreCase.GetHashCode(Name) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(OriginName) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(Class) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(Prefix) ^ ResourceType.GetHashCode();
            }

            /// <summary>
            /// Stores values without checks; callers pass "" rather than null for an unknown class
            /// or prefix, which keeps the string comparisons in StrictCompare from meeting null.
            /// </summary>
            public SessionTag(string name, string originName, string typeClass, string prefix, SessionResourceType sessionType, SessionResourceStatus sessionStatus)
            {
                Name = name;
                OriginName = originName;
                Class = typeClass;
                Prefix = prefix;
                ResourceType = sessionType;
                ResourceStatus = sessionStatus;
            }
        }
        /// <summary>
        /// Used by Intersect and Except in UpdateWithResourceTypeList; its hash comes from
        /// SessionTag.GetHashCode, which covers the same fields as StrictCompare.
        /// </summary>
        public class StrictSessionTagComparer : IEqualityComparer<SessionTag>
        {
            public bool Equals(SessionTag x, SessionTag y)
            {
                // Also covers two nulls, which count as equal.
                if (ReferenceEquals(x, y))
                {
                    return true;
                }
                if (x == null || y == null)
                {
                    return false;
                }
                return x.StrictCompare(y);
            }
            public int GetHashCode(SessionTag sessionTag)
            {
                if (sessionTag == null)
                {
                    return 0;
                }

                return sessionTag.GetHashCode();
            }
        }

        /// <summary>
        /// Used to reconcile opened sessions, whose tags have an UNKNOWN type and empty class and
        /// prefix and so would never strictly match a master entry.
        /// </summary>
        public class LooseSessionTagComparer : IEqualityComparer<SessionTag>
        {
            public bool Equals(SessionTag x, SessionTag y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }
                if (x == null || y == null)
                {
                    return false;
                }
                return x.LooseCompare(y);
            }
            public int GetHashCode(SessionTag sessionTag)
            {
                if (sessionTag == null)
                {
                    return 0;
                }

                // Only name and origin go into the hash, ignoring case, matching LooseCompare.
                // Adding class, prefix or type here would split loosely equal tags into different
                // buckets, and Except or Intersect would then miss them.
                return StringComparer.OrdinalIgnoreCase.GetHashCode(sessionTag.Name) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(sessionTag.OriginName);
            }
        }

        /// <summary>
        /// Reads the IVI configuration and resolves each logical name along the chain logical name,
        /// virtual instrument, software module, then class and prefix. A failure at any step skips
        /// only that name, because the next iteration reassigns status. If opening the store or
        /// counting names fails, the list stays empty and the update marks every IVI entry as
        /// deleted.
        /// </summary>
        private void GetIVIMasterList()
        {
            try
            {
                lock (_iviMasterListLock)
                {
                    int status = 0;
                    List<SessionTag> masterList = new List<SessionTag>();
                    // When the handle is already usable, status stays 0 and the existing handle is
                    // reused.
                    if (_iviIniHandle == null || _iviIniHandle.IsInvalid || _iviIniHandle.IsClosed)
                    {
                        status = NativeMethods.IviIni_OpenIniFile(null, out _iviIniHandle);
                    }
                    int numberOfLogicalNames = 0;
                    if (status == 0)
                    {
                        status = NativeMethods.IviIni_GetNumberOfLogicalNames(_iviIniHandle, ref numberOfLogicalNames);
                    }
                    IntPtr logicalName = IntPtr.Zero;
                    if (status == 0)
                    {
                        // Logical-name indices are 1-based and run up to and including the count.
                        for (int index = 1; index <= numberOfLogicalNames; ++index)
                        {
                            status = NativeMethods.IviIni_GetNthLogicalName(_iviIniHandle, index, ref logicalName);
                            if (status == 0)
                            {
                                string actualLogicalName = Marshal.PtrToStringAnsi(logicalName);
                                StringBuilder viName = new StringBuilder(BufferLength);
                                StringBuilder viSoftwareModule = new StringBuilder(BufferLength);
                                StringBuilder viClass = new StringBuilder(BufferLength);
                                StringBuilder viPrefix = new StringBuilder(BufferLength);
                                status = NativeMethods.IviIni_GetLogicalNameVI(_iviIniHandle, actualLogicalName, viName, BufferLength);
                                if (status == 0)
                                {
                                    status = NativeMethods.IviIni_GetVIDriver(_iviIniHandle, viName.ToString(), viSoftwareModule, BufferLength);
                                    if (status == 0)
                                    {
                                        status = NativeMethods.IviIni_GetDriverClass(_iviIniHandle, viSoftwareModule.ToString(), viClass, BufferLength);
                                        if (status == 0)
                                        {
                                            status = NativeMethods.IviIni_GetDriverPrefix(_iviIniHandle, viSoftwareModule.ToString(), viPrefix, BufferLength);
                                        }
                                    }
                                }
                                if (status == 0)
                                {

                                    // Name and OriginName are both the logical name, so an open
                                    // session started from it can later be matched through
                                    // OriginName.
                                    masterList.Add(new SessionTag(actualLogicalName, actualLogicalName, viClass.ToString(), viPrefix.ToString(), SessionTag.SessionResourceType.IVI, SessionTag.SessionResourceStatus.IDLE));
                                }
                            }
                        }
                    }

                    // Runs even after a failed native call, so the IVI entries always reflect this
                    // pass.
                    UpdateWithResourceTypeList(masterList, SessionTag.SessionResourceType.IVI);
                }
            }
            catch (Exception)
            {
                //Suppress exceptions, do nothing.
            }
        }

        /// <summary>
        /// Reconciles one resource type against a fresh candidate list in three passes; other types
        /// are untouched. For example, with stored A IDLE, B OPENED and C DELETED, and candidates
        /// A, C and D, the first pass restores C to IDLE, the second adds D, and the third turns B
        /// into OPENEDBUTDELETED.
        /// </summary>
        private void UpdateWithResourceTypeList(List<SessionTag> candidateList, SessionTag.SessionResourceType resourceType)
        {
            lock (_sessionMasterListLock)
            {
                // The snapshot taken by ToList allows mutation during the loop. Intersect yields
                // the stored objects, so IndexOfByStrict finds the exact entry whose status is
                // revived.
                foreach (var existedItem in (_sessionList.Where((s) => s.ResourceType == resourceType)).ToList().Intersect(candidateList, new StrictSessionTagComparer()).ToList())
                {
                    int trueIndex = existedItem.IndexOfByStrict(_sessionList);
                    switch (_sessionList[trueIndex].ResourceStatus)
                    {
                        case SessionTag.SessionResourceStatus.OPENEDBUTDELETED:
                            _sessionList[trueIndex].ResourceStatus = SessionTag.SessionResourceStatus.OPENED;
                            break;
                        case SessionTag.SessionResourceStatus.DELETED:
                            _sessionList[trueIndex].ResourceStatus = SessionTag.SessionResourceStatus.IDLE;
                            break;
                        case SessionTag.SessionResourceStatus.IDLE:
                        case SessionTag.SessionResourceStatus.OPENED:
                        default:
                            break;
                    }
                }

                // Added tags keep the candidate's status, IDLE for every source builder. Except
                // also yields distinct elements, so duplicate candidates become one entry.
                _sessionList.AddRange(candidateList.Except(_sessionList, new StrictSessionTagComparer()));

                // Stored entries of this type that are absent from the candidates: open ones
                // become OPENEDBUTDELETED, the rest DELETED.
                foreach (var restItem in (_sessionList.Where((s) => (s.ResourceType == resourceType))).ToList().Except(candidateList, new StrictSessionTagComparer()).ToList())
                {
                    int trueIndex = restItem.IndexOfByStrict(_sessionList);
                    switch (_sessionList[trueIndex].ResourceStatus)
                    {
                        case SessionTag.SessionResourceStatus.OPENED:
                        case SessionTag.SessionResourceStatus.OPENEDBUTDELETED:
                            _sessionList[trueIndex].ResourceStatus = SessionTag.SessionResourceStatus.OPENEDBUTDELETED;
                            break;
                        case SessionTag.SessionResourceStatus.IDLE:
                        case SessionTag.SessionResourceStatus.DELETED:
                            _sessionList[trueIndex].ResourceStatus = SessionTag.SessionResourceStatus.DELETED;
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// Reconciles the list against the currently open sessions in three passes over all types.
        /// New sessions are added as OPENED, matched entries become OPENED, and entries no longer
        /// open fall back to IDLE, or to DELETED if they were already gone from their source. A
        /// DELETED entry never loosely matches, so it stays DELETED through the last pass.
        /// </summary>
        private void UpdateWithOpenedList(List<SessionTag> candidateList)
        {
            lock (_sessionMasterListLock)
            {
                // Open sessions with no loose match in the list are added as new OPENED entries.
                foreach (var exceptItem in candidateList.Except(_sessionList, new LooseSessionTagComparer()).ToList())
                {
                    int trueIndex = exceptItem.IndexOfByLoose(candidateList);
                    exceptItem.ResourceStatus = SessionTag.SessionResourceStatus.OPENED;
                    // When a stored entry shares the session's origin name, the first such entry
                    // supplies type, class and prefix, so the session passes the same filters as
                    // the configured resource. Without a match it stays UNKNOWN and is never
                    // shown.
                    if (_sessionList.Exists(s => string.Equals(s.OriginName, exceptItem.OriginName, StringComparison.OrdinalIgnoreCase)))
                    {
                        SessionTag existedItem = _sessionList.Where(sessionItem => string.Equals(sessionItem.OriginName, exceptItem.OriginName, StringComparison.OrdinalIgnoreCase)).First();
                        exceptItem.ResourceType = existedItem.ResourceType;
                        exceptItem.Class = existedItem.Class;
                        exceptItem.Prefix = existedItem.Prefix;
                    }
                    candidateList[trueIndex] = exceptItem;
                    _sessionList.Add(exceptItem);
                }

                // Intersect yields the stored objects, so only IDLE entries change; entries
                // already open or marked deleted from their source are left as they are.
                foreach (var existedItem in _sessionList.ToList().Intersect(candidateList, new LooseSessionTagComparer()).ToList())
                {
                    int trueIndex = existedItem.IndexOfByLoose(_sessionList);
                    switch (_sessionList[trueIndex].ResourceStatus)
                    {
                        case SessionTag.SessionResourceStatus.IDLE:
                            _sessionList[trueIndex].ResourceStatus = SessionTag.SessionResourceStatus.OPENED;
                            break;
                        case SessionTag.SessionResourceStatus.OPENED:
                            break;
                        case SessionTag.SessionResourceStatus.OPENEDBUTDELETED:
                            break;
                        case SessionTag.SessionResourceStatus.DELETED:
                            break;
                    }
                }

                // Entries that match no open session: IDLE and OPENED become IDLE,
                // OPENEDBUTDELETED and DELETED become DELETED.
                foreach (var restItem in _sessionList.ToList().Except(candidateList, new LooseSessionTagComparer()).ToList())
                {
                    int trueIndex = restItem.IndexOfByStrict(_sessionList);
                    switch (_sessionList[trueIndex].ResourceStatus)
                    {
                        case SessionTag.SessionResourceStatus.IDLE:
                        case SessionTag.SessionResourceStatus.OPENED:
                            _sessionList[trueIndex].ResourceStatus = SessionTag.SessionResourceStatus.IDLE;
                            break;
                        case SessionTag.SessionResourceStatus.OPENEDBUTDELETED:
                        case SessionTag.SessionResourceStatus.DELETED:
                            _sessionList[trueIndex].ResourceStatus = SessionTag.SessionResourceStatus.DELETED;
                            break;
                    }
                }
            }
        }


        /// <summary>
        /// Returns a new list of non-deleted IVI tags, narrowed by Filter when UdrClass is set, so
        /// callers can read it without the lock. The tags are the stored objects, so later status
        /// changes show through it.
        /// </summary>
        private void GetIVIFilterList(out List<SessionTag> iviFilterList, InstanceDataDictionary instanceData)
        {
            lock (_sessionMasterListLock)
            {
                List<SessionTag> fullList = _sessionList.Where(s => ((s.ResourceStatus != SessionTag.SessionResourceStatus.DELETED) && (s.ResourceType == SessionTag.SessionResourceType.IVI))).ToList();
                List<SessionTag> filteredList = new List<SessionTag>();
                string filterString = instanceData.UdrClass;

                if (string.IsNullOrEmpty(filterString))
                {
                    filteredList = fullList;
                }
                else
                {
                    filteredList.AddRange(fullList.Where(tag => tag.Filter(filterString)));
                }
                iviFilterList = filteredList;
            }
        }


        /// <summary>
        /// Same as the IVI filter, but for modular instruments, whose Class and Prefix are both the
        /// driver prefix, so a class matches only that prefix.
        /// </summary>
        private void GetModInstrFilterList(out List<SessionTag> miFilterList, InstanceDataDictionary instanceData)
        {
            lock (_sessionMasterListLock)
            {
                List<SessionTag> fullList = _sessionList.Where(s => ((s.ResourceStatus != SessionTag.SessionResourceStatus.DELETED) && (s.ResourceType == SessionTag.SessionResourceType.MI))).ToList();
                List<SessionTag> filteredList = new List<SessionTag>();
                string filterString = instanceData.UdrClass;

                if (string.IsNullOrEmpty(filterString))
                {
                    filteredList = fullList;
                }
                else
                {
                    filteredList.AddRange(fullList.Where(tag => tag.Filter(filterString)));
                }
              
                miFilterList = filteredList;
            }
        }


        /// <summary>
        /// VISA tags are not filtered by class; GetResourcesAsync decides whether they are shown at
        /// all.
        /// </summary>
        private void GetVISAFilterList(out List<SessionTag> visaFilterList)
        {
            lock (_sessionMasterListLock)
            {
                visaFilterList = _sessionList.Where(s => ((s.ResourceStatus != SessionTag.SessionResourceStatus.DELETED) && (s.ResourceType == SessionTag.SessionResourceType.VISA))).ToList();
            }
        }

        /// <summary>
        /// Closes any open installed-devices session and opens a new one to get the current device
        /// list and count. Each device is read in two calls per attribute, a size query with an
        /// empty buffer and then the real read. If closing fails, nothing is reopened and the empty
        /// list marks every MI entry as deleted.
        /// </summary>
        private void GetModInstrMasterList()
        {
            try
            {
                lock (_modInstrMasterListLock)
                {
                    int status = 0;
                    List<SessionTag> masterList = new List<SessionTag>();
                    // Check if the session handle is already opened. If it is then close the handle.
                    int itemCount = 0;
                    if (_modInstrHandle != 0)
                    {
                        status = NativeMethods.niModInst_CloseInstalledDevicesSession(_modInstrHandle);
                    }
                    if (status == 0)
                    {
                        status = NativeMethods.niModInst_OpenInstalledDevicesSession(ModularInstrumentsDriver, ref _modInstrHandle, ref itemCount);
                    }
                    if (status == 0)
                    {
                        // Iterate for devices in the installed device list to display all modular instrumentation resources currently installed.
                        StringBuilder deviceName = new StringBuilder(BufferLength);

                        // Device indices here are 0-based, unlike the 1-based IVI logical-name
                        // indices.
                        for (int index = 0; index < itemCount; index++)
                        {
                            // The return value of the zero-length query is used as the size
                            // argument for the read that follows.
                            int attributeSize = NativeMethods.niModInst_GetInstalledDeviceAttributeViString(_modInstrHandle, index, NIModularInstrumentAttributeDeviceName, 0, new StringBuilder(0));
                            status = NativeMethods.niModInst_GetInstalledDeviceAttributeViString(_modInstrHandle, index, NIModularInstrumentAttributeDeviceName, attributeSize, deviceName);

                            // Get the device driver prefix for each of the module instruments in the list.
                            if (status == 0)
                            {
                                StringBuilder driverPrefix = new StringBuilder(BufferLength);
                                attributeSize = NativeMethods.niModInst_GetInstalledDeviceAttributeViString(_modInstrHandle, index, NIModularInstrumentAttributeSpecificDriverPrefix, 0, new StringBuilder(0));
                                status = NativeMethods.niModInst_GetInstalledDeviceAttributeViString(_modInstrHandle, index, NIModularInstrumentAttributeSpecificDriverPrefix, attributeSize, driverPrefix);
                                if (status == 0)
                                {
                                    // The driver prefix fills both Class and Prefix, so Filter
                                    // matches modular instruments by prefix.
                                    masterList.Add(new SessionTag(deviceName.ToString(), deviceName.ToString(), driverPrefix.ToString(),
                                        driverPrefix.ToString(), SessionTag.SessionResourceType.MI, SessionTag.SessionResourceStatus.IDLE));
                                }
                            }
                        }
                    }

                    UpdateWithResourceTypeList(masterList, SessionTag.SessionResourceType.MI);
                }
            }
            catch (Exception)
            {
                //Suppress exceptions, do nothing.
            }
        }

        /// <summary>
        /// Waits for the hardware manager's current refresh task, so the first call waits for a
        /// full hardware scan. It then lists items that have an ni-visa driver entry and reconciles
        /// them as VISA tags.
        /// </summary>
        private async Task UpdateVisaMasterResourcesAsync()
        {
            await InitializeHardwareManagerIfNeededAsync();

            lock (_visaResourceLock)
            {
                List<string> namesFromMax = new List<string>();
                List<SessionTag> candidateList = new List<SessionTag>();
                if (!namesFromMax.Any())
                {
                    namesFromMax = _hardwareManager.GetAllItems(IsVisaBag).Select(ResourceNameSelector).ToList();
                }
                foreach (string item in namesFromMax)
                {
                    // Empty class and prefix keep StrictCompare free of nulls; the name doubles as
                    // origin so opened sessions can match it.
                    candidateList.Add(new SessionTag(item, item, "", "", SessionTag.SessionResourceType.VISA, SessionTag.SessionResourceStatus.IDLE));
                }
                UpdateWithResourceTypeList(candidateList, SessionTag.SessionResourceType.VISA);
            }
        }

        /// <summary>
        /// An item counts as VISA when its ni-visa driver slot has a non-empty item name; a missing
        /// ni-visa driver gives null and also fails.
        /// </summary>
        private bool IsVisaBag(IReadOnlyPropertyBag bag) => !String.IsNullOrEmpty(GetVisaString(bag, AttributeTag.DriverItemName0));

        /// <summary>
        /// Prefers the user alias of the ni-visa driver slot and falls back to its item name when
        /// the alias is null or empty.
        /// </summary>
        private string ResourceNameSelector(IReadOnlyPropertyBag bag)
        {
            string visaString = GetVisaString(bag, AttributeTag.DriverUserAlias0);
            if (string.IsNullOrEmpty(visaString))
            {
                return GetVisaString(bag, AttributeTag.DriverItemName0);
            }
            return visaString;
        }
        /// <summary>
        /// Asks the LabVIEW IVI layer for its open sessions: first the count, then the handle
        /// array, then each handle's name and origin name. Tags are created as OPENED with an
        /// UNKNOWN type and passed to UpdateWithOpenedList, which fills in the type from matching
        /// entries.
        /// </summary>
        private void GetIVIOpenSessionMasterList()
        {
            try
            {
                lock (_openedSessionMasterListLock)
                {
                    List<SessionTag> masterList = new List<SessionTag>();
                    ulong sessionListSize = 0;
                    int status = NativeMethods.IviLv_GetLvSessionListSize.Invoke(ref sessionListSize);
                    ulong[] sessionListHandles = new ulong[sessionListSize];
                    if (status == 0)
                    {
                        status = NativeMethods.IviLv_GetLvSessionList.Invoke(sessionListHandles, sessionListSize);
                    }
                    if (status == 0)
                    {
                        foreach (ulong session in sessionListHandles)
                        {
                            // Once any call fails, the remaining handles are skipped, but the tags
                            // already gathered are still reconciled.
                            if (status == 0)
                            {
                                StringBuilder sessionName = new StringBuilder(BufferLength);
                                status = NativeMethods.IviLv_GetNameForSesn.Invoke(session, sessionName, BufferLength);
                                if (status == 0)
                                {
                                    StringBuilder originName = new StringBuilder(BufferLength);
                                    status = NativeMethods.IviLv_GetOriginNameForSesn.Invoke(session, originName, BufferLength);
                                    // Sessions with an empty name or origin are left out.
                                    if ((sessionName.Length != 0) && (originName.Length != 0) && (status == 0))
                                    {
                                        masterList.Add(new SessionTag(sessionName.ToString(), originName.ToString(), "", "", SessionTag.SessionResourceType.UNKNOWN, SessionTag.SessionResourceStatus.OPENED));
                                    }
                                }
                            }
                        }
                    }
                    UpdateWithOpenedList(masterList);
                }
            }
            catch (Exception)
            {
                //Suppress exceptions, do nothing.
            }
        }
        /// <summary>
        /// Main entry point. It opens the IVI and modular-instrument handles if needed, ignoring
        /// failures, then rebuilds either every source or only what may have changed, reconciles
        /// open sessions, merges the filtered lists and maps them to display entries. Entries that
        /// are open get the open-session icon, and the result is ordered by text with
        /// NaturalSortComparer.
        /// </summary>
        public async override Task<IEnumerable<IONameControlResource>> GetResourcesAsync(InstanceDataDictionary instanceData, INameControlTarget target)
        {
            bool showVISA = true;
            List<SessionTag> iviSessionFilterList = new List<SessionTag>();
            List<SessionTag> miSessionFilterList = new List<SessionTag>();
            List<SessionTag> masterVisaResourcesList = new List<SessionTag>();

            // Forces a full rebuild on the first call, since _refreshStatus starts in the
            // incremental state.
            if (!_forceRefreshed)
            {
                _refreshStatus = RefreshStatus.RefreshMasterList;
                _forceRefreshed = true;
            }
            // The returned status is ignored; if opening fails, later calls on the handle throw
            // and are swallowed.
            if (_iviIniHandle == null || _iviIniHandle.IsInvalid || _iviIniHandle.IsClosed)
            {
                try
                {
                    NativeMethods.IviIni_OpenIniFile(null, out _iviIniHandle);
                }
                catch (Exception)
                {
                    //Suppress exceptions, do nothing.
                }
            }

            if (_modInstrHandle == 0)
            {
                int itemCount = 0;
                try
                {
                    NativeMethods.niModInst_OpenInstalledDevicesSession(ModularInstrumentsDriver, ref _modInstrHandle, ref itemCount);
                }
                catch (Exception)
                {
                    //Suppress exceptions, do nothing.
                }
            }

            // Full rebuild, requested by Refresh or forced by the first call: reload the IVI
            // configuration, rescan both IVI and modular instruments, and update VISA when it is
            // shown.
            if (_refreshStatus == RefreshStatus.RefreshMasterList)
            {
                  try
                {
                    // Reloading first makes GetIVIMasterList see configuration changes made since
                    // the handle was opened.
                    NativeMethods.IviIni_ReloadConfiguration(_iviIniHandle);
                }
                catch (Exception)
                {
                    //Suppress exceptions, do nothing.
                }
                GetIVIMasterList();
                GetIVIFilterList(out iviSessionFilterList, instanceData);

                GetModInstrMasterList();
                GetModInstrFilterList(out miSessionFilterList, instanceData);

                // Instrument classes that start with "ivi" or "ni" hide bus resources. No class
                // and "IviDefault" show them anyway. The && binds tighter than ||, so the
                // "IviDefault" check overrides the two before it.
                showVISA = string.IsNullOrEmpty(instanceData.UdrClass) || !instanceData.UdrClass.StartsWith("ivi", StringComparison.OrdinalIgnoreCase) && !instanceData.UdrClass.StartsWith("ni", StringComparison.OrdinalIgnoreCase) || instanceData.UdrClass.Equals(IviRefnumInformation.IviDefaultClassName, StringComparison.OrdinalIgnoreCase);
                if (showVISA)
                {
                    try
                    {
                        await UpdateVisaMasterResourcesAsync();
                    }
                    catch (DllNotFoundException) { }
                }

                // Reset only after the full pass, so a failure that escapes the awaited VISA
                // update leaves the full rebuild pending for the next call.
                _refreshStatus = RefreshStatus.RefreshOnlyIfNecessary;
            }
            else if (_refreshStatus == RefreshStatus.RefreshOnlyIfNecessary)
            {
                //First check if an IVI config file has been changed
                ushort isConfigurationChanged = 0;
                try
                {
                    // IVI names are reread only when the store reports a change, but the filter
                    // list is rebuilt every time because UdrClass can differ between calls.
                    NativeMethods.IviIni_ConfigurationChanged(_iviIniHandle, ref isConfigurationChanged);
                    if (isConfigurationChanged != 0)
                    {
                        NativeMethods.IviIni_ReloadConfiguration(_iviIniHandle);
                        GetIVIMasterList();
                    }
                    GetIVIFilterList(out iviSessionFilterList, instanceData);
                }
                catch (Exception)
                {
                    //Suppress exceptions, do nothing.
                }

                //Then check if any MI module has been changed
                try
                {
                    // Modular instruments are rescanned on every incremental call.
                    GetModInstrMasterList();
                    GetModInstrFilterList(out miSessionFilterList, instanceData);
                }
                catch (Exception)
                {
                    //Suppress exceptions, do nothing.
                }

                // Same rule as in the full rebuild, recomputed because it depends on this call's
                // UdrClass.
                showVISA = string.IsNullOrEmpty(instanceData.UdrClass) || !instanceData.UdrClass.StartsWith("ivi", StringComparison.OrdinalIgnoreCase) && !instanceData.UdrClass.StartsWith("ni", StringComparison.OrdinalIgnoreCase) || instanceData.UdrClass.Equals(IviRefnumInformation.IviDefaultClassName, StringComparison.OrdinalIgnoreCase);
                if (showVISA)
                {
                    try
                    {
                        await UpdateVisaMasterResourcesAsync();
                    }
                    catch (DllNotFoundException) { }
                }
            }

            // Runs on every call and after all master lists, so a new session can copy its type
            // and class from freshly updated entries. Status changes show at once because the
            // filter lists hold the same tag objects, but sessions added here reach the IVI and MI
            // lists only on a later call.
            GetIVIOpenSessionMasterList();

            var resultList = iviSessionFilterList.Concat(miSessionFilterList).ToList();

            if (showVISA)
            {
                GetVISAFilterList(out masterVisaResourcesList);

                resultList = resultList.Concat(masterVisaResourcesList).ToList();
            }
            
            List<IONameControlResource> result = new List<IONameControlResource>();
            foreach (var item in resultList)
            {
                IONameControlResource nameControlResource = null;
                // Entries that are open, including those whose source has gone, get the
                // open-session icon; all others are text only.
                if (item.ResourceStatus != SessionTag.SessionResourceStatus.OPENED
                    && item.ResourceStatus != SessionTag.SessionResourceStatus.OPENEDBUTDELETED)
                {
                    nameControlResource = new IONameControlResource(instanceData.UdrClass, true, Text: item.Name);
                }
                else
                {
                    nameControlResource = new IONameControlResource(instanceData.UdrClass, true, Icon: _openSessionImage.Value, Text: item.Name);
                }
                result.Add(nameControlResource);
            }

            return result.OrderBy(res => res.Text, new NaturalSortComparer()).ToList();
        }
        /// <summary>
        /// Yields one namespace, the same one given in the class attribute.
        /// </summary>
        public override IEnumerable<string> SupportedUdrNamespaces
        {
            get
            {
                yield return IviRefnumInformation.UdrNamespace;
            }
        }
        /// <summary>
        /// Only flags the state; the full rebuild happens on the next GetResourcesAsync call.
        /// </summary>
        public override void Refresh(InstanceDataDictionary instanceData, INameControlTarget target)
        {
            _refreshStatus = RefreshStatus.RefreshMasterList;
        }
        /// <summary>
        /// Returns no icon when UdrClass is null or empty. Otherwise it uses the class's entry in
        /// the icon table or the default entry; only Medium and Large sizes are present in either.
        /// </summary>
        public override NineGridData GetIcon(InstanceDataDictionary instanceData, string selectedResource, NameControlIconSize iconSize, INameControlTarget target)
        {
            if (string.IsNullOrEmpty(instanceData.UdrClass))
            {
                return null;
            }

            string iconFile = _modInstrClassIconDictionary[_modInstrClassIconDictionary.ContainsKey(instanceData.UdrClass) ? instanceData.UdrClass : UdrClassDefault][iconSize];
            return NineGridData.FromUri(ResourceHelpers.MakeResourceUri(typeof(IviNameControlProvider), iconFile));
        }

        /// <summary>
        /// Reports a change on every query, so no cached result is ever compared.
        /// </summary>
        public override bool HaveResourcesChanged(InstanceDataDictionary instanceData, INameControlTarget target)
        {
            return true;
        }

        /// <summary>
        /// Frees the native handles and event subscriptions now and skips finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the IVI configuration handle and the modular-instrument session, and removes
        /// the hardware manager event handlers.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated calls harmless.
            if (_disposed)
            {
                return;
            }
            if (disposing && _iviIniHandle != null)
            {
                _iviIniHandle.Dispose();
                _iviIniHandle = null;
            }
            if (disposing && _hardwareManager != null)
            {
                _hardwareManager.RefreshAllComplete -= HardwareManager_RefreshAllComplete;
                _hardwareManager.ItemAdded -= HardwareManager_ItemAddedOrRemoved;
                _hardwareManager.ItemRemoved -= HardwareManager_ItemAddedOrRemoved;
                _hardwareManager.ItemChanged -= HardwareManager_ItemChanged;
            }
            // The modular-instrument session is closed even when called without disposing, since
            // it is a raw native handle rather than a managed wrapper.
            if (_modInstrHandle != 0)
            {
                NativeMethods.niModInst_CloseInstalledDevicesSession(_modInstrHandle);
                _modInstrHandle = 0;
            }
            _disposed = true;
        }

        //------------------------------------------ VISA Discovery -----------------------------------------------
        private void ClearAllCachedResources()
        {
            // Uses the same lock order as the VISA update: _visaResourceLock, then
            // _sessionMasterListLock.
            lock (_visaResourceLock)
            {
                // While a hardware refresh is running nothing is cleared; its completion event
                // triggers the clear. VISA entries are removed outright, not marked DELETED, and
                // the next VISA update rebuilds them as IDLE; open-session status is reapplied on
                // the next GetResourcesAsync call.
                if (_hardwareManager.RefreshAllTask.IsCompleted)
                {
                    lock (_sessionMasterListLock)
                    {
                        _sessionList.RemoveAll(s => s.ResourceType == SessionTag.SessionResourceType.VISA);
                    }
                }
            }
        }

        /// <summary>
        /// On first use it attaches to the local hardware manager, subscribes to its change events
        /// and starts a full refresh. Every call returns the manager's current refresh task for the
        /// caller to await.
        /// </summary>
        private Task InitializeHardwareManagerIfNeededAsync()
        {
            lock (_visaResourceLock)
            {
                if (_hardwareManager == null)
                {
                    _hardwareManager = HardwareManager.LocalInstance;
                    _hardwareManager.RefreshAllComplete += HardwareManager_RefreshAllComplete;
                    _hardwareManager.ItemAdded += HardwareManager_ItemAddedOrRemoved;
                    _hardwareManager.ItemRemoved += HardwareManager_ItemAddedOrRemoved;
                    _hardwareManager.ItemChanged += HardwareManager_ItemChanged;
                    _hardwareManager.StartRefreshAll(true);
                }
                return _hardwareManager.RefreshAllTask;
            }
        }

        /// <summary>
        /// A finished full hardware refresh invalidates every cached VISA entry.
        /// </summary>
        private void HardwareManager_RefreshAllComplete(object sender, EventArgs args)
        {
            ClearAllCachedResources();
        }

        /// <summary>
        /// Only added or removed items that have an ni-visa driver entry clear the cache.
        /// </summary>
        private void HardwareManager_ItemAddedOrRemoved(object sender, HardwareItemEventArgs args)
        {
            if (!string.IsNullOrEmpty(GetVisaString(args.Item, AttributeTag.DriverItemName0)))
            {
                ClearAllCachedResources();
            }
        }

        private void HardwareManager_ItemChanged(object sender, HardwareItemChangedEventArgs args)
        {
            // The cache is cleared when the ni-visa item name or user alias differs between the
            // old and new item; null on both sides counts as unchanged.
            if ((GetVisaString(args.Item, AttributeTag.DriverItemName0) != GetVisaString(args.OldItem, AttributeTag.DriverItemName0))
                || (GetVisaString(args.Item, AttributeTag.DriverUserAlias0) != GetVisaString(args.OldItem, AttributeTag.DriverUserAlias0)))
            {
                ClearAllCachedResources();
            }
        }
        /// <summary>
        /// Scans the item's driver slots for the one whose program id is "ni-visa" and reads the
        /// requested attribute at that slot, since per-driver attributes sit at the base tag plus
        /// the slot index. Returns null when no ni-visa driver exists and an empty string when the
        /// attribute is missing.
        /// </summary>
        private static string GetVisaString(IReadOnlyPropertyBag bag, AttributeTag tag)
        {
            //Find the index of "ni-visa" among the drivers, then query the attribute for that index
            int numberOfDrivers = (int)bag.GetPropertyOrDefault(AttributeTag.NumberOfDrivers, 0);
            for (int i = 0; i < numberOfDrivers; i++)
            {
                SysProperty driver = bag.GetProperty(AttributeTag.DriverProgName0 + i);
                // For example, if slot 1 is ni-visa, DriverItemName0 + 1 is read.
                if (driver == (SysProperty)"ni-visa")
                {
                    return (string)bag.GetPropertyOrDefault(tag + i, string.Empty);
                }
            }
            return null; //not found
        }
    }
}
