// Stand-in for the host program (not the host itself): name-control providers, hardware items, images and resource helpers (compiled; their WPF parts do not run here).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NationalInstruments.Core;
using NationalInstruments.SourceModel.Envoys;

namespace NationalInstruments.ExecutionFramework
{
    /// <summary>Names the UDR namespace a name-control provider serves.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class UdrNamespaceAttribute : Attribute
    {
        public UdrNamespaceAttribute(string udrNamespace)
        {
            UdrNamespace = udrNamespace;
        }

        public string UdrNamespace { get; }
    }

    /// <summary>The UDR namespace and class of a name control or constant.</summary>
    public class InstanceDataDictionary
    {
        public InstanceDataDictionary(string udrNamespace, string udrClass)
        {
            UdrNamespace = udrNamespace;
            UdrClass = udrClass;
        }

        public string UdrNamespace { get; }

        public string UdrClass { get; }
    }

    /// <summary>Where a name control's resources are looked for.</summary>
    public interface INameControlTarget
    {
    }

    public enum NameControlIconSize
    {
        Medium,
        Large
    }

    /// <summary>A resource a name control offers.</summary>
    public class IONameControlResource
    {
        public IONameControlResource(string udrClass, bool isSelectable, ImageSource Icon = null, string Text = null)
        {
            UdrClass = udrClass;
            IsSelectable = isSelectable;
            this.Icon = Icon;
            this.Text = Text;
        }

        public string UdrClass { get; }

        public bool IsSelectable { get; }

        public ImageSource Icon { get; }

        public string Text { get; }
    }

    /// <summary>Lists the resources of name controls of some UDR namespaces.</summary>
    public interface INameControlProvider
    {
        IEnumerable<string> SupportedUdrNamespaces { get; }

        Task<IEnumerable<IONameControlResource>> GetResourcesAsync(InstanceDataDictionary instanceData, INameControlTarget target);

        void Refresh(InstanceDataDictionary instanceData, INameControlTarget target);

        NineGridData GetIcon(InstanceDataDictionary instanceData, string selectedResource, NameControlIconSize iconSize, INameControlTarget target);

        bool HaveResourcesChanged(InstanceDataDictionary instanceData, INameControlTarget target);
    }

    /// <summary>A name-control provider attached to a target's envoy.</summary>
    public abstract class EditorNameControlProviderBase : EnvoyService, INameControlProvider
    {
        public abstract IEnumerable<string> SupportedUdrNamespaces { get; }

        public abstract Task<IEnumerable<IONameControlResource>> GetResourcesAsync(InstanceDataDictionary instanceData, INameControlTarget target);

        public virtual void Refresh(InstanceDataDictionary instanceData, INameControlTarget target)
        {
        }

        public virtual NineGridData GetIcon(InstanceDataDictionary instanceData, string selectedResource, NameControlIconSize iconSize, INameControlTarget target)
        {
            return null;
        }

        public virtual bool HaveResourcesChanged(InstanceDataDictionary instanceData, INameControlTarget target)
        {
            return false;
        }
    }
}

namespace NationalInstruments.SystemApi
{
    /// <summary>Attributes of a hardware item; driver attributes count up from the driver-0 tag.</summary>
    public enum AttributeTag
    {
        NumberOfDrivers = 1,
        DriverProgName0 = 0x100,
        DriverItemName0 = 0x200,
        DriverUserAlias0 = 0x300
    }

    /// <summary>A property value; equal when the values are.</summary>
    public sealed class SysProperty : IEquatable<SysProperty>
    {
        public SysProperty(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public static explicit operator SysProperty(string value) => new SysProperty(value);

        public static bool operator ==(SysProperty left, SysProperty right) => Equals(left, right);

        public static bool operator !=(SysProperty left, SysProperty right) => !Equals(left, right);

        public bool Equals(SysProperty other) => !ReferenceEquals(other, null) && Equals(Value, other.Value);

        public override bool Equals(object obj) => Equals(obj as SysProperty);

        public override int GetHashCode() => Value?.GetHashCode() ?? 0;
    }

    /// <summary>The properties of a hardware item.</summary>
    public interface IReadOnlyPropertyBag
    {
        object GetPropertyOrDefault(AttributeTag tag, object defaultValue);

        SysProperty GetProperty(AttributeTag tag);
    }
}

namespace NationalInstruments.SystemApi.Hardware
{
    using NationalInstruments.SystemApi;

    public class HardwareItemEventArgs : EventArgs
    {
        public HardwareItemEventArgs(IReadOnlyPropertyBag item)
        {
            Item = item;
        }

        public IReadOnlyPropertyBag Item { get; }
    }

    public class HardwareItemChangedEventArgs : EventArgs
    {
        public HardwareItemChangedEventArgs(IReadOnlyPropertyBag item, IReadOnlyPropertyBag oldItem)
        {
            Item = item;
            OldItem = oldItem;
        }

        public IReadOnlyPropertyBag Item { get; }

        public IReadOnlyPropertyBag OldItem { get; }
    }

    /// <summary>The hardware of this machine. The stand-in has no device layer: no items, and refreshing ends at once.</summary>
    public class HardwareManager
    {
        public static HardwareManager LocalInstance { get; } = new HardwareManager();

        public event EventHandler RefreshAllComplete;

        public event EventHandler<HardwareItemEventArgs> ItemAdded;

        public event EventHandler<HardwareItemEventArgs> ItemRemoved;

        public event EventHandler<HardwareItemChangedEventArgs> ItemChanged;

        public Task RefreshAllTask { get; private set; } = Task.FromResult(true);

        public void StartRefreshAll(bool force)
        {
            RefreshAllTask = Task.FromResult(true);
            RefreshAllComplete?.Invoke(this, EventArgs.Empty);
        }

        public IEnumerable<IReadOnlyPropertyBag> GetAllItems(Func<IReadOnlyPropertyBag, bool> predicate)
        {
            return Enumerable.Empty<IReadOnlyPropertyBag>();
        }
    }
}

namespace NationalInstruments.Core
{
    /// <summary>An image read from an assembly's resources; Data is null when the resource is missing.</summary>
    public class PlatformImage
    {
        public PlatformImage(string path, string resourceName, byte[] data)
        {
            Path = path;
            ResourceName = resourceName;
            Data = data;
        }

        public string Path { get; }

        public string ResourceName { get; }

        public byte[] Data { get; }

        /// <summary>The WPF image (needs WPF at run time); null for a missing resource.</summary>
        public static explicit operator ImageSource(PlatformImage image)
        {
            if (image?.Data == null)
            {
                return null;
            }
            return BitmapFrame.Create(new MemoryStream(image.Data));
        }
    }

    /// <summary>A visual element of the editor, such as the one a context menu opens on.</summary>
    public class PlatformVisual
    {
    }

    /// <summary>A nine-grid glyph named by a resource URI.</summary>
    public class NineGridData
    {
        private NineGridData(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }

        public static NineGridData FromUri(Uri uri) => new NineGridData(uri);
    }

    /// <summary>Compares strings with their digit runs as numbers, so that "Dev2" comes before "Dev10".</summary>
    public class NaturalSortComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            if (x == null || y == null)
            {
                return x == null ? (y == null ? 0 : -1) : 1;
            }
            int i = 0;
            int j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int startX = i;
                    int startY = j;
                    while (i < x.Length && char.IsDigit(x[i]))
                    {
                        i++;
                    }
                    while (j < y.Length && char.IsDigit(y[j]))
                    {
                        j++;
                    }
                    string digitsX = x.Substring(startX, i - startX).TrimStart('0');
                    string digitsY = y.Substring(startY, j - startY).TrimStart('0');
                    int result = digitsX.Length != digitsY.Length ? digitsX.Length.CompareTo(digitsY.Length) : string.CompareOrdinal(digitsX, digitsY);
                    if (result != 0)
                    {
                        return result;
                    }
                }
                else
                {
                    int result = string.Compare(x[i].ToString(), y[j].ToString(), StringComparison.OrdinalIgnoreCase);
                    if (result != 0)
                    {
                        return result;
                    }
                    i++;
                    j++;
                }
            }
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }

    public static class ResourceHelpers
    {
        private static readonly ConcurrentDictionary<string, PlatformImage> Images = new ConcurrentDictionary<string, PlatformImage>();

        /// <summary>
        /// The image in <paramref name="anchor"/>'s assembly whose manifest resource name is
        /// <paramref name="path"/>, or ends with it written with dots (case-insensitive).
        /// </summary>
        public static PlatformImage LoadImage(Type anchor, string path)
        {
            return Images.GetOrAdd(anchor.Assembly.FullName + "|" + path, _ => ReadImage(anchor, path));
        }

        /// <summary>A URI naming the resource <paramref name="path"/> of <paramref name="anchor"/>'s assembly.</summary>
        public static Uri MakeResourceUri(Type anchor, string path)
        {
            return new Uri("resource://" + anchor.Assembly.GetName().Name + "/" + path.TrimStart('/'));
        }

        /// <summary>The manifest resource name that <paramref name="path"/> names in <paramref name="anchor"/>'s assembly, or null.</summary>
        public static string FindResourceName(Type anchor, string path)
        {
            string dotted = "." + path.Replace('/', '.').Replace('\\', '.');
            return anchor.Assembly.GetManifestResourceNames().FirstOrDefault(
                n => n.Equals(path, StringComparison.OrdinalIgnoreCase) || n.EndsWith(dotted, StringComparison.OrdinalIgnoreCase));
        }

        private static PlatformImage ReadImage(Type anchor, string path)
        {
            string name = FindResourceName(anchor, path);
            if (name == null)
            {
                return new PlatformImage(path, null, null);
            }
            using (Stream stream = anchor.Assembly.GetManifestResourceStream(name))
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return new PlatformImage(path, name, buffer.ToArray());
            }
        }
    }
}

namespace NationalInstruments.PlatformFramework
{
    /// <summary>Holds the namespace, which the plug-in imports, in the stand-in assembly.</summary>
    internal static class NamespacePlaceholder
    {
    }
}

namespace NationalInstruments.Controls.Shell
{
    /// <summary>Holds the namespace, which the plug-in imports, in the stand-in assembly.</summary>
    internal static class NamespacePlaceholder
    {
    }
}
