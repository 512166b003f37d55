/*
 * Sends one framed command to a driver over TCP and waits for its framed reply before returning.
 * CallDriver runs the sequence: OpenConnection, Send and Receive each start an asynchronous socket
 * operation. Their callbacks signal three shared static ManualResetEvents, and CallDriver blocks
 * on those events with timeouts. MakeHeader builds the header for the outgoing frame, and
 * ReceiveCallback reads the same header shape from the reply and gathers the payload into the
 * static Response. All state, including the socket, is static and shared by every caller, and
 * caught exceptions are reported through the ServerError event.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;

namespace DriverComm
{
    public class AsynchronousDriverClient
    {
        // ManualResetEvent instances signal completion.
        private static ManualResetEvent connectDone =
            new ManualResetEvent(false);
        private static ManualResetEvent sendDone =
            new ManualResetEvent(false);
        private static ManualResetEvent receiveDone =
            new ManualResetEvent(false);
        /// <summary>
        /// Timeout in milliseconds for both the connect wait and the send wait; waitTime in
        /// CallDriver governs only the wait for the reply.
        /// </summary>
        public static int managementWait = 1000;
   

        public static event EventHandler ServerError;

        /// <summary>
        /// Payload of the last complete reply, without its header; it stays null until a reply's
        /// length matches the length given in its header.
        /// </summary>
        public static byte[] Response;

        /// <summary>
        /// Single shared socket, replaced by OpenConnection when it is absent or disconnected, and
        /// shut down by CloseConnection at the end of each CallDriver.
        /// </summary>
        private static Socket client = null;

        /// <summary>
        /// Returns true only when the frame was sent within managementWait and a complete reply
        /// arrived within waitTime, with the payload left in Response.
        /// </summary>
        public static bool CallDriver(IPEndPoint remoteEP, DriverTypes driver, byte[] message, byte cmd, int waitTime = 5000)
        {          
            try
            {
                // Check that a remote endpoint was supplied.
                if (remoteEP == null)
                    throw new Exception("You must supply an endpoint to connect with");

                // Events are reset before each call so that a signal left over from an earlier
                // call cannot satisfy this call's waits.
                connectDone.Reset();
                sendDone.Reset();
                receiveDone.Reset();
                // Cleared so that a reply from an earlier call cannot count as success here.
                Response = null;

                if (OpenConnection(remoteEP))
                {
                    // Prepend the header to the message
                    var header = MakeHeader(message.Length, cmd, driver);
                    // For example, a 10-byte message with cmd 3 for DRIVER_MODBUS gets the header
                    // 0x82 0x0A 0x03, giving a 13-byte frame.
                    var data = new byte[message.Length + header.Length];
                    System.Array.Copy(header, data, header.Length);
                    System.Array.Copy(message, 0, data, header.Length, message.Length);
                    // Send the data to the remote device.
                    Send(client, data);
                    if (sendDone.WaitOne(managementWait))
                    {
                        // Receive the driver response.
                        Receive(client);
                        // Both conditions are needed because receiveDone is also set on a
                        // zero-byte read, and in that case Response stays null.
                        if (receiveDone.WaitOne(waitTime) && Response != null)
                        {
                            // Release the socket.
                            CloseConnection();
                            return true;
                        }
                    }
                }
                // Release the socket.
                CloseConnection();
                return false;
            }
            catch (Exception ex)
            {
                 // An exception is turned into a ServerError event and a false result rather than
                 // reaching the caller.
                 ServerError?.Invoke(null, new ServerErrorEventArg { Message = ex.Message });
                 CloseConnection();
            }
            return false;
        }


 
        /// <summary>
        /// Reuses the socket while it is connected; otherwise creates a new IPv4 TCP socket and
        /// waits up to managementWait for ConnectCallback to signal, returning false on timeout.
        /// </summary>
        private static bool OpenConnection(IPEndPoint remoteEP)
        {
            try
            {
                // Create a TCP/IP socket.
                if (client == null || !client.Connected)
                {
                    client = new Socket(AddressFamily.InterNetwork,
                        SocketType.Stream, ProtocolType.Tcp);

                    client.BeginConnect(remoteEP,
                        new AsyncCallback(ConnectCallback), client);
                    if (!connectDone.WaitOne(managementWait))
                        return false;
                }
                return true;
            }
            catch (Exception e)
            {
                ServerError?.Invoke(null, new ServerErrorEventArg { Message = e.Message });
            }
            return false;
        }

        private static void CloseConnection()
        {
            try
            {
                // Release the socket.
                client.Shutdown(SocketShutdown.Both);
                client.Close();
            }
            catch (Exception ex)
            {
                ServerError?.Invoke(null, new ServerErrorEventArg { Message = ex.Message });
            }
        }

        /// <summary>
        /// If EndConnect throws, connectDone stays unset, so the wait in OpenConnection runs out
        /// and it returns false.
        /// </summary>
        private static void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket client = (Socket)ar.AsyncState;

                // Complete the connection.
                client.EndConnect(ar);

                // Signal that the connection has been made.
                connectDone.Set();
            }
            catch (Exception ex)
            {
                ServerError?.Invoke(null, new ServerErrorEventArg { Message = ex.Message });
            }
        }

        /// <summary>
        /// Starts the first read of up to 256 bytes into a fresh StateObject, whose packageLength
        /// of -1 marks that no header has been parsed yet.
        /// </summary>
        private static void Receive(Socket client)
        {
            try
            {
                // Create the state object.
                StateObject state = new StateObject();
                state.workSocket = client;

                // Begin receiving the data from the remote device.
                client.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                    new AsyncCallback(ReceiveCallback), state);

            }
            catch (Exception ex)
            {
                ServerError?.Invoke(null, new ServerErrorEventArg { Message = ex.Message });
            }
        }

        /// <summary>
        /// Runs once per received chunk. The first chunk carries the header: byte 0 holds the
        /// driver type in its low four bits and a flag in bit 0. Byte 1 is either the payload
        /// length itself, or 0x7E followed by a two-byte length (high byte first), or 0x7F followed
        /// by a four-byte length whose last byte is most significant. The command byte comes next.
        /// Later chunks are appended whole.
        /// </summary>
        private static void ReceiveCallback(IAsyncResult ar)
        {

            try
            {
                // Retrieve the state object and the client socket 
                // from the asynchronous state object.
                StateObject state = (StateObject)ar.AsyncState;
                Socket client = state.workSocket;

                // Read data from the remote device.
                int bytesRead = client.EndReceive(ar);

                if (bytesRead > 0)
                {
                    if (state.packageLength < 0)
                    {
                        state.morePackagesToCome = ((state.buffer[0] & 1) != 0);
                        state.packageType = (DriverTypes)(state.buffer[0] & (byte)DriverTypes.DRIVER_MASK);
                        if (state.buffer[1] == 0x7f)
                        {
                            int len = 0;
                            len = (len << 8) + state.buffer[5];
                            len = (len << 8) + state.buffer[4];
                            len = (len << 8) + state.buffer[3];
                            len = (len << 8) + state.buffer[2];
                            // Reads bytes 2 to 5 with byte 2 as the least significant.
                            state.packageLength = len;
                            state.command = state.buffer[6];
                            AddBytes(state.buffer, 7, bytesRead - 7, ref state.package);
                        }
                        else
                            if (state.buffer[1] == 0x7E)
                        {
                            ushort len = 0;
                            // For example, bytes 0x01 0x2C give 0x012C, a 300-byte payload.
                            len = (ushort)((len << 8) + state.buffer[2]);
                            len = (ushort)((len << 8) + state.buffer[3]);
                            state.packageLength = len;
                            state.command = state.buffer[4];
                            AddBytes(state.buffer, 5, bytesRead - 5, ref state.package);
                        }
                        else
                        {
                            // Short form, in which lengths below 126 fit directly in byte 1.
                            state.packageLength = state.buffer[1];
                            state.command = state.buffer[2];
                            AddBytes(state.buffer, 3, bytesRead - 3, ref state.package);
                        }
                    }
                    else
                        AddBytes(state.buffer, 0, bytesRead, ref state.package);
                    // Completion depends only on the running total equalling the header length;
                    // until then, another read is posted on the same state object.
                    if (state.package.Length == state.packageLength)
                    {
                        Response = state.package;
                        receiveDone.Set();
                    }
                    else
                        // Get the rest of the data.
                        client.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                            new AsyncCallback(ReceiveCallback), state);
                }
                else
                {
                    // A zero-byte read means the peer closed the connection, so the wait is
                    // released with Response still null.
                    receiveDone.Set();
                }

            }
            catch (Exception ex)
            {
                ServerError?.Invoke(null, new ServerErrorEventArg { Message = ex.Message });
            }

        }

        /// <summary>
        /// Grows package by length and copies that many bytes from buffer, starting at start, onto
        /// its end; for example, a 3-byte package plus 4 bytes becomes 7 bytes.
        /// </summary>
        private static void AddBytes(byte[] buffer, int start, int length, ref byte[] package)
        {
            try
            {
                int n = package.Length;
                Array.Resize(ref package, package.Length + length);
                Array.Copy(buffer, start, package, n, length);
            }
            catch (Exception ex)
            {
                ServerError?.Invoke(null, new ServerErrorEventArg { Message = ex.Message });
            }
        }

        private static void Send(Socket client, byte[] data)
        {
            // Begin sending the data to the remote device.
            client.BeginSend(data, 0, data.Length, 0,
                new AsyncCallback(SendCallback), client);
        }

        /// <summary>
        /// Failures here are only written to the console, so sendDone stays unset and the send wait
        /// in CallDriver times out.
        /// </summary>
        private static void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket client = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.
                client.EndSend(ar);

                // Signal that all bytes have been sent.
                sendDone.Set();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Builds the header: 0x80 combined with the driver type, then the payload length in its
        /// shortest form, then cmd. Lengths up to 125 take one byte. Lengths up to 65535 take 0x7E
        /// plus two bytes, high byte first, so 300 gives 0x7E 0x01 0x2C. Larger lengths take 0x7F
        /// plus the four bytes from BitConverter, which follow the machine's byte order.
        /// </summary>
        private static byte[] MakeHeader(int dataLength, byte cmd, DriverTypes type)
        {
            List<byte> header = new List<byte>();
            byte headerFlag = 0x80;
            header.Add((byte)(headerFlag | (byte)type));
            if (dataLength < 126)
            {
                header.Add(Convert.ToByte(dataLength));
            }
            else
            {

                if (dataLength < 65536)
                {
                    header.Add(0x7E);
                    header.Add((byte)((dataLength & 0xff00) >> 8));
                    header.Add((byte)(dataLength & 0xff));
                }
                else
                {
                    header.Add(0x7F);
                    header.AddRange(BitConverter.GetBytes(dataLength));
                }
            }
            header.Add(cmd);
            return header.ToArray();
        }
    }
}
