/*
 * Checks how DeviceItem turns the parsed identification words 12 to 15 into its name, serial
 * number, type, software version and production date, and how it builds its tooltip from
 * StringResources texts. Device creates an item on a port path that is never opened and adds the
 * WIItem of each given line. The last test loads translated texts from a file. It checks that they
 * replace the defaults in the tooltip and in the resource fields the tooltip does not use.
 */
using System.IO;
using System.IO.Ports;
using System.Linq;
using Xunit;

namespace mxLaserDevice.Tests
{
    // Device information from the WI 12-15 values, in StringResources' texts.
    public class DeviceInfoTest
    {
        /// <summary>
        /// Each line must parse to exactly one WIItem, or Single throws. The SerialPort is only
        /// constructed, which supplies the port name shown in the tooltip.
        /// </summary>
        static DeviceItem Device(StringResources resources, params string[] lines)
        {
            DeviceItem item = new DeviceItem(new SerialPort("/tmp/mxlaser-disto-info"), resources);
            foreach (string line in lines)
                item.Add(DeviceParse.ParseData(line).Single());
            return item;
        }

        [Fact]
        public void TellsDeviceInformationAndTooltip()
        {
            // Word 13's value 00011234 yields type 0001 and version 1234 and sets the name DISTO;
            // word 12 gives the serial number and word 15 the date.
            DeviceItem item = Device(new StringResources(), "13..00+00011234", "12..00+12345678", "14..00+12345601", "15..00+20240115");

            Assert.Equal(new[] { "DISTO", "12345678", "0001", "1234", "20240115" },
                new[] { item.DeviceName, item.DeviceNumber, item.DeviceType, item.SoftwareVersion, item.DateOfProduction });
            // The connection line reads NO because the port was never opened.
            Assert.Equal("DISTO\n\nPort: /tmp/mxlaser-disto-info\nSerial number: 12345678\nInstrument type: 0001\n"
                + "Distance measurement device connected at COM: NO\n\nSoftware version: 1234\nProduction date: 20240115\n", item.Tooltip);
        }

        [Fact]
        public void TellsNNWhereAValueIsMissing()
        {
            StringResources resources = new StringResources();
            // With only word 12 added, every other property falls back to the missing-value text,
            // which is "missing number" in the default resources.
            DeviceItem item = Device(resources, "12..00+12345678");

            Assert.Equal(new[] { "missing number", "12345678", "missing number", "missing number", "missing number" },
                new[] { item.DeviceName, item.DeviceNumber, item.DeviceType, item.SoftwareVersion, item.DateOfProduction });
        }

        [Fact]
        public void LoadsTextsFromTheLineAfterTheFirstEmptyOne()
        {
            string file = Path.GetTempFileName();
            // Nineteen texts in file order; the assertions below show which resource each position
            // fills, such as "fehlt" for a missing value and "NEIN" for no.
            string[] texts = { "Verbunden", "Produktionsdatum", "Seriennummer", "Anschluss", "Softwareversion", "Instrumenttyp",
                "Unbekannt", "fehlt", "NEIN", "AUS", "AN", "Unterbrechung", "CD", "CTS", "DSR", "Klingeln", "Grad", "Meter", "JA" };
            // The header line and the empty line come first, because load reads the texts from the
            // line after the first empty one.
            File.WriteAllLines(file, new[] { "mxLaserDevice texts", "" }.Concat(texts));
            StringResources resources = new StringResources();
            try
            {
                resources.load(file);
                // Opening with FileShare.None throws if load still holds the file open, so this
                // also makes sure the Delete below can succeed.
                using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } // load has let go of the file
            }
            finally
            {
                File.Delete(file);
            }

            // Only word 13 is added, so the serial number and the date show the loaded
            // missing-value text "fehlt".
            DeviceItem item = Device(resources, "13..00+00011234");
            Assert.Equal("DISTO\n\nAnschluss: /tmp/mxlaser-disto-info\nSeriennummer: fehlt\nInstrumenttyp: 0001\n"
                + "Verbunden: NEIN\n\nSoftwareversion: 1234\nProduktionsdatum: fehlt\n", item.Tooltip);
            Assert.Equal(new[] { "AUS", "AN", "Unterbrechung", "CD", "CTS", "DSR", "Klingeln", "Grad", "Meter", "JA" },
                new[] { resources.OFF, resources.ON, resources.SERIALPINCHANGE_BREAK, resources.SERIALPINCHANGE_CDCHANGED,
                    resources.SERIALPINCHANGE_CTSCHANGED, resources.SERIALPINCHANGE_DSRCHANGED, resources.SERIALPINCHANGE_RING,
                    resources.UNIT_DEGREE, resources.UNIT_METER, resources.YES });
        }
    }
}
