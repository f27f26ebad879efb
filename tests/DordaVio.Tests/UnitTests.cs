using System;
using System.Linq;
using DordaVio.Toolset;
using Xunit;

namespace DordaVio.Tests
{
    public class UnitTests
    {
        private static readonly UnitsDatabase s_units = UnitsDatabase.Instance;

        [Fact]
        public void ConvertingToAnotherUnitAndBackGivesTheValue()
        {
            double fahrenheit = s_units.Convert(25.0, Quantity.Temperature, Unit.DegreeCelsius, Unit.DegreeFahrenheit);
            Assert.Equal(77.0, fahrenheit, 9);
            Assert.Equal(25.0, s_units.Convert(fahrenheit, Quantity.Temperature, Unit.DegreeFahrenheit, Unit.DegreeCelsius), 9);
        }

        [Fact]
        public void GainAndOffsetBetweenUnitsMatchConvert()
        {
            // The math channels apply value * gain + offset on the device.
            double gain = s_units.Gain(Quantity.Temperature, Unit.Kelvin, Unit.DegreeFahrenheit);
            double offset = s_units.Offset(Quantity.Temperature, Unit.Kelvin, Unit.DegreeFahrenheit);
            Assert.Equal(s_units.Convert(300.0, Quantity.Temperature, Unit.Kelvin, Unit.DegreeFahrenheit), 300.0 * gain + offset, 9);
        }

        [Fact]
        public void UnitNoneAndUnitDefaultAreTheBaseUnitOfTheQuantity()
        {
            Assert.Equal(2.5, s_units.Convert(2500.0, Quantity.Voltage, Unit.Millivolt), 12);
            Assert.Equal(s_units.UnitAbbr(Quantity.Voltage, Unit.Volt), s_units.UnitAbbr(Quantity.Voltage, Unit.None));
            Assert.Equal(Unit.Volt, s_units.DefaultUnit(Quantity.Voltage));
            Assert.True(s_units.IsValidUnit(Quantity.Voltage, Unit.None));
            // A rotational sensor's output (Hz times 4π / pulses per two revolutions) is in the default unit.
            Assert.Equal(300.0, s_units.Convert(10.0 * Math.PI, Quantity.AngularVelocity, Unit.Default, Unit.RevolutionPerMinute), 9);
        }

        [Fact]
        public void QuantityNoneHasNoUnitsAndIsNotConverted()
        {
            Assert.Empty(s_units.Units(Quantity.None));
            Assert.Equal(7.0, s_units.Convert(7.0, Quantity.None, Unit.None, Unit.None));
            Assert.Equal(String.Empty, s_units.UnitAbbr(Quantity.None, Unit.None));
        }

        [Fact]
        public void UnitTextIsFoundByAbbreviationOrDescription()
        {
            Quantity quantity;
            Unit unit;
            Assert.True(s_units.QuantityFromUnitAbbr("kHz", out quantity));
            Assert.True(s_units.UnitFromUnitAbbr("kHz", out unit));
            Assert.Equal(Quantity.Frequency, quantity);
            Assert.Equal(Unit.Kilohertz, unit);
            Assert.True(s_units.QuantityFromUnitDesc("millivolt", out quantity));
            Assert.Equal(Quantity.Voltage, quantity);
            Assert.False(s_units.QuantityFromUnitAbbr("furlongs", out quantity));
            Assert.Equal(Quantity.None, quantity);
        }

        [Fact]
        public void ConvertingWithAUnitOfAnotherQuantityThrows()
        {
            Assert.Throws<ArgumentException>(() => s_units.Gain(Quantity.Voltage, Unit.Kelvin));
        }

        [Fact]
        public void DataTypeSizesAndSignsFollowTheType()
        {
            Assert.Equal(2, DataType.U16.Size());
            Assert.Equal(16, DataType.S16.SizeInBits());
            Assert.Equal(8, DataType.F64.Size());
            Assert.False(DataType.U32.IsSigned());
            Assert.True(DataType.S8.IsSigned());
            Assert.Equal(-32768.0, DataType.S16.MinValue());
            Assert.Equal(4294967295.0, DataType.U32.MaxValue());
        }

        [Fact]
        public void OnlyF32AndF64AreFloatingPoint()
        {
            // The CAN packet editor offers every data type that is not floating point.
            var integers = Enum.GetValues(typeof(DataType)).Cast<DataType>().Where(dt => !dt.IsFloatingPoint()).ToArray();
            Assert.Equal(new[] { DataType.U8, DataType.S8, DataType.U16, DataType.S16, DataType.U32, DataType.S32 }, integers);
        }
    }
}
