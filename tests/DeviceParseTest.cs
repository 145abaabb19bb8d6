/*
 * Checks how DeviceParse.ParseData splits a line of WI words into WIItem values: the id before the
 * dots, the two-character unit, the signed value, and the flags for data, device identification
 * and key code.
 */
using mxLaserDevice;
using Xunit;

namespace mxLaserDevice.Tests
{
    public class DeviceParseTest
    {
        [Fact]
        public void ParsesDistanceWithUnit()
        {
            WIItem[] items = DeviceParse.ParseData("31..01+00012345");

            Assert.Single(items);
            Assert.Equal(31, items[0].Id);
            Assert.Equal("01", items[0].Unit);
            Assert.Equal("+00012345", items[0].Value[0]);
            Assert.True(items[0].IsData);
        }

        [Fact]
        public void ParsesIdentificationWithDeviceNameFromSettings()
        {
            // Word 13's value +00010370 splits into name, type 0001 and version 0370; an unknown
            // type such as 9999 gives "Unknown.." as the name.
            WIItem item = DeviceParse.ParseData("13..00+00010370")[0];

            Assert.True(item.IsDeviceIdentification);
            Assert.Equal(new object[] { "DISTO", "0001", "0370" }, item.Value);
            Assert.Equal("Unknown..", DeviceParse.ParseData("13..00+99990370")[0].Value[0]);
        }

        [Fact]
        public void ParsesFourDigitKeyCode()
        {
            // A four-digit id takes up the place of a two-digit id and its dots, so the value
            // still starts at the sign.
            WIItem item = DeviceParse.ParseData("5001..+00000007")[0];

            Assert.Equal(5001, item.Id);
            Assert.True(item.IsKeyCode);
            Assert.Equal("+00000007", item.Value[0]);
        }

        [Fact]
        public void EachWordKeepsItsOwnSignedValue()
        {
            // Words are separated by a space, and the sign of one word never carries over to the
            // next.
            WIItem[] items = DeviceParse.ParseData("31..00+00001234 40..00-00000050");

            Assert.Equal(new[] { 31, 40 }, new[] { items[0].Id, items[1].Id });
            Assert.Equal("+00001234", items[0].Value[0]);
            Assert.Equal("-00000050", items[1].Value[0]);
        }

        [Fact]
        public void SkipsWordsWithoutWI()
        {
            // A word without a readable WI gives no item, and ParseWI returns -1 for it.
            Assert.Empty(DeviceParse.ParseData("?"));
            Assert.Equal(-1, DeviceParse.ParseWI("x"));
        }
    }
}
