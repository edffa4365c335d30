/*
 * Holds one PCI function's bus, slot and function address, the bytes unpacked from its class
 * register and optional links to an NVIDIA or ATI GPU object; two instances count as equal when
 * their addresses match.
 */
namespace com.ixleria.allerel
{
	sealed class pciDevice
	{
		internal byte bus;
		internal byte slot;
		internal byte function;
		internal byte classcode;
		internal byte subclass;
		internal byte progIF;
		internal ushort vendorId;
		internal ushort deviceId;
		internal byte gpuType;
		internal nvidiaGPU nvidiaGPU;
		internal atiGPU atiGPU;
		internal ushort driverVersion;
		internal byte physicalSlot=255;
		internal byte configManagerCode=255;

		internal pciDevice(byte bus, byte slot, byte function, uint clas)
		{
			this.bus=bus;
			this.slot=slot;
			this.function=function;
			//Class register: class code, subclass, programming interface
			classcode=(byte)(clas>>24);
			subclass=(byte)(clas>>16);
			progIF=(byte)(clas>>8);
		}

		/// <summary>
		/// This is an overload, not an override of Object.Equals, so only calls with a pciDevice
		/// argument use this address comparison.
		/// </summary>
		internal bool Equals(pciDevice otherDevice)
		{
			if (otherDevice==null) return false;
			return bus==otherDevice.bus && slot==otherDevice.slot && function==otherDevice.function;
		}

		public override string ToString()
		{
			// Vendor and device IDs print in hex, everything else in decimal, and function is left
			// out.
			return bus+" "+slot+" "+vendorId.ToString("X")+" "+deviceId.ToString("X")+" "+gpuType+" "+physicalSlot+" "+driverVersion;
		}
	}
}
