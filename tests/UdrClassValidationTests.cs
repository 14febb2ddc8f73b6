/*
 * Tests how UdrClassValidation sorts refnum types. A bare name such as "IviDmm" is a class,
 * "Specific:Class" is a specific, and a non-IVI refnum such as Visa.Instr is neither. A specific's
 * class comes from its interfaces, and without interfaces its base class name is an empty string.
 */
using NationalInstruments.DataTypes;
using NationalInstruments.Ivi.LabVIEW.Common;
using IviPluginExample;
using Xunit;

namespace IviPlugin.Tests
{
    public class UdrClassValidationTests
    {
        private static readonly NIType IviDmm = Host.ParseType("IviDmm");
        private static readonly NIType Ag34401 = Host.ParseType("Ag34401:IviDmm");

        [Fact]
        public void ClassSpecificAndOtherRefnumsAreToldApart()
        {
            Assert.True(UdrClassValidation.IsIviClass(IviDmm));
            Assert.False(UdrClassValidation.IsIviSpecific(IviDmm));
            Assert.True(UdrClassValidation.IsIviSpecific(Ag34401));
            Assert.False(UdrClassValidation.IsIviClass(Ag34401));
            // A refnum that is not IVI must fail all three checks.
            var visa = Host.ParseType("Visa.Instr");
            Assert.False(UdrClassValidation.IsIviRefnumType(visa));
            Assert.False(UdrClassValidation.IsIviClass(visa));
            Assert.False(UdrClassValidation.IsIviSpecific(visa));
        }

        [Fact]
        public void SpecificImplementsOnlyItsFirstClass()
        {
            Assert.True(UdrClassValidation.IsSpecificImplementsClass(IviDmm, Ag34401));
            // Ag34401 is declared against IviDmm, so a different class does not match.
            Assert.False(UdrClassValidation.IsSpecificImplementsClass(Host.ParseType("IviScope"), Ag34401));
            // A type with no interfaces implements no class.
            Assert.False(UdrClassValidation.IsSpecificImplementsClass(IviDmm, Host.ParseType("Ivi.NoClass")));
        }

        [Fact]
        public void BaseClassNameIsEmptyWithoutInterfaces()
        {
            Assert.Equal("IviDmm", UdrClassValidation.GetBaseClassNameForSpecificRefnum(Ag34401));
            Assert.Equal(string.Empty, UdrClassValidation.GetBaseClassNameForSpecificRefnum(Host.ParseType("Ivi.NoClass")));
        }
    }
}
