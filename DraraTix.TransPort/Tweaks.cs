/*
 * A Hashtable of settings keyed by TweakKey, with typed getters that fall back to a default the
 * caller supplies.
 */
using System.Collections;

namespace DraraTix.TransPort
{

	public class Tweaks : Hashtable
	{
		protected internal Tweaks() {}

		public static Tweaks GetTweaks(System.Type type)
		{
			// Returns a new empty table whatever type is passed.
			return new Tweaks();
		}


		public bool BoolValue(TweakKey key, bool defaultValue)
		{
			if (base.ContainsKey(key))
			{
				object o = this[key];
				// A value is returned only on an exact type match, so an int stored under the key
				// makes BoolValue return the default.
				if (o.GetType() == typeof(bool)) return (bool)this[key];
			}
			return defaultValue;
		}

		public int IntValue(TweakKey key, int defaultValue)
		{
			if (base.ContainsKey(key))
			{
				object o = this[key];
				if (o.GetType() == typeof(int)) return (int)this[key];
			}
			return defaultValue;
		}

		
		public string StringValue(TweakKey key, string defaultValue)
		{
			if (base.ContainsKey(key))
			{
				object o = this[key];
				if (o.GetType() == typeof(string)) return (string)this[key];
			}
			return defaultValue;
		}

	}
}
