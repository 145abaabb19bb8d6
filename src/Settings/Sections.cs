/*
 * Maps the XML sections of the configuration file onto typed, read-only classes. These are base
 * and send key-value lists, device settings, keyboard layouts per device type, and the send-key
 * layout. The generic ElementCollection backs every nested list: it builds elements of its type
 * argument and keys them. Elements that derive from KeyedElement are keyed by their Key property,
 * so a device can be fetched by code or a layout by type. Other elements are keyed by themselves,
 * so in practice they are reached by index.
 */
using System.Configuration;

namespace mxLaserSettings
{
    /// <summary>
    /// A list of elements of one kind; a keyed element is found by its key.
    /// </summary>
    public class ElementCollection<T> : ConfigurationElementCollection where T : ConfigurationElement, new()
    {
        /// <summary>
        /// BaseGet returns a ConfigurationElement, and the cast gives back the collection's element
        /// type.
        /// </summary>
        public T this[int index]
        {
            get { return (T)BaseGet(index); }
        }

        /// <summary>
        /// The new modifier hides the base string indexer so callers get T directly. Lookup uses
        /// the keys that GetElementKey returned for each element.
        /// </summary>
        public new T this[string key]
        {
            get { return (T)BaseGet(key); }
        }

        /// <summary>
        /// The configuration system calls this for each child element it reads. The new()
        /// constraint on T is what lets it build one.
        /// </summary>
        protected override ConfigurationElement CreateNewElement()
        {
            return new T();
        }

        /// <summary>
        /// A DeviceElement with code "A1" is stored under "A1" and found by this["A1"]. An element
        /// without a Key is its own key and has no string to look it up by.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            KeyedElement keyed = element as KeyedElement;
            return keyed != null ? keyed.Key : element;
        }
    }

    /// <summary>
    /// Each subclass returns the property it marks IsKey, so the key ElementCollection uses matches
    /// the required XML attribute.
    /// </summary>
    public abstract class KeyedElement : ConfigurationElement
    {
        public abstract string Key { get; }
    }

    #region base

    /// <summary>
    /// Holds two key-value lists, "base" and "send", read by name through
    /// KeyValueConfigurationCollection.
    /// </summary>
    public class BaseSection : ConfigurationSection
    {
        [ConfigurationProperty("base")]
        public KeyValueConfigurationCollection Base
        {
            get { return (KeyValueConfigurationCollection)this["base"]; }
        }

        [ConfigurationProperty("send")]
        public KeyValueConfigurationCollection Send
        {
            get { return (KeyValueConfigurationCollection)this["send"]; }
        }
    }

    #endregion

    #region device

    /// <summary>
    /// Holds port properties as key-value pairs, plus two keyed lists: preferred port names and
    /// known devices.
    /// </summary>
    public class DeviceSection : ConfigurationSection
    {
        [ConfigurationProperty("portProperties")]
        public KeyValueConfigurationCollection PortProperties
        {
            get { return (KeyValueConfigurationCollection)this["portProperties"]; }
        }

        /// <summary>
        /// The entries are keyed by name, so a port can be checked with PortNamesPreferred[name].
        /// </summary>
        [ConfigurationProperty("portNamesPreferred")]
        public ElementCollection<PortNameElement> PortNamesPreferred
        {
            get { return (ElementCollection<PortNameElement>)this["portNamesPreferred"]; }
        }

        /// <summary>
        /// The entries are keyed by code; each device has a nested name element with a text
        /// attribute.
        /// </summary>
        [ConfigurationProperty("devices")]
        public ElementCollection<DeviceElement> Devices
        {
            get { return (ElementCollection<DeviceElement>)this["devices"]; }
        }
    }

    public class PortNameElement : KeyedElement
    {
        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
        public string Name
        {
            get { return (string)this["name"]; }
        }

        public override string Key
        {
            get { return Name; }
        }
    }

    public class DeviceElement : KeyedElement
    {
        [ConfigurationProperty("code", IsRequired = true, IsKey = true)]
        public string Code
        {
            get { return (string)this["code"]; }
        }

        /// <summary>
        /// A nested element, not an attribute: the XML reads &lt;name text="..."/&gt; inside the
        /// device entry.
        /// </summary>
        [ConfigurationProperty("name")]
        public DeviceNameElement Name
        {
            get { return (DeviceNameElement)this["name"]; }
        }

        public override string Key
        {
            get { return Code; }
        }
    }

    public class DeviceNameElement : ConfigurationElement
    {
        [ConfigurationProperty("text")]
        public string Text
        {
            get { return (string)this["text"]; }
        }
    }

    #endregion

    #region keyboard layout

    public class KeyboardLayoutSection : ConfigurationSection
    {
        [ConfigurationProperty("layouts")]
        public ElementCollection<KeyboardLayout> Layouts
        {
            get { return (ElementCollection<KeyboardLayout>)this["layouts"]; }
        }
    }

    /// <summary>
    /// The keyboard of one device type: the map and the key codes sent to it.
    /// </summary>
    public class KeyboardLayout : KeyedElement
    {
        /// <summary>
        /// The type is required and is the key, so Layouts[type] finds the layout of one device
        /// type.
        /// </summary>
        [ConfigurationProperty("type", IsRequired = true, IsKey = true)]
        public string Type
        {
            get { return (string)this["type"]; }
        }

        /// <summary>
        /// Enabled is false when the attribute is absent, and so are both confirm flags below.
        /// </summary>
        [ConfigurationProperty("enabled", DefaultValue = false)]
        public bool Enabled
        {
            get { return (bool)this["enabled"]; }
        }

        [ConfigurationProperty("map")]
        public int Map
        {
            get { return (int)this["map"]; }
        }

        [ConfigurationProperty("confirm_values", DefaultValue = false)]
        public bool Confirm_values
        {
            get { return (bool)this["confirm_values"]; }
        }

        [ConfigurationProperty("confirm_keys", DefaultValue = false)]
        public bool Confirm_keys
        {
            get { return (bool)this["confirm_keys"]; }
        }

        [ConfigurationProperty("keys")]
        public ElementCollection<KeyboardLayoutKey> Keys
        {
            get { return (ElementCollection<KeyboardLayoutKey>)this["keys"]; }
        }

        public override string Key
        {
            get { return Type; }
        }
    }

    public class KeyboardLayoutKey : ConfigurationElement
    {
        /// <summary>
        /// Pairs a key number with a code. There is no key, so pairs are reached by index or by
        /// iteration.
        /// </summary>
        [ConfigurationProperty("number")]
        public int Number
        {
            get { return (int)this["number"]; }
        }

        [ConfigurationProperty("code")]
        public int Code
        {
            get { return (int)this["code"]; }
        }
    }

    #endregion

    #region send key

    public class SendKeySection : ConfigurationSection
    {
        [ConfigurationProperty("layout")]
        public SendKeyLayout Layout
        {
            get { return (SendKeyLayout)this["layout"]; }
        }
    }

    /// <summary>
    /// What is typed for a measured value: type 1 the value of a param, type 2 the keys as they stand.
    /// </summary>
    public class SendKeyLayout : ConfigurationElement
    {
        /// <summary>
        /// A plain list of type-value pairs, kept in file order and reached by index.
        /// </summary>
        [ConfigurationProperty("keys")]
        public ElementCollection<SendKeyLayoutKey> Keys
        {
            get { return (ElementCollection<SendKeyLayoutKey>)this["keys"]; }
        }
    }

    public class SendKeyLayoutKey : ConfigurationElement
    {
        [ConfigurationProperty("type")]
        public int Type
        {
            get { return (int)this["type"]; }
        }

        [ConfigurationProperty("value")]
        public string Value
        {
            get { return (string)this["value"]; }
        }
    }

    #endregion
}
