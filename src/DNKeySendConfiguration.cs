using System;
using System.Collections.Generic;

namespace mxLaserDevice
{
	/// <summary>
	/// DNKeySend
	/// Konfiguration des ID- und Button-Wertes  im KeyLayout-Element des TULASER/Default.config
	/// Gegebenenfalls eintsprechend an die Verwendung anpassen.
	/// </summary>
	public class KeySendConfigurationItem
	{
		public const int KS_DESCRIPTOR = 1;
		public const int KS_BUTTON = 2;
		private int _type;
		private string _value;

		public int Type
		{
			get { return this._type; }
			set { this._type = value; }
		}

		public string Value
		{
			get { return this._value; }
			set { this._value = value; }
		}

		public KeySendConfigurationItem(int type, string value)
		{
			_type = type;
			_value = value;
		}
	}

	/// <summary>
	/// DNKeySend
	/// Konfiguration des ID- und Button-Wertes  im KeyLayout-Element des TULASER/Default.config
	/// Gegebenenfalls eintsprechend an die Verwendung anpassen.
	/// </summary>
	public class KeySendConfiguration
	{
		private List<KeySendConfigurationItem> _items;

		public List<KeySendConfigurationItem> Items
		{
			get { return this._items; }
			set { this._items = value; }
		}

		public KeySendConfiguration()
		{
			this._items = new List<KeySendConfigurationItem>();

			// Feld Keys speichert:
			//  type="1" value="Target"  ;  type="2" value="_x000D__x000A_"  ;
			mxLaserSettings.SendKeySection sk = mxLaserSettings.Settings.SendKey;
			mxLaserSettings.SendKeyLayout keyData = (sk != null ? sk.Layout : null);
			// Without a SendKey section or layout the list stays empty and ToString returns "".
			if (keyData != null)
			{
				for (int i = 0; i < keyData.Keys.Count; i++)
				{
					this._items.Add(new KeySendConfigurationItem(keyData.Keys[i].Type, keyData.Keys[i].Value));
				}
			}
		}

		public KeySendConfiguration(List<KeySendConfigurationItem> items)
		{
			// The list is kept as given, not copied, so later changes by the caller show up here.
			this._items = items;
		}

		/// <summary>
		/// DNKeySend
		/// Parameter Dictionary<string,string> param wird durchsucht: Dict[]:key/val
		/// wenn Type = KS_DESCRIPTOR
		/// dann string += param[KeySendConfigurationItem.Value]
		/// wenn Type = KS_BUTTON dann string += KeySendConfigurationItem.Value
		/// </summary>
		/// <param name="param"></param>
		/// <returns></returns>
		public string ToString(Dictionary<string, string> param)
		{
			string key = "";
			for (int i = 0; i < _items.Count; i++)
			{
				// Items are joined in list order; any Type other than the two constants adds
				// nothing. Example: (1,"Target"), (2,"X") with Target mapped to "42" gives "42X".
				switch (_items[i].Type)
				{
					case KeySendConfigurationItem.KS_DESCRIPTOR:
						// Throws KeyNotFoundException when param has no entry for this descriptor
						// name; a null param fails here too, but only if a descriptor item exists.
						key += param[_items[i].Value];
						break;

					case KeySendConfigurationItem.KS_BUTTON:
						key += _items[i].Value;
						break;
				}
			}

			return key;
		}
	}
}
