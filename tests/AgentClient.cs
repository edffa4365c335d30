/*
 * Talks to the agent's listener over loopback TCP and decodes its status answer into plain field
 * holders. ask writes the request, then reads a 6-byte header and the payload whose length that
 * header gives. status sends command 1 and passes the payload to the Status constructor, which
 * reads it front to back through one BinaryReader and hands that reader on to Device.list and str.
 * Field order in these readers is the wire order, so one reordered read shifts every later field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace cvAgent.Tests
{
    // A client of the listener protocol (README.md), decoding the status packet.
    class AgentClient : IDisposable
    {
        TcpClient client;
        /// <summary>
        /// Internal so a test can write raw, incomplete commands without going through ask.
        /// </summary>
        internal NetworkStream stream;

        internal AgentClient(int port)
        {
            client = new TcpClient("127.0.0.1", port);
            stream = client.GetStream();
            // 30000 ms: if the agent goes silent, Read throws an IOException instead of blocking
            // the test forever.
            stream.ReadTimeout = 30000;
        }

        // Sends a request; gives the answer byte and the payload.
        internal byte ask(out byte[] payload, params byte[] request)
        {
            stream.Write(request, 0, request.Length);
            // Header: byte 0 echoes the command byte, byte 1 is the answer code, and bytes 2-5
            // hold the payload length as an Int32 in the machine's byte order.
            byte[] header = read(6);
            if (header[0] != request[0])
                throw new InvalidDataException("answer to command " + header[0]);
            payload = read(BitConverter.ToInt32(header, 2));
            return header[1];
        }

        byte[] read(int count)
        {
            byte[] bytes = new byte[count];
            // NetworkStream.Read may return fewer bytes than asked, so the loop repeats until
            // count bytes are in. A return of 0 means the agent closed the connection. A count of
            // 0 reads nothing and gives an empty array.
            for (int done = 0, n; done < count; done += n)
                if ((n = stream.Read(bytes, done, count - done)) == 0)
                    throw new EndOfStreamException();
            return bytes;
        }

        internal Status status()
        {
            byte[] payload;
            // Command 1 takes no arguments. Any nonzero answer code means the payload is UTF-8
            // error text, not a status.
            if (ask(out payload, 1) != 0)
                throw new InvalidDataException(Encoding.UTF8.GetString(payload));
            return new Status(new BinaryReader(new MemoryStream(payload)));
        }

        public void Dispose() { client.Close(); }

        /// <summary>
        /// A string is a little-endian UInt16 byte count followed by that many UTF-8 bytes: 03 00
        /// 61 62 63 gives "abc", and 00 00 gives an empty string.
        /// </summary>
        internal static string str(BinaryReader r) { return Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16())); }
    }

    class Device
    {
        internal byte bus, slot, function, configManagerCode;
        internal ushort vendor, id;
        internal byte[] record;

        internal static List<Device> list(BinaryReader r)
        {
            List<Device> devices = new List<Device>();
            // A count byte comes first. Each device then has 8 fixed bytes (bus, slot, function,
            // vendor, id, code), a UInt16 record length and the record, so a device with an empty
            // record takes 10 bytes.
            for (int n = r.ReadByte(); n > 0; n--)
                devices.Add(new Device { bus = r.ReadByte(), slot = r.ReadByte(), function = r.ReadByte(), vendor = r.ReadUInt16(),
                    id = r.ReadUInt16(), configManagerCode = r.ReadByte(), record = r.ReadBytes(r.ReadUInt16()) });
            return devices;
        }

        // The GPU record's name, serial and api version byte (1 NVAPI, 2 NVML, 3 ADL).
        internal string name { get { return AgentClient.str(reader()); } }
        /// <summary>
        /// Skips the name and serial strings and leaves the reader on the api version byte.
        /// </summary>
        internal BinaryReader afterStrings()
        {
            BinaryReader r = reader();
            AgentClient.str(r);
            AgentClient.str(r);
            return r;
        }
        /// <summary>
        /// Makes a new reader over record on each call, so name and afterStrings both start at its
        /// first byte.
        /// </summary>
        BinaryReader reader() { return new BinaryReader(new MemoryStream(record)); }
    }

    class Port
    {
        internal byte number, linkWidth, linkSpeed;
        internal ushort ingressUse, egressUse;
        internal uint correctable, nonFatal, fatal;
        internal List<Device> devices;
    }

    class Xpander
    {
        internal string position;
        internal uint adapterNumber, board, serialNumber, sensors;
        internal byte boardRevision, eepromRevision, fan, power, linkWidth, slotCount;
        internal ushort[] temperatures;
        internal List<List<Port>> switches = new List<List<Port>>();
    }

    class Status
    {
        internal string[] systemInfo;
        internal byte processors, driverStatus, nvml, nvapi, cuda, adl;
        internal ushort[] osInfo;
        internal byte[] apiVersion;
        internal List<Xpander> xpanders = new List<Xpander>();
        internal List<Device> notBehindXpander;
        internal byte[] cudaRecord;

        /// <summary>
        /// Reads in wire order: system strings, processor count, OS words, driver status, three api
        /// version bytes, four library status bytes, the chassis list with each switch's ports and
        /// devices, devices outside any chassis, and the CUDA record. A payload too short for a
        /// field ends in EndOfStreamException.
        /// </summary>
        internal Status(BinaryReader r)
        {
            systemInfo = new string[r.ReadByte()];
            for (int i = 0; i < systemInfo.Length; i++)
                systemInfo[i] = AgentClient.str(r);
            processors = r.ReadByte();
            osInfo = new ushort[r.ReadByte()];
            for (int i = 0; i < osInfo.Length; i++)
                osInfo[i] = r.ReadUInt16();
            driverStatus = r.ReadByte();
            apiVersion = r.ReadBytes(3);
            nvml = r.ReadByte(); nvapi = r.ReadByte(); cuda = r.ReadByte(); adl = r.ReadByte();
            for (int n = r.ReadByte(); n > 0; n--)
            {
                Xpander x = new Xpander { position = AgentClient.str(r), adapterNumber = r.ReadUInt32(), board = r.ReadUInt32(),
                    boardRevision = r.ReadByte(), eepromRevision = r.ReadByte(), serialNumber = r.ReadUInt32(),
                    fan = r.ReadByte(), power = r.ReadByte() };
                x.temperatures = new ushort[r.ReadByte()];
                for (int i = 0; i < x.temperatures.Length; i++)
                    x.temperatures[i] = r.ReadUInt16();
                x.sensors = r.ReadUInt32();
                x.linkWidth = r.ReadByte();
                x.slotCount = r.ReadByte();
                for (int s = 0; s < x.temperatures.Length; s++)
                {
                    List<Port> ports = new List<Port>();
                    for (int p = r.ReadByte(); p > 0; p--)
                        ports.Add(new Port { number = r.ReadByte(), linkWidth = r.ReadByte(), linkSpeed = r.ReadByte(),
                            ingressUse = r.ReadUInt16(), egressUse = r.ReadUInt16(), correctable = r.ReadUInt32(),
                            nonFatal = r.ReadUInt32(), fatal = r.ReadUInt32(), devices = Device.list(r) });
                    x.switches.Add(ports);
                }
                xpanders.Add(x);
            }
            notBehindXpander = Device.list(r);
            cudaRecord = r.ReadBytes(r.ReadUInt16());
            // Every byte must have been consumed; leftover bytes mean this reader and the agent
            // disagree on the layout.
            if (r.BaseStream.Position != r.BaseStream.Length)
                throw new InvalidDataException("status has trailing bytes");
        }
    }
}
