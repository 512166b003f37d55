using System.Net.Sockets;

namespace DriverComm
{
    // State object for reading client data asynchronously
    public class StateObject
    {
        // Client  socket.
        public Socket workSocket = null;
        // Size of receive buffer.
        public const int BufferSize = 256;
        // Receive buffer.
        public byte[] buffer = new byte[BufferSize];
        // Received package data.
        public byte[] package = new byte[0];
        /// <summary>
        /// Starts at -1, which no real length can equal, so an unset length differs from zero.
        /// </summary>
        public int packageLength = -1;
        public bool morePackagesToCome = false;
        public DriverTypes packageType = DriverTypes.DRIVER_BACNET;
        public byte command = 0;
    }
}
