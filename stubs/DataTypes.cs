// Stand-in for the host program (not the host itself): the data type system that the plug-in uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using NationalInstruments.Core;
using NationalInstruments.DataValues;
using NationalInstruments.Dfir;

namespace NationalInstruments.DataTypes
{
    /// <summary>Whether a user-defined refnum type is a refnum (an integer cookie) or a tag (a name).</summary>
    public enum RefnumOrTag
    {
        Refnum,
        Tag
    }

    /// <summary>Access of a cluster field through a property node.</summary>
    public enum NIFieldAccessPolicies
    {
        Read,
        Write
    }

    /// <summary>
    /// A data type. The default value is <see cref="Unset"/>. Two types are equal when they
    /// describe the same type.
    /// </summary>
    public struct NIType : IEquatable<NIType>
    {
        internal enum TypeKind { Void, Boolean, Int16, Int32, UInt32, UInt8, String, Error, Udr, Pointer, Array, Method, Parameter }

        private readonly TypeData _data;

        internal NIType(TypeData data)
        {
            _data = data;
        }

        internal TypeData Data => _data;

        /// <summary>Gets the unset type.</summary>
        public static NIType Unset => default(NIType);

        /// <summary>Creates a user-defined refnum or tag type of a class or interface in a UDR namespace.</summary>
        public static NIType CreateUdrType(QualifiedName name, string udrNamespace, bool isInterface, RefnumOrTag kind, params NIType[] interfaces)
        {
            return new NIType(new TypeData(TypeKind.Udr)
            {
                Name = name.Last,
                QualifiedName = name,
                UdrNamespace = udrNamespace,
                IsInterface = isInterface,
                RefnumOrTag = kind,
                Interfaces = interfaces ?? new NIType[0]
            });
        }

        public bool IsInterface() => _data != null && _data.IsInterface;

        public IEnumerable<NIType> GetInterfaces() => _data?.Interfaces ?? Enumerable.Empty<NIType>();

        /// <summary>Types of this type system carry no modifiers, so a type is its own unmodified type.</summary>
        public NIType GetTypeWithoutModifier() => this;

        public string GetName() => _data == null ? string.Empty : _data.Name;

        public bool IsOfUdrNamespace(string udrNamespace) => IsUdr && _data.UdrNamespace == udrNamespace;

        /// <summary>Integer numerics, and refnums, which are integer cookies; not tags.</summary>
        public bool IsInteger()
        {
            if (_data == null)
            {
                return false;
            }
            switch (_data.Kind)
            {
                case TypeKind.Int16:
                case TypeKind.Int32:
                case TypeKind.UInt32:
                case TypeKind.UInt8:
                    return true;
                case TypeKind.Udr:
                    return _data.RefnumOrTag == RefnumOrTag.Refnum;
                default:
                    return false;
            }
        }

        public bool IsUnset() => _data == null;

        public NIType MakePointer() => new NIType(new TypeData(TypeKind.Pointer) { Name = "Pointer", Element = this });

        public QualifiedName GetTypeDefinitionQualifiedName() => _data?.QualifiedName;

        public IEnumerable<NIType> GetParameters() => _data?.Parameters ?? Enumerable.Empty<NIType>();

        public NIType GetReturnType() => _data?.Return ?? Unset;

        public object CreateDefaultValue()
        {
            switch (_data?.Kind)
            {
                case TypeKind.Boolean: return false;
                case TypeKind.Int16: return (short)0;
                case TypeKind.Int32: return 0;
                case TypeKind.UInt32: return 0u;
                case TypeKind.UInt8: return (byte)0;
                case TypeKind.String: return string.Empty;
                case TypeKind.Error: return DataServices.CreateErrorCluster(false, 0, string.Empty);
                case TypeKind.Udr: return _data.RefnumOrTag == RefnumOrTag.Refnum ? (object)0u : string.Empty;
                case TypeKind.Pointer: return _data.Element.CreateDefaultValue();
                case TypeKind.Array: return Array.CreateInstance(typeof(object), 0);
                default: return null;
            }
        }

        internal bool IsUdr => _data != null && _data.Kind == TypeKind.Udr;

        /// <summary>The element type of a pointer or array, or the data type of a method parameter.</summary>
        public NIType GetElementType() => _data?.Element ?? Unset;

        /// <summary>The native library of a method type.</summary>
        public string GetLibraryName() => _data?.Library;

        public CallingConvention GetCallingConvention() => _data?.CallingConvention ?? CallingConvention.Winapi;

        public NativeMethodErrorCheckingLevel GetErrorCheckingLevel() => _data?.ErrorCheckingLevel ?? default(NativeMethodErrorCheckingLevel);

        /// <summary>How a method parameter is passed: its own type, a C string or an adapted handle pointer.</summary>
        public string GetParameterPassing() => _data?.Passing;

        public bool IsPointer() => _data != null && _data.Kind == TypeKind.Pointer;

        internal string UdrNamespace => _data?.UdrNamespace;

        public static bool operator ==(NIType left, NIType right) => left.Equals(right);

        public static bool operator !=(NIType left, NIType right) => !left.Equals(right);

        public bool Equals(NIType other) => Key == other.Key;

        public override bool Equals(object obj) => obj is NIType && Equals((NIType)obj);

        public override int GetHashCode() => Key.GetHashCode();

        private string Key => _data == null ? "Unset" : _data.Key;

        /// <summary>
        /// Writes the type as the example's command line does: Int32, IviDmm, Ag34401:IviDmm,
        /// Visa.Instr, tag:IviDmm.
        /// </summary>
        public override string ToString()
        {
            if (_data == null)
            {
                return "Unset";
            }
            switch (_data.Kind)
            {
                case TypeKind.Udr:
                    string prefix = _data.RefnumOrTag == RefnumOrTag.Tag ? "tag:" : string.Empty;
                    if (_data.UdrNamespace == "Ivi" && _data.IsInterface)
                    {
                        return prefix + _data.Name;
                    }
                    if (_data.UdrNamespace == "Ivi" && _data.Interfaces.Length > 0)
                    {
                        return prefix + _data.Name + ":" + _data.Interfaces[0].GetName();
                    }
                    return prefix + _data.UdrNamespace + "." + _data.Name;
                case TypeKind.Pointer:
                case TypeKind.Array:
                    return _data.Kind + "<" + _data.Element + ">";
                case TypeKind.Parameter:
                    return _data.Name;
                default:
                    return _data.Name;
            }
        }
    }

    /// <summary>What a type is made of.</summary>
    internal sealed class TypeData
    {
        private static int _nextMethodId;

        public TypeData(NIType.TypeKind kind)
        {
            Kind = kind;
            Name = kind.ToString();
            if (kind == NIType.TypeKind.Method)
            {
                Identity = ++_nextMethodId;
            }
        }

        public NIType.TypeKind Kind { get; }
        public string Name { get; set; }
        public QualifiedName QualifiedName { get; set; }
        public string UdrNamespace { get; set; }
        public bool IsInterface { get; set; }
        public RefnumOrTag RefnumOrTag { get; set; }
        public NIType[] Interfaces { get; set; } = new NIType[0];
        public NIType Element { get; set; }
        public string Passing { get; set; }
        public int Identity { get; set; }
        public string Library { get; set; }
        public CallingConvention CallingConvention { get; set; }
        public NativeMethodErrorCheckingLevel ErrorCheckingLevel { get; set; }
        public NIType[] Parameters { get; set; }
        public NIType Return { get; set; }

        /// <summary>Everything that tells two types apart.</summary>
        public string Key
        {
            get
            {
                switch (Kind)
                {
                    case NIType.TypeKind.Udr:
                        return "Udr(" + UdrNamespace + "|" + QualifiedName + "|" + IsInterface + "|" + RefnumOrTag + "|"
                            + string.Join(",", Interfaces.Select(i => i.ToString())) + ")";
                    case NIType.TypeKind.Pointer:
                    case NIType.TypeKind.Array:
                        return Kind + "(" + Element + ")";
                    case NIType.TypeKind.Method:
                    case NIType.TypeKind.Parameter:
                        // A method type and its parameters belong to one method made by one builder.
                        return Kind + "#" + Identity + "(" + Name + "|" + Element + "|" + Passing + ")";
                    default:
                        return Name;
                }
            }
        }
    }

    /// <summary>The built-in types.</summary>
    public static class NITypes
    {
        public static NIType Void { get; } = Primitive(NIType.TypeKind.Void);
        public static NIType Boolean { get; } = Primitive(NIType.TypeKind.Boolean);
        public static NIType Int16 { get; } = Primitive(NIType.TypeKind.Int16);
        public static NIType Int32 { get; } = Primitive(NIType.TypeKind.Int32);
        public static NIType UInt32 { get; } = Primitive(NIType.TypeKind.UInt32);
        public static NIType UInt8 { get; } = Primitive(NIType.TypeKind.UInt8);
        public static NIType String { get; } = Primitive(NIType.TypeKind.String);
        public static NIType Error { get; } = Primitive(NIType.TypeKind.Error);

        private static NIType Primitive(NIType.TypeKind kind) => new NIType(new TypeData(kind));

        internal static NIType ArrayOf(NIType element) => new NIType(new TypeData(NIType.TypeKind.Array) { Name = "Array", Element = element });
    }

    /// <summary>The UDR attributes of refnum types.</summary>
    public static class RefnumAttributes
    {
        public static bool HasRefnumUdrNamespaceAttribute(this NIType type) => type.IsUdr;

        public static string GetRefnumUdrNamespace(this NIType type) => type.IsUdr ? type.UdrNamespace : string.Empty;

        public static string GetRefnumUdrClass(this NIType type) => type.IsUdr ? type.GetName() : string.Empty;
    }

    /// <summary>Makes user-defined refnum types from type definition names.</summary>
    public static class UserDefinedRefnumTypes
    {
        public static NIType CreateUserDefinedRefnumType(this QualifiedName typeDefinitionName, string udrNamespace, RefnumOrTag kind)
        {
            return NIType.CreateUdrType(typeDefinitionName, udrNamespace, false, kind);
        }
    }
}
