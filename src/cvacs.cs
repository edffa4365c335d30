using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security.Principal;
using System.Threading;

namespace com.ixleria.allerel {
    // The cvacs class is really just a dummy class to make sure that the remoting channel is
    // working properly.
    class cvacs : MarshalByRefObject {
        public cvacs() { }

        static IpcServerChannel serverChannel;

        internal static bool Initialize() {
            // Set the properties for the remoting channel that will allow the parent
            // process to connect to the cvacs class for configuration.
            IDictionary props = new Hashtable();
            // Clients reach the objects below through the port name cvacs together with each
            // object's URI.
            props["name"]             = "cvacsServer";
            props["portName"]         = "cvacs";
            // Only members of this group may connect to the channel.
            props["authorizedGroup"]  = "System";

            try {
                // The constructor starts listening, so a port name in use fails here.
                serverChannel = new IpcServerChannel(props, null);
                ChannelServices.RegisterChannel(serverChannel, false);

                RemotingConfiguration.RegisterWellKnownServiceType(
                  typeof(cvacs), "cvacsServer",
                  WellKnownObjectMode.Singleton);
                RemotingConfiguration.RegisterWellKnownServiceType(
                  typeof(Nvidia), "nvidiaServer",
                  WellKnownObjectMode.Singleton);
                RemotingConfiguration.RegisterWellKnownServiceType(
                  typeof(Cuda), "cudaServer",
                  WellKnownObjectMode.Singleton);
                RemotingConfiguration.RegisterWellKnownServiceType(
                  typeof(AtiAdapterScanner), "adlServer",
                  WellKnownObjectMode.Singleton);
                RemotingConfiguration.RegisterWellKnownServiceType(
                  typeof(gemm), "gemmServer",
                  WellKnownObjectMode.Singleton);

            }
            catch (Exception ex) {
                cvAgent.eventLog.WriteEntry("cvacsServer Initialization Failed: "+ ex.Message, EventLogEntryType.Warning);
                return false;
            }   
            
            if (cvAgent.CVACS_DEBUG) {
                Console.WriteLine("Listening on {0}", serverChannel.GetChannelUri());
                Console.WriteLine("Press the enter key to exit...");
                Console.ReadLine();
            }
            else Thread.Sleep(-1);   // live forever

            return true;
        }

        public void cleanup() {
            // Unregister the remoting channel.
            foreach (IChannel chan in ChannelServices.RegisteredChannels) {
                // Unregisters every channel in the process, not only the one created here.
                ChannelServices.UnregisterChannel(chan);
            }
        }
    }
}
