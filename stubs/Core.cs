// Stand-in for the host program (not the host itself): core services that the plug-in uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace NationalInstruments.Core
{
    public static class AsyncHelpers
    {
        public static Task CompletedTask { get; } = Task.FromResult(true);
    }

    /// <summary>The part applies only to targets that have this keyword (and value).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BindsToKeywordAttribute : Attribute
    {
        public BindsToKeywordAttribute(string keyword)
            : this(keyword, null)
        {
        }

        public BindsToKeywordAttribute(string keyword, string value)
        {
            Keyword = keyword;
            Value = value;
        }

        public string Keyword { get; }

        public string Value { get; }
    }

    /// <summary>The part does not apply to targets that have this keyword.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ExcludedIfKeywordAttribute : Attribute
    {
        public ExcludedIfKeywordAttribute(string keyword)
        {
            Keyword = keyword;
        }

        public string Keyword { get; }
    }

    /// <summary>Gives the host the string resources of an assembly.</summary>
    public interface IAssemblyResources
    {
        System.Resources.ResourceManager GetResources();
    }

    /// <summary>A name made of segments, such as NI/Ivi/IviDmm.udr/IviDmm.</summary>
    public sealed class QualifiedName : IEquatable<QualifiedName>
    {
        private readonly string[] _segments;

        public QualifiedName(IEnumerable<string> segments)
        {
            _segments = segments.ToArray();
        }

        public string Last => _segments.LastOrDefault();

        public bool Equals(QualifiedName other) => other != null && _segments.SequenceEqual(other._segments);

        public override bool Equals(object obj) => Equals(obj as QualifiedName);

        public override int GetHashCode() => ToString().GetHashCode();

        public override string ToString() => string.Join("/", _segments);
    }

    /// <summary>A native shared library loaded into this process.</summary>
    public class NativeSharedLibrary
    {
        private IntPtr _handle;

        /// <summary>Loads the library; a library that can't be loaded throws only when <paramref name="throwOnFailure"/> is set.</summary>
        public NativeSharedLibrary(string path, bool throwOnFailure)
        {
            Path = path;
            try
            {
                _handle = dlopen(path, 2);
            }
            catch (DllNotFoundException)
            {
                _handle = IntPtr.Zero;
            }
            if (_handle == IntPtr.Zero && throwOnFailure)
            {
                throw new DllNotFoundException(path);
            }
        }

        public string Path { get; }

        public TDelegate LoadFunction<TDelegate>(string exportName) where TDelegate : class
        {
            IntPtr function = _handle == IntPtr.Zero ? IntPtr.Zero : dlsym(_handle, exportName);
            if (function == IntPtr.Zero)
            {
                throw new EntryPointNotFoundException(Path + ": " + exportName);
            }
            return (TDelegate)(object)Marshal.GetDelegateForFunctionPointer(function, typeof(TDelegate));
        }

        public void FreeLibrary()
        {
            if (_handle != IntPtr.Zero)
            {
                dlclose(_handle);
                _handle = IntPtr.Zero;
            }
        }

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string fileName, int flags);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr handle, string symbol);

        [DllImport("libdl.so.2")]
        private static extern int dlclose(IntPtr handle);
    }

    public static class TaskExtensionsForHost
    {
        /// <summary>Lets a task run on without awaiting it.</summary>
        public static void IgnoreAwait(this Task task)
        {
        }
    }
}

namespace NationalInstruments.Core.IO
{
    public static class LongPath
    {
        public static string Combine(string path1, string path2) => Path.Combine(path1, path2);
    }
}
