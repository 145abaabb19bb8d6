/*
 * Represents one parsed reply item from a device: a numeric command id, its values and a unit. The
 * Is... properties classify the item by comparing its id with ids in Commands; the identification
 * id belongs to both IsDeviceIdentification and IsDeviceType.
 */
namespace mxLaserDevice
{
    public class WIItem
    {
        private object[] _value;
        private int _id;
        private string _unit;

        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public object[] Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public string Unit
        {
            get { return _unit; }
            set { _unit = value; }
        }

        public bool IsDeviceIdentification
        {
            get { return (_id == Commands.cmdIdentificationId); }
        }

        public bool IsDeviceType
        {
            get { return (System.Array.IndexOf(new int[] { Commands.cmdSerialNumberId, Commands.cmdIdentificationId, Commands.cmdBorderNumberRevisionId, Commands.cmdDateOfProductionId }, _id) != -1); }
        }

        public bool IsData
        {
            get { return (System.Array.IndexOf(new int[] { Commands.cmdInclinationId, Commands.cmdDistanceId, Commands.cmdTemperatureId }, _id) != -1); }
        }

        public bool IsKeyCode
        {
            get { return (System.Array.IndexOf(new int[] { Commands.cmdKeyCodeId, Commands.cmdKeyCode2ndLayerId }, _id) != -1); }
        }

        /// <summary>
        /// Id -1 marks an item that matches no command; OnSerialDataReceived skips such items.
        /// </summary>
        public WIItem()
        {
            this.Id = -1;
            this.Value = null;
        }

        public WIItem(int id)
        {
            this.Id = id;
            this.Value = null;
        }

        /// <summary>
        /// new WIItem(5) binds to the int-only constructor and leaves Value null, while new
        /// WIItem(5, "a", 2.0) stores a two-element array.
        /// </summary>
        public WIItem(int id, params object[] value)
        {
            this.Id = id;
            this.Value = value;
        }
    }
}
