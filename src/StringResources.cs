/*
 * Holds the display strings used for device information, each starting from the compiled
 * resources, and lets load replace them from a text file. load ignores every line up to the first
 * empty line. From there, lines are assigned in the fixed order of the switch below. A missing
 * file leaves all defaults in place.
 */
using System.IO;
using System.Text;

using mxLaserDevice.Properties;

namespace mxLaserDevice
{
    public class StringResources
    {
        public string DEVICE_CONNECTION = Resources.DEVICE_CONNECTION;
        public string DEVICE_DATE_OF_PRODUCTION = Resources.DEVICE_DATE_OF_PRODUCTION;
        public string DEVICE_NUMBER = Resources.DEVICE_NUMBER;
        public string DEVICE_PORT = Resources.DEVICE_PORT;
        public string DEVICE_SOFTWARE_VERSION = Resources.DEVICE_SOFTWARE_VERSION;
        public string DEVICE_TYPE = Resources.DEVICE_TYPE;
        public string DEVICE_UNKNOWN = Resources.DEVICE_UNKNOWN;
        public string NN = Resources.NN;
        public string NO = Resources.NO;
        public string OFF = Resources.OFF;
        public string ON = Resources.ON;
        public string SERIALPINCHANGE_BREAK = Resources.SERIALPINCHANGE_BREAK;
        public string SERIALPINCHANGE_CDCHANGED = Resources.SERIALPINCHANGE_CDCHANGED;
        public string SERIALPINCHANGE_CTSCHANGED = Resources.SERIALPINCHANGE_CTSCHANGED;
        public string SERIALPINCHANGE_DSRCHANGED = Resources.SERIALPINCHANGE_DSRCHANGED;
        public string SERIALPINCHANGE_RING = Resources.SERIALPINCHANGE_RING;
        public string UNIT_DEGREE = Resources.UNIT_DEGREE;
        public string UNIT_METER = Resources.UNIT_METER;
        public string YES = Resources.YES;

        public void load(string fileName)
        {
            if (File.Exists(fileName))
            {
                // Encoding.Default is system dependent, so the file's encoding must match it for
                // non-ASCII text to read correctly.
                StreamReader stream = new StreamReader(fileName, Encoding.Default);

                int line = 0;
                // Becomes true at the first empty line and stays true; lines before it are skipped
                // as a header.
                bool first = false;
                while (!stream.EndOfStream)
                {
                    string textLine = stream.ReadLine();

                    // An empty line is replaced by the line after it, so the first value is the
                    // line right after the separator. Any later empty line is skipped the same
                    // way, and the next line takes its slot. Example: header, empty line,
                    // Connection, Date sets DEVICE_CONNECTION to Connection and
                    // DEVICE_DATE_OF_PRODUCTION to Date.
                    if(textLine == "")
                    {
                        first = true;
                        textLine = stream.ReadLine();
                    }

                    if (first)
                    {
                        // Slot order must match the field order 0 to 18; lines past slot 18 still
                        // advance the counter but are ignored.
                        switch (line)
                        {
                            case 0:
                                DEVICE_CONNECTION = textLine;
                                break;
                            case 1 :
                                DEVICE_DATE_OF_PRODUCTION = textLine;
                                break;
                            case 2:
                                DEVICE_NUMBER = textLine;
                                break;
                            case 3:
                                DEVICE_PORT = textLine;
                                break;
                            case 4:
                                DEVICE_SOFTWARE_VERSION = textLine;
                                break;
                            case 5:
                                DEVICE_TYPE = textLine;
                                break;
                            case 6:
                                DEVICE_UNKNOWN = textLine;
                                break;
                            case 7:
                                NN = textLine;
                                break;
                            case 8:
                                NO = textLine;
                                break;
                            case 9:
                                OFF = textLine;
                                break;
                            case 10:
                                ON = textLine;
                                break;
                            case 11:
                                SERIALPINCHANGE_BREAK = textLine;
                                break;
                            case 12:
                                SERIALPINCHANGE_CDCHANGED = textLine;
                                break;
                            case 13:
                                SERIALPINCHANGE_CTSCHANGED = textLine;
                                break;
                            case 14:
                                SERIALPINCHANGE_DSRCHANGED = textLine;
                                break;
                            case 15:
                                SERIALPINCHANGE_RING = textLine;
                                break;
                            case 16:
                                UNIT_DEGREE = textLine;
                                break;
                            case 17:
                                UNIT_METER = textLine;
                                break;
                            case 18:
                                YES = textLine;
                                break;
                        }
                        line++;
                    }
                }
                stream.Close();
            }
        }

        public StringResources()
        {
        }
    }
}
