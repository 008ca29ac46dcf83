// Stand-in for the SmartSystems console's shim contract. The console, the Windows program that
// loads the shim, can't be had here; this holds just what FenveRia implements and invokes.
using System.Collections;

namespace com.intermec.SmartSystem
{
	/// <summary>
	/// Tells the host that a device's descriptor holds new values.
	/// </summary>
	public delegate void DeviceUpdateDelegate(IDictionary deviceDescriptor);

	/// <summary>
	/// Tells the host that a device, named by its id, has joined the network.
	/// </summary>
	public delegate void DeviceAddedDelegate(string deviceId);

	/// <summary>
	/// Tells the host that a device, named by its id, has left the network.
	/// </summary>
	public delegate void DeviceRemovedDelegate(string deviceId);

	/// <summary>
	/// Hands the host a device that was found, with its descriptor.
	/// </summary>
	public delegate void DeviceAddedWithInfoDelegate(IDictionary deviceDescriptor);

	/// <summary>
	/// What the host calls on a shim, and the events by which the shim answers it.
	/// </summary>
	public interface ShimHandlerInterface
	{
		/// <summary>
		/// Finds devices and hands each to DeviceAddedWithInfo.
		/// </summary>
		void DiscoverDevices();

		/// <summary>
		/// Reads a device's state into its descriptor and raises DeviceUpdated.
		/// </summary>
		void RefreshDevice(IDictionary deviceDescriptor);

		/// <summary>
		/// Prepares a device for management by this shim.
		/// </summary>
		void SetupDevice(IDictionary deviceDescriptor);

		/// <summary>
		/// Ends this shim's management of a device.
		/// </summary>
		void TeardownDevice(IDictionary deviceDescriptor);

		/// <summary>
		/// Takes a trap that the host's trap receiver got.
		/// </summary>
		void OnTrapReceived(IDictionary trapInfo);

		/// <summary>
		/// Raised when a device's descriptor holds new values.
		/// </summary>
		event DeviceUpdateDelegate DeviceUpdated;

		/// <summary>
		/// Raised when a device joins the network.
		/// </summary>
		event DeviceAddedDelegate DeviceAdded;

		/// <summary>
		/// Raised when a device leaves the network.
		/// </summary>
		event DeviceRemovedDelegate DeviceRemoved;

		/// <summary>
		/// Raised for each device found, with its descriptor.
		/// </summary>
		event DeviceAddedWithInfoDelegate DeviceAddedWithInfo;
	}
}
