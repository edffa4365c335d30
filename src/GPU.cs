using System;

namespace com.ixleria.allerel
{
    /// <summary>
    /// holds the identification of a GPU and serializes it into a byte buffer.
    /// </summary>
    [Serializable]
    class GPU
    {
        internal string name;
        internal uint bus;
        internal uint slot;
        internal string serial;
        protected int apiVersion;
        protected int index;
        protected byte[] buffer = new byte[1024];

        public GPU() { }

        protected void serializeString(string s)
        {
            byte[] bytes = cvAgent.Packet.serializeString(s);
            // Stops at the end of buffer, so an overlong string is cut short instead of throwing.
            for (int i = 0; i < bytes.Length && index < buffer.Length; i++, index++)
            {
                buffer[index] = bytes[i];
            }
        }

        protected void putInt(int value)
        {
            // BitConverter uses machine byte order, which is little-endian on x86.
            byte[] bytes = BitConverter.GetBytes(value);
            for (int i = 0; i < bytes.Length && index < buffer.Length; i++, index++)
            {
                buffer[index] = bytes[i];
            }
        }
    }
}
