using System;
using System.Linq;
using NationalInstruments.DataTypes;

namespace NationalInstruments.Ivi.LabVIEW.Common
{
    /// <summary>
    /// This class provides helper methods to validate IVI refnum types
    /// </summary>
    public static class UdrClassValidation
    {
        /// <summary>
        /// Determines if the specified IVI refnum type is an IVI class rather than an IVI class compliant specific refnum.
        /// </summary>
        /// <param name="refnumType">The type to test.</param>
        /// <returns>True if the type is an IVI class, false if it is a IVI class compliant specific refnum</returns>
        public static bool IsIviClass(NIType refnumType)
        {
            // An interface type in the Ivi namespace is treated as a class refnum; anything else
            // in that namespace is specific.
            return (IsIviRefnumType(refnumType) && refnumType.IsInterface());
        }

        /// <summary>
        /// Determines if the specified IVI refnum type is an IVI class compliant refnum rather than an IVI class.
        /// </summary>
        /// <param name="refnumType">The type to test.</param>
        /// <returns>True if the type is an IVI class compliant refnum, false if it is an IVI class</returns>
        public static bool IsIviSpecific(NIType refnumType)
        {
            // Class and specific are mutually exclusive here, so a type outside the Ivi namespace
            // is neither.
            return (IsIviRefnumType(refnumType) && !IsIviClass(refnumType));
        }

        /// <summary>
        /// Determines if the provided IVI class refnum is implemented the provided specific refnum
        /// </summary>
        /// <param name="classRefnumType">The class refnum type to test.</param>
        /// <param name="specificRefnumType">The specific refnum type to test.</param>
        /// <returns>True if the specific refnum type implements the class refnum type; otherwise, false</returns>
        public static bool IsSpecificImplementsClass(NIType classRefnumType, NIType specificRefnumType)
        {
            // Only the first implemented interface is compared, so a specific refnum whose class
            // interface is not listed first will not match.
            var baseClass = specificRefnumType.GetInterfaces().FirstOrDefault();
            // Modifiers are stripped on both sides so that an otherwise identical class type with
            // a modifier still matches.
            return classRefnumType.GetTypeWithoutModifier() == baseClass.GetTypeWithoutModifier();
        }

        /// <summary>
        /// Given an IVI class compliant specific refnum it returns the name of the parent IVI class refnum. For example given a specific refnum of IviDcPwrCustomDriver
        /// the API would return IviDCPwr
        /// </summary>
        /// <param name="specificRefnum">String holding the name of the specific UDR</param>
        /// <returns>The name of the corresponding parent IVI refnum</returns>
        public static string GetBaseClassNameForSpecificRefnum(NIType specificRefnum)
        {
            var baseClass = specificRefnum.GetInterfaces().FirstOrDefault();
            // A type with no interfaces yields Unset from FirstOrDefault, which maps to an empty
            // name instead of a lookup on Unset.
            if (baseClass == NIType.Unset)
            {
                return string.Empty;
            }

            // Only the bare name is returned, without the namespace, so it compares against the
            // short names in IviRefnumInformation.
            return baseClass.GetName();
        }

        /// <summary>
        /// Determines whether or not the specified type is of the Ivi UDR namespace.
        /// </summary>
        /// <param name="type">The type to test.</param>
        /// <returns>True if the type is an IVI type; otherwise, false.</returns>
        public static bool IsIviRefnumType(NIType type)
        {
            return type.IsOfUdrNamespace(IviRefnumInformation.UdrNamespace);
        }
    }
}
