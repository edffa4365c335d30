/*
 * Declares a sealed internal class that is constructed from a single bus byte.
 */
using System.Net.Sockets;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Management;

namespace com.ixleria.allerel {
	internal sealed class BusLink {

		internal BusLink(byte bus) {
		}
	}
}
