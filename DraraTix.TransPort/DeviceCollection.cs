using System;
using System.Collections;
using DraraTix.TransPort.Structs;

namespace DraraTix.TransPort
{
	/// <summary>
	/// A collection of DeviceCapabilities objects. Returned by TransPortManager.GetLineDevices.
	/// </summary>
	public class DeviceCollection : CollectionBase
	{
		/// <summary>
		/// Internal so only this assembly fills the collection; callers receive it already
		/// populated.
		/// </summary>
		internal DeviceCollection() : base()
		{
		}

		/// <summary>
		/// Returns a particular DeviceCapabilities object from the collection.
		/// </summary>
		public DeviceCapabilities this[int index]
		{
			get
			{
				return (DeviceCapabilities)base.List[index];
			}
		}

		/// <summary>
		/// Returns the Name of a DeviceCapabilities object by index.
		/// </summary>
		/// <param name="index">An index into the collection of DeviceCapabilities objects.</param>
		/// <returns>String that is the name of the device at the particular index in the collection.</returns>
		public string Name(int index)
		{
			return ((DeviceCapabilities)this.List[index]).Name;
		}

		/// <summary>
		/// Returns the DeviceCapabilities object from the collection.
		/// </summary>
		/// <param name="index">An index into the collection of DeviceCapabilities objects.</param>
		/// <returns>The DeviceCapabilities object representing the indexed line.</returns>
		public DeviceCapabilities DeviceCapabilities(int index)
		{
			return (DeviceCapabilities)this.List[index];
		}

		/// <summary>
		/// Wraps the raw TAPI structure; the device ID is kept alongside it for later calls that
		/// need the line number.
		/// </summary>
		internal void Add(uint deviceID, LINEDEVCAPS lineDevCaps)
		{
			DeviceCapabilities newDevCaps = new DraraTix.TransPort.DeviceCapabilities(deviceID, lineDevCaps);
			this.List.Add(newDevCaps);
		}

		internal void Add(DeviceCapabilities devCaps)
		{
			this.List.Add(devCaps);
		}

		/// <summary>
		/// Returns the first data-modem-capable line.
		/// </summary>
		/// <returns>The first line with DataModemCapable == true, or null if there is none.</returns>
		public DeviceCapabilities FindFirst()
		{
			// The loop returns the first match, so list order decides which device wins when
			// several are data-capable.
			DeviceCapabilities lineDevCaps = null;

			for (int i = 0; i < this.List.Count; i++)
			{
				lineDevCaps = (DeviceCapabilities)this.List[i];
				if (lineDevCaps.DataModemCapable)
				{
					return lineDevCaps;
				}
			}
			// Also returned for an empty collection.
			return null;
		}

		/// <summary>
		/// Returns true.
		/// </summary>
		public bool IsReadOnly
		{
			// Always reports true, yet the internal Add methods still write to the list.
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Returns true if the collection contains a device with the specified name.
		/// </summary>
		/// <param name="deviceName">The name of the device you want to check if exists.</param>
		/// <returns>True if a device with this name is in this collection; false otherwise</returns>
		public bool Contains(string deviceName)
		{
			// Exact, case-sensitive comparison against each device's extracted name; a null
			// deviceName throws on the first item and an empty collection returns false.
			for (int i = 0; i < Count; i++)
			{
				if (deviceName.Equals(Name(i)))
				{
					return true;
				}
			}
			return false;
		}
	}
}
