/*
 * Runs the program's TCP and UDP messaging with networked devices and feeds what arrives into
 * application state and the WPF main window. Start_Communication_Thread binds one TCP listener and
 * one UDP receiver to each IPv4 address of every up, non-loopback adapter, and records that
 * address, mask, gateway and port in DynamicVars at the same index as the listener.
 * Interface_Listeners accepts connections and passes each one to TCP_Communications_Thread, which
 * parses one "!(ip:port)<command>[length]" frame plus payload and hands it to Command_Tree.
 * Outgoing frames use the same layout, built by Send_Data over TCP and by BroadcastData as UDP
 * subnet broadcasts. Both senders need the DynamicVars entries that exist only after a successful
 * start. Command_Tree updates shared static lists, buffers and device settings, and drives the UI
 * through the main window's dispatcher.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelviLin.Business;
using BelviLin.Models;
using BelviLin.Services;
using BelviLin.Services.Implementations;
using BelviLin.Services.Interfaces;
using BelviLin.UI.Windows;
using Shared_Classes;
using Device = BelviLin.Models.Device;

namespace BelviLin.Communications
{
    /// <summary>
    /// Class for handling the Ethernet communications between the software and the devices.
    /// </summary>
    public class EthernetCommunications
    {
        
        /// <summary>
        /// Resolved once, when the type is first used, and shared by every method below to show
        /// error dialogs and write log entries.
        /// </summary>
        private static readonly IMessageBoxService _messageBoxService = ServiceProvider.GetService<IMessageBoxService>();
        private static readonly ILoggingService _loggingService = ServiceProvider.GetService<ILoggingService>();

        /// <summary>
        /// List to hold the receiving sockets to accept data from.
        /// Holding a reference to sockets prevents them from being GC'd
        /// </summary>
        private static readonly IList<Socket> _receivingSocketListeners = new List<Socket>();

        /// <summary>
        /// Single Socket object for sending messages.
        /// This is a single socket to reduce the time and memory it takes to continually
        /// create and dispose of socket objects.
        /// </summary>
        private static Socket _sendingSocket;

        /// <summary>
        /// List of Sockets to receive broadcast messages from
        /// </summary>
        private static readonly IList<UdpSocket> _broadCastReceiveSocket = new List<UdpSocket>();

        /// <summary>
        /// Two-dimensional array of sockets to create a pool of sockets 
        /// for receiving messages and handling concurrent connections from multiple devices.
        /// We could have used the Single socket above, but the communications get jammed up
        /// when we may get simultaneous messages from multiple devices, because of the single
        /// threaded nature of blocking communications. 
        /// This pool of sockets is used in conjunction with the Interface_Listeners
        /// to work multi-threaded and handle that potential issue.
        /// Another option that was considered - but not used - is to use Asynchronous
        /// connections for receiving messages, with both approaches having pros and cons.
        /// </summary>
        private static readonly IList<Socket[]> _parallelReceivingSocketArray = new List<Socket[]>();


        /// <summary>
        /// Start_Communication_Thread sets this to true, and a failed start or
        /// Stop_Communication_Thread sets it to false; each accept loop in Interface_Listeners
        /// keeps running only while it is true.
        /// </summary>
        private static bool _listenServersActive;

        /// <summary>
        /// Default port used for sending and receiving messages
        /// </summary>
        public static int ReceivingPort;

        /// <summary>
        /// Holds the index of the network interface currently being used
        /// </summary>
        public static int SelectedNetworkAdaptor = 0;

        /// <summary>
        /// Number of clients allowed to connect simultaneously when 
        /// listening to incoming TCP messages with the concurrent socket pool
        /// </summary>
        private const int NumberOfPermittedClients = 100;

        /// <summary>
        /// Number of clients currently connected through the concurrent socket pool
        /// </summary>
        private static int _numberOfActiveClients;

        /// <summary>
        /// Stores the variable DynamicVars which is a list of the variables
        /// associated with each physical network interface on the system.<br/>
        /// ({receiving IP, mask, gateway, port})
        /// </summary>
        public static readonly IList<DynamicVariables> DynamicVars = new List<DynamicVariables>();

        /// <summary>
        /// Lists of network interfaces stored in memory
        /// </summary>
        public static readonly IList<NetworkInterface> StoredAdapters = new List<NetworkInterface>();

        /// <summary>
        /// Used to prevent the Send_Data method to be called 
        /// asynchronously more than once. The single static socket used 
        /// for all calls needs to be handled like this to prevent threads from trampling
        /// each other, Or to use blocking methods to send the messamges
        /// </summary>
        private static readonly object SendDataLockObj = new object();

        // Used to stored the return data from a button press on the external GUI
        public static readonly string[] UserData = new string[10];

        /// <summary>
        /// Filled by DeviceInfo replies on the UI thread, in the same order as the items of the
        /// discovered-devices list box, so an index into one matches the other; GetDeviceList
        /// empties both.
        /// </summary>
        public static readonly List<Device?> DeviceList = new List<Device?>();
        /// <summary>
        /// Starts with a single empty slot; slot 0 is the target of Sync_UI_Element, GetRawImage
        /// and SetIntegrationTime, and ConnectToPrimaryInstrument takes a slot index into this
        /// list.
        /// </summary>
        public static List<Device?> PrimaryDevices = new List<Device?> {null};
        /// <summary>
        /// Five slots, all empty at start. A slot's index travels as the EXT_Connect payload and
        /// comes back in EXT_Connect_Response, which marks that slot's device as connected.
        /// </summary>
        public static List<Device?> ExternalDevices = new List<Device?> { null, null, null, null, null };

        // Used when grabbing an image, we need to set this flag on send and clear it when the frame
        // has been received and processed.
        private static bool _awaitingImageFrame = true;

        /// <summary>
        /// Lets only one GetRawImage call at a time set and wait on _awaitingImageFrame, so two
        /// callers can't take each other's frame.
        /// </summary>
        private static readonly object _imageGrabLockObj = new object();

        /// <summary>
        /// BroadcastData replaces this with a new UdpSocket for each interface on every call, with
        /// Command_Tree as its callback.
        /// </summary>
        private static UdpSocket? _broadCastSendSocket = null;

        /// <summary>
        /// Sets the port for the instrument to use
        /// </summary>
        /// <param name="port">Port Number</param>
        public static void Set_Port_Number (int port)
        {
            // Only stores the value; it takes effect at the next Start_Communication_Thread, which
            // binds every listener to it. With a port of 0 the operating system picks one at bind
            // time, which is why DynamicVars reads the port back from the bound socket.
            ReceivingPort = port;
        }


        /// <summary>
        /// Updates the network interfaces stored in memory
        /// </summary>
        private static void Get_Network_Interfaces()
        {
            // Cleared first, so adapters that went down since the last start are dropped; the list
            // order is the enumeration order of the adapters that pass the filter.
            StoredAdapters.Clear();
            
            // Find all network adapters then only store those that are not loopback
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Loopback adapters and adapters that are not up are left out, so they never get a
                // listener or a DynamicVars entry.
                if (ni.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    ni.OperationalStatus == OperationalStatus.Up)
                {
                    StoredAdapters.Add(ni);
                }
            }
        }



        /// <summary>
        /// Validates the three strings as IP addresses and rejects interface names that contain a
        /// double quote, because the name is wrapped in quotes inside the netsh argument string. It
        /// then launches netsh with the "runas" verb to ask Windows for elevation. The task ends
        /// once the process is launched, so completing does not mean the address was changed.
        /// Failures are shown in a dialog and are not thrown to the caller.
        /// </summary>
        public static async Task Set_Static_IP(NetworkInterface selectedInterface, string ipAddress, string subnetMask, string gateway)
        {
            // Validation and process launch run on a pool thread, so an awaiting UI caller is not
            // blocked while the elevation prompt is up.
            await Task.Run(() =>
            {
                try
                {
                    // Example: an interface named Ethernet "2" is rejected here, because its quote
                    // would close the quoted name early in the command line.
                    if (!IPAddress.TryParse(ipAddress, out _) || !IPAddress.TryParse(subnetMask, out _) ||
                        !IPAddress.TryParse(gateway, out _) || selectedInterface.Name.Contains('"'))
                    {
                        _messageBoxService.ShowError("Invalid network settings.");
                        return;
                    }

                    string arguments = $"interface ip set address \"{selectedInterface.Name}\" static {ipAddress} {subnetMask} {gateway}";
                    using (Process process = new Process())
                    {
                        // UseShellExecute must be true for the "runas" verb to take effect; with
                        // shell execution, netsh's output can't be redirected and read here.
                        ProcessStartInfo startInfo = new ProcessStartInfo("netsh", arguments)
                        {
                            Verb = "runas",
                            UseShellExecute = true,
                        };

                        process.StartInfo = startInfo;
                        // There is no wait for exit, so netsh's result is not seen; a declined
                        // elevation prompt surfaces as an exception from Start and is shown by the
                        // catch below.
                        process.Start();
                    }
                }
                catch (Exception ex)
                {
                    _messageBoxService.ShowError(ex.Message);
                }
            });
        }

        /// <summary>
        /// Function that gets called by the MainFrame/MainWindow when the Start
        /// button is pressed. This essentially starts the inteface listener threads 
        /// for the available network interface cards of the system.
        /// </summary>
        /// <returns>Returns with 0 for success and 1 for failure.</returns>
        public static int Start_Communication_Thread()
        {
            // Returns 0 once every IPv4 address has a listener, or 1 when no adapter is found or
            // any bind, listen or setup step throws.
            try
            {
                // Clear this on start in case the user clicks start/stop a 
                // bunch of times in a row and builds up multiple of them
                _parallelReceivingSocketArray.Clear();
                // All four lists are rebuilt in step, so index i in _parallelReceivingSocketArray,
                // _receivingSocketListeners, _broadCastReceiveSocket and DynamicVars always refers
                // to the same local IPv4 address.
                _receivingSocketListeners.Clear();
                _broadCastReceiveSocket.Clear();
                DynamicVars.Clear();

                // Set before any listener starts, because each accept task checks it as soon as it
                // begins.
                _listenServersActive = true;

                Get_Network_Interfaces();

                // No usable adapter: the flag is reset and the call reports failure without
                // binding anything.
                if (StoredAdapters.Count == 0)
                {
                    _listenServersActive = false;
                     _loggingService.Log("No network adapters found.");
                    _messageBoxService.ShowError("No network adapters found. Please check your network connection.");

                    return 1;
                }

                // An adapter can carry several IPv4 addresses, and each one gets its own listener
                // index. Example: an adapter with two IPv4 addresses and another with one give
                // indices 0, 1 and 2. IPv6 addresses are skipped.
                for (int i = 0; i < StoredAdapters.Count; i++)
                {
                    foreach (var ip in StoredAdapters[i].GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            // Taken from the count before anything is appended, so it is the index
                            // that the entries about to be added to all four lists will occupy.
                            int listenerIndex = _parallelReceivingSocketArray.Count;

                            // Pre-fill the array with sockets
                            _parallelReceivingSocketArray.Add(new Socket[NumberOfPermittedClients]);

                            // Each listener socket is bound to its specific NIC
                            IPEndPoint receivingIpEndpoint = new IPEndPoint(ip.Address, ReceivingPort);

                            if (_receivingSocketListeners != null)
                            {
                                // A fresh TCP listener for this address; the list keeps a
                                // reference to it so it can be closed in
                                // Stop_Communication_Thread.
                                _receivingSocketListeners.Add(new Socket(AddressFamily.InterNetwork, SocketType.Stream,
                                    ProtocolType.Tcp));

                                // Binds to this exact address rather than to any address, so each
                                // NIC gets its own listener; if the port is already taken, Bind
                                // throws and the catch below returns 1.
                                _receivingSocketListeners[listenerIndex].Bind(receivingIpEndpoint);
                                // The backlog of pending, not yet accepted connections reuses the
                                // 100-client limit.
                                _receivingSocketListeners[listenerIndex].Listen(NumberOfPermittedClients);

                                // The DynamicVars entry is added only after bind and listen
                                // succeed, which keeps it at the same index as its listener.
                                DynamicVars.Add(new DynamicVariables());

                                // Fetch these from the listening port object which automatically bounds the - some valid - variables from the operating system it is running on. 
                                var localEndPoint = (IPEndPoint)_receivingSocketListeners[listenerIndex].LocalEndPoint;
                                // LocalEndPoint is filled in by the bind above; the address and
                                // port recorded here are the ones peers are told to reply to.
                                if (localEndPoint != null)
                                {
                                    DynamicVars[listenerIndex].ReceivingAddress = localEndPoint.Address.ToString();
                                    // The mask is stored so that BroadcastData can work out this
                                    // subnet's broadcast address.
                                    DynamicVars[listenerIndex].ReceivingMask = ip.IPv4Mask.ToString();
                                    
                                    // Find the available gateway for this interface
                                    foreach (var gatewayIp in StoredAdapters[i].GetIPProperties().GatewayAddresses)
                                    {
                                        if (gatewayIp.Address.AddressFamily == AddressFamily.InterNetwork)
                                        {
                                            DynamicVars[listenerIndex].ReceivingGateway = gatewayIp.Address.ToString();
                                            break;
                                        }
                                    }
                                    
                                    // Read back from the bound socket rather than copied from
                                    // ReceivingPort, so an OS-assigned port is recorded correctly.
                                    DynamicVars[listenerIndex].ReceivingPort = localEndPoint.Port;
                                }
                            }

                            // The UDP receiver for broadcasts passes incoming frames to the same
                            // Command_Tree that handles TCP frames.
                            _broadCastReceiveSocket.Add(new UdpSocket(Command_Tree));

                            // Uses the same address and port number as the TCP listener at this
                            // index; TCP and UDP can share a port number.
                            _broadCastReceiveSocket[listenerIndex].Server(DynamicVars[listenerIndex].ReceivingAddress, DynamicVars[listenerIndex].ReceivingPort);

                            // Returns at once, since the accept loop runs on its own task.
                            Interface_Listeners(listenerIndex);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Clearing the flag makes any accept task already started stop at its next loop
                // check.
                _listenServersActive = false;
                _loggingService.Log(e.Message);
                _messageBoxService.ShowError(e.Message);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Accepts connections on the listener at this index from a pool task. Each accepted socket
        /// is stored in a slot of that interface's 100-slot array and handed to
        /// TCP_Communications_Thread, which runs on its own task. After each hand-off it advances
        /// to the next slot that is empty or no longer connected, so a busy slot is not
        /// overwritten. Any exception from Accept, such as the one raised when
        /// Stop_Communication_Thread closes the listener, ends the loop and the task.
        /// </summary>
        private static void Interface_Listeners(int interfaceNumber)
        {
            Task.Run(() =>
            {
                int socketNumber = 0;

                // Accept blocks, so a cleared flag is only noticed after the next connection
                // arrives or when Accept throws because the listener was closed.
                while (_listenServersActive)
                {
                    // The count is shared by all interfaces. When 100 handlers are active, this
                    // loop keeps checking without accepting until a handler's finally block
                    // decrements it.
                    if (_numberOfActiveClients < NumberOfPermittedClients)
                    {
                        try
                        {
                            // Blocks until a client connects to this interface's address and port.
                            _parallelReceivingSocketArray[interfaceNumber][socketNumber] = _receivingSocketListeners[interfaceNumber].Accept();
                            if (_parallelReceivingSocketArray[interfaceNumber][socketNumber].Connected)
                            {
                                // Incremented here and decremented in the handler's finally block,
                                // so the count covers the whole life of each handler.
                                Interlocked.Increment(ref _numberOfActiveClients);
                                TCP_Communications_Thread(_parallelReceivingSocketArray[interfaceNumber][socketNumber]);
                                // Slot search. Example: slots 0 and 1 are still connected and slot
                                // 2 is null; after accepting into slot 0 it checks 0, then 1, then
                                // stops at 2, so the next accept fills slot 2. If the new
                                // connection has already closed, the search stops on the current
                                // slot and reuses it.
                                while (true)
                                {
                                    if (_parallelReceivingSocketArray[interfaceNumber][socketNumber] != null &&
                                        _parallelReceivingSocketArray[interfaceNumber][socketNumber].Connected)
                                    {
                                    }
                                    else break;

                                    socketNumber++;
                                    // Wraps to slot 0 after slot 99. The search can stop only when
                                    // it finds a null or disconnected slot.
                                    if (socketNumber >= NumberOfPermittedClients) socketNumber = 0;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // ignored
                            break;
                        }
                    }
                }
            });
        }

        #region TCP_Communications

        /// <summary>
        /// This function is started as a task to listen for the connection of outside devices.
        /// Implements a threshold of 100 sockets to accept however that is more of an academic 
        /// limit that could be raised as needed.
        /// </summary>
        private static void TCP_Communications_Thread(Socket inputSocket)
        {
            // Timeout set to 3 second, it is the timeout for the connection not the receiving 
            // of data.
            const int timeOut = 3000;

            // Parser state for one connection. Each pair of flags records whether a section's
            // opening and closing characters have been seen. The frame read here is: '!' then
            // "(ip:port)" then "<command>" then "[length]", then exactly length payload bytes,
            // then '\r'. Header bytes are read one at a time; the payload is read in bulk once the
            // closing ']' has been seen.
            bool startFlag = false;
            bool endFlag = false;
            bool dataFlag = false;

            bool tcpInfoStartFlag = false;
            bool tcpInfoEndFlag = false;

            bool identifierStartFlag = false;
            bool identifierEndFlag = false;

            bool sentDataLengthStartFlag = false;
            bool sentDataLengthEndFlag = false;

            string tcpInfoIn = "";


            // identifierIn keeps its angle brackets and tcpInfoIn keeps its parentheses, because
            // the opening character is appended in the same pass that sets the start flag.
            // Command_Tree relies on this: it matches commands written as "<Command>" and strips
            // the parentheses from the address.
            string identifierIn = "";
            string sentDataLength = "";
            int dataLength = 0;
            // One budget for the whole connection: each pass of the outer loop that ends without
            // '\r' subtracts 10 and sleeps 10 ms, so a frame has about 300 passes, roughly 3
            // seconds, to finish before the socket is closed.
            int receiveThreshold = timeOut;

            // Create a task for data transactions this way we could use synchronous calls
            // while the main loop in this thread is processing.
            Task.Run(() =>
            {
                try
                {
                    // This starting zero-size buffer is what Command_Tree receives if '\r' arrives
                    // before any payload has been read.
                    StateObject dataStateObject = new StateObject(0);

                    while (inputSocket.Connected && receiveThreshold > 0)
                    {
                        // Drains whatever bytes are already buffered; when none are left, control
                        // returns to the outer loop to sleep and count down.
                        while (inputSocket.Available > 0)
                        {
                            // Every time the single buffer byte is enough for the parser to determine
                            // the sequence of incoming bytes
                            StateObject headerStateObject = new StateObject(1);

                            // Async calls is more reliable in our implementation
                            IAsyncResult asyncRes = inputSocket.BeginReceive(headerStateObject.SBuffer, 0, headerStateObject.SBuffer.Length, SocketFlags.None, null,
                                headerStateObject);

                            // A byte that doesn't arrive within 3 seconds ends this inner loop
                            // through the else branch.
                            if (asyncRes.AsyncWaitHandle.WaitOne(timeOut, true))
                            {
                                // Receive the single byte
                                inputSocket.EndReceive(asyncRes);

                                // Parse the byte
                                switch (Convert.ToChar(headerStateObject.SBuffer[0]))
                                {
                                    //data structure start char
                                    case '!':
                                        // A new '!' restarts the header, dropping any partial
                                        // command or length; tcpInfoIn is not reset here.
                                        startFlag = true;
                                        endFlag = false;

                                        dataFlag = false;
                                        tcpInfoStartFlag = false;
                                        tcpInfoEndFlag = false;
                                        identifierStartFlag = false;
                                        identifierEndFlag = false;
                                        sentDataLengthStartFlag = false;
                                        sentDataLengthEndFlag = false;

                                        sentDataLength = "";
                                        identifierIn = "";
                                        dataLength = 0;
                                        break;

                                    //data structure end char
                                    case '\r':
                                        // End of frame. Sender frames end with
                                        // Environment.NewLine, which on Windows is "\r\n"; the
                                        // '\r' triggers dispatch, and a following '\n' matches no
                                        // case. endFlag then makes the outer loop exit and close
                                        // the socket, so each connection carries one frame.
                                        endFlag = true;
                                        startFlag = false;

                                        // Dispatched on the thread pool, so the parser can close
                                        // the socket without waiting for the command to be
                                        // handled.
                                        Task.Run(() =>
                                        {
                                            Command_Tree(tcpInfoIn, identifierIn, dataStateObject.SBuffer);
                                        });
                                        break;

                                    //tcp info start char
                                    case '(':
                                        tcpInfoStartFlag = true;
                                        break;

                                    //tcp info end char
                                    case ')':
                                        // The closing ')' is appended here because the
                                        // tcpInfoEndFlag set just after stops the general append
                                        // below from taking it.
                                        tcpInfoIn += Encoding.UTF8.GetString(headerStateObject.SBuffer, 0, 1);
                                        tcpInfoEndFlag = true;
                                        break;

                                    //identifier start char
                                    case '<':
                                        identifierStartFlag = true;
                                        break;

                                    //identifier end char
                                    case '>':
                                        // The same pattern as ')': the closing '>' is kept as part
                                        // of identifierIn.
                                        identifierIn += Encoding.UTF8.GetString(headerStateObject.SBuffer, 0, 1);
                                        identifierEndFlag = true;
                                        break;

                                    case '[':
                                        sentDataLengthStartFlag = true;
                                        break;
                                    // ']' sets its end flag before the append check below runs, so
                                    // it is not added to sentDataLength, while '[' is. Example:
                                    // "[12]" leaves sentDataLength as "[12".
                                    case ']':
                                        sentDataLengthEndFlag = true;
                                        break;
                                }

                                if (tcpInfoStartFlag && !tcpInfoEndFlag)
                                {
                                    tcpInfoIn += Encoding.UTF8.GetString(headerStateObject.SBuffer, 0, 1);
                                }

                                if (identifierStartFlag && !identifierEndFlag)
                                {
                                    identifierIn += Encoding.UTF8.GetString(headerStateObject.SBuffer, 0, 1);
                                }

                                // Length characters are collected only after a complete <command>
                                // has been seen, so a '[' that comes before the identifier starts
                                // no length.
                                if (identifierStartFlag && identifierEndFlag && sentDataLengthStartFlag &&
                                    !sentDataLengthEndFlag)
                                {
                                    sentDataLength += Encoding.UTF8.GetString(headerStateObject.SBuffer, 0, 1);
                                }

                                // All header sections are complete and the payload has not been
                                // read yet; this holds on the pass that processed ']'.
                                if (startFlag && tcpInfoStartFlag && tcpInfoEndFlag && identifierStartFlag &&
                                    identifierEndFlag && sentDataLengthStartFlag && sentDataLengthEndFlag &&
                                    !dataFlag && !endFlag)
                                {
                                    try
                                    {
                                        Regex digitsOnly = new Regex(@"[^0-9 -]");
                                        // The regex removes everything except digits, spaces and
                                        // '-'. Example: "[12" becomes "12" and dataLength is 12. A
                                        // length that still won't parse throws, and the catch
                                        // below resets the header state.
                                        dataLength = int.Parse(digitsOnly.Replace(sentDataLength, ""));

                                        int dataIndex = 0;

                                        // A new buffer of exactly dataLength bytes replaces the
                                        // previous one; "[0]" gives a zero-size buffer and the
                                        // read loop below doesn't run.
                                        dataStateObject = new StateObject(dataLength);

                                        // Continually call receive until the size of the 
                                        // data has been received
                                        while (dataIndex < dataLength)
                                        {
                                            asyncRes = inputSocket.BeginReceive(dataStateObject.SBuffer, dataIndex,
                                                dataLength - dataIndex, SocketFlags.None, null,
                                                dataStateObject);

                                            if (asyncRes.AsyncWaitHandle.WaitOne(timeOut, true))
                                            {
                                                dataIndex += inputSocket.EndReceive(asyncRes);
                                            }
                                            else
                                            {
                                                break;
                                            }
                                        }

                                        // Marks the payload as read, so the completion check above
                                        // doesn't read it again before '\r'.
                                        dataFlag = true;
                                    }
                                    catch
                                    {
                                        // On a bad length the header state is cleared, so the
                                        // bytes that follow are ignored until a new '!' starts a
                                        // header.
                                        startFlag = false;
                                        endFlag = false;
                                        dataFlag = false;
                                        tcpInfoStartFlag = false;
                                        tcpInfoEndFlag = false;
                                        identifierStartFlag = false;
                                        identifierEndFlag = false;
                                        sentDataLengthStartFlag = false;
                                        sentDataLengthEndFlag = false;

                                        sentDataLength = "";
                                        identifierIn = "";
                                        dataLength = 0;
                                    }
                                }
                            }
                            else
                            {
                                break;
                            }
                        }

                        // If '\r' was seen, the budget is set to zero to leave the loop; otherwise
                        // 10 ms is taken off it and the task sleeps before checking for more
                        // bytes.
                        if (!endFlag)
                        {
                            receiveThreshold -= 10;
                            Thread.Sleep(10);
                        }
                        else
                        {
                            receiveThreshold = 0;
                        }
                    }

                    // The connection is closed once the frame is done, the budget runs out or the
                    // peer disconnects.
                    inputSocket.Close();
                }
                catch (Exception)
                {
                    inputSocket.Close();
                }
                finally
                {
                    // In finally so the active-client count drops whether the handler ended
                    // normally or through an exception.
                    Interlocked.Decrement(ref _numberOfActiveClients);
                }
            });
        }

        #endregion

        /// <summary>
        /// Stops the interface listeners and closes the listening sockets.
        /// </summary>
        public static void Stop_Communication_Thread()
        {
            // Cleared first, so accept loops that wake from the closing sockets below see it and
            // stop.
            _listenServersActive = false;

            try
            {
                foreach (var listener in _receivingSocketListeners)
                {
                    // Closing a listener makes a blocked Accept in its Interface_Listeners task
                    // throw, which ends that loop. Connections already accepted are not closed
                    // here; their handlers end on their own budget.
                    listener.Close();
                }

                foreach (var broadcastSocket in _broadCastReceiveSocket)
                {
                    broadcastSocket.Close();
                }
            }
            catch
            {
                // ignored
            }
        }


        /// <summary>
        /// Sends a command packet over TCP to the given address and port.
        /// There are numerous checks for null values and exceptions handled internally.
        /// </summary>
        /// <param name="command">Command string to send</param>
        /// <param name="address">IP address of the receiver of the data</param>
        /// <param name="port">Port of the receiver of the data</param>
        /// <param name="data">Data to send as a byte array</param>
        /// <returns>Returns with 0 for success and 1 for failure.</returns>
        public static int Send_Data(string command, string address, int port, byte[] data)
        {
            // Calls are serialized because _sendingSocket is a single static field; a new socket
            // is still created for each call.
            lock (SendDataLockObj)
            {
                try
                {
                    // A malformed address throws here; the catch logs it and returns 1.
                    var ipEndPoint = new IPEndPoint(IPAddress.Parse(address), port);

                    if (!DynamicVars.Any(networkInterface => networkInterface.ReceivingAddress.Contains(address[..3])))
                    {
                        throw new ApplicationException("No network interface on the address's network.");
                    }

                    _sendingSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream,
                        ProtocolType.Tcp);

                    IAsyncResult asyncRes = _sendingSocket.BeginConnect(ipEndPoint, null, null);
                    // Waits up to 1 second for the connection. The wait result is not used;
                    // Connected decides below.
                    asyncRes.AsyncWaitHandle.WaitOne(1000, true);

                    if (_sendingSocket.Connected)
                    {
                        _sendingSocket.EndConnect(asyncRes);
                    }
                    else
                    {
                        // An unreachable or refusing peer ends up here and the call returns 1.
                        throw new ApplicationException("Failed to connect server.");
                    }

                    // This is so that software will be able to send data within its own environment;
                    // the frame is sent once, from the first interface that matches.
                    foreach (var networkInterface in DynamicVars)
                    {
                        // The frame carries the matching local interface's address and port as
                        // reply-to information, so the receiver knows where to answer.
                        if (networkInterface.ReceivingAddress.Contains(address[..3]))
                        {
                            string package = "";
                            package += "!";
                            package += "(" + networkInterface.ReceivingAddress + ":" + networkInterface.ReceivingPort +
                                       ")";
                            package += "<" + command + ">";
                            int dataLength;
                            if (data != null)
                            {
                                package += "[" + data.Length + "]";
                                dataLength = data.Length;
                            }
                            else
                            {
                                package += "[0]";
                                dataLength = 0;
                            }

                            var sentBuffer = Encoding.ASCII.GetBytes(package);
                            var endBuffer = Encoding.ASCII.GetBytes(Environment.NewLine);
                            // Total length is header plus payload plus newline. Example: a 30-byte
                            // header, 4 data bytes and "\r\n" make 36 bytes, with the payload at
                            // offset 30 and the newline at 34.
                            var buffer = new byte[sentBuffer.Length + dataLength + endBuffer.Length];

                            // Copy in the package data into the buffer taking into account if any data exists about size
                            Array.Copy(sentBuffer, 0, buffer, 0, sentBuffer.Length);

                            if (data != null)
                            {
                                Array.Copy(data, 0, buffer, sentBuffer.Length, dataLength);
                            }

                            Array.Copy(endBuffer, 0, buffer, sentBuffer.Length + dataLength, endBuffer.Length);

                            // The single Send hands the whole frame to the socket, so no other
                            // frame on this connection can appear between header and payload.
                            _sendingSocket.Send(buffer);
                            break;
                        }
                    }

                    _sendingSocket.Shutdown(SocketShutdown.Both);
                    // Reuses the constant's value of 100 as the Close timeout, which this overload
                    // treats as seconds allowed for queued data to be sent.
                    _sendingSocket.Close(NumberOfPermittedClients);
                    return 0;
                }
                catch (Exception e)
                {
                    try
                    {
                        // Closes the socket from the failed attempt; errors from that close are
                        // ignored so the original error is the one logged.
                        _sendingSocket?.Close();
                    }
                    catch
                    {
                        // ignored
                    }

                    // The command name is logged, while the caller only sees 1.
                    _loggingService.Log("Failed to Send_Data to the device. Command: " + command + " => " + e.Message);
                    return 1;
                }
            }
        }

        /// <summary>
        /// Almost like processing a micro controllers data
        /// </summary>
        /// <param name="tcpInfo">IP:PORT</param>
        /// <param name="identifier">Command</param>
        /// <param name="input">Data</param>
        /// <returns></returns>
        private static async Task<int> Command_Tree(string tcpInfo, string identifier, byte[] input)
        {
            tcpInfo = tcpInfo.Replace("(", "");
            tcpInfo = tcpInfo.Replace(")", "");

            // identifier still has its angle brackets from the parser, which is why every case
            // label below is written as "<Name>".
            switch(identifier)
            {
                #region ClientCommands

                case "<DeviceInfo>":
                {
                    if (input != null)
                    {
                        // The payload is deserialized with the TypeConvertor binder into a list;
                        // its first three items are cast to strings and the fourth to an int, and
                        // they are passed in that order to the Device constructor.
                        var ms = new MemoryStream(input);
                        BinaryFormatter bf = new BinaryFormatter {Binder = new TypeConvertor()};
                        var infoPacket = (IList<object>)bf.Deserialize(ms);
                        var discoveredDevice = new Device((string)infoPacket[0], (string)infoPacket[1], (string)infoPacket[2], (int)infoPacket[3]);

                        // Replies are handled on several threads at once, so the list is checked
                        // and filled on the UI thread, in step with the list box that it indexes.
                        MainWindow.Main.Dispatcher.Invoke(() =>
                        {
                            // A device is added only if no stored entry matches all four fields.
                            // Example: the same device answering a second broadcast with the same
                            // name, serial, address and port is skipped; a change in any one field
                            // adds a new entry.
                            if (!DeviceList.Any(storedDevice => 
                                    storedDevice.DeviceSn == discoveredDevice.DeviceSn &&
                                        storedDevice.DeviceIp == discoveredDevice.DeviceIp &&
                                            storedDevice.DeviceName == discoveredDevice.DeviceName &&
                                                storedDevice.DevicePort == discoveredDevice.DevicePort))
                            {
                                DeviceList.Add(discoveredDevice);
                                TextBlock deviceInfoTxBx = new TextBlock
                                {
                                    Foreground = Brushes.White,
                                    Background = Brushes.Transparent,
                                    Text = $"Device: {discoveredDevice.DeviceName}, SN: {discoveredDevice.DeviceSn} @ {discoveredDevice.DeviceIp} : {discoveredDevice.DevicePort}",
                                };
                                MainWindow.Main.LstBx_Discovered_Devices.Items.Add(deviceInfoTxBx);
                            }
                        });
                    }
                    else
                    {
                        _loggingService.Log("No input data received for DeviceInfo command.");
                    }

                    break;
                }

                #endregion

                #region SlaveDeviceCommands

                case "<Image>":
                {
                    // The buffer is stored before the flag is cleared, so when GetRawImage sees
                    // the flag drop, the new frame is already in place.
                    ImageProcessing.MeasurementImageBuffer = input;
                    _awaitingImageFrame = false;
                    break;
                }

                case "<Measure>":
                {
                    MainWindow.Main.Dispatcher.Invoke(() =>
                    {
                        // Setting the count to "1" and then pressing the multi-sample handler runs
                        // a single measurement through the same path as MultiMeasure.
                        MainWindow.Main.TxBx_Multiple_Sample_Count.Text = "1";
                        MainWindow.Main.Btn_Take_Multiple_Samples_Click(new object(), new RoutedEventArgs());
                    });

                    break;
                }

                case "<MultiMeasure>":
                {
                    MainWindow.Main.Dispatcher.Invoke(() =>
                    {
                        // Runs with whatever sample count the text box already holds.
                        MainWindow.Main.Btn_Take_Multiple_Samples_Click(new object(), new RoutedEventArgs());
                    });

                    break;
                }

                case "<Tare>":
                {
                    // Invoke with an async lambda returns the lambda's Task once it reaches its
                    // first await; awaiting that Task waits for the whole tare sequence.
                    // ConfigureAwait(false) lets the rest of this method continue off the UI
                    // thread.
                    await MainWindow.Main.Dispatcher.Invoke(async () =>
                    {
                        // A nonzero return from the style change is treated as having no
                        // connection to the primary instrument: remote mode is switched off and
                        // all buttons are left disabled.
                        if (UiControls.Instance.Change_Button_Styles(MainWindow.Main.Btn_Tare_Instrument, "TareWaitStyle") != 0)
                        {
                            AppService.Instance.RemoteMode = false;
                            _messageBoxService.ShowInformation("Cannot connect to Primary instrument");
                            UiControls.Instance.Reset_UI();
                            UiControls.Instance.Disable_All_Buttons();
                        }
                        else
                        {
                            UiControls.Instance.Disable_All_Buttons();
                            UiControls.Instance.GeneralUiBindings.MeasurementStatus = "Working";
                            // Buttons stay disabled and the status reads Working until the tare
                            // finishes; then the status returns to Idle and the buttons are
                            // enabled again.
                            await MeasurementProcedures.Tare_Instrument_Async(AppService.SamplesPerTare, AppService.Instance.PelsalorDevice);
                            UiControls.Instance.GeneralUiBindings.MeasurementStatus = "Idle";
                            UiControls.Instance.Reset_UI();
                            UiControls.Instance.Enable_All_Buttons();
                        }
                    }).ConfigureAwait(false);
                    break;
                }

                case "<SyncSettings>":
                {
                    BinaryFormatter bf = new BinaryFormatter {Binder = new TypeConvertor()};

                    if (input != null)
                    {
                        // The stream is disposed asynchronously when this block ends.
                        await using var ms = new MemoryStream(input);
                        try
                        {
                            // Each element is expected to be a Keyed_Object; an element of another
                            // type, or a value of the wrong type for its key, throws an
                            // InvalidCastException caught below.
                            var packet = (IList<object>)bf.Deserialize(ms);

                            foreach (var keyedObject in packet)
                            {
                                var keyObject = ((Keyed_Object)keyedObject).Key;

                                // Keys not listed here are skipped without error. Values assigned
                                // before a failing element stay set.
                                switch (keyObject)
                                {
                                    case "Serial_Number":
                                    {
                                        AppService.Instance.PelsalorDevice!.SerialNumber =
                                            (string)((Keyed_Object)keyedObject).Value;
                                        break;
                                    }

                                    case "ASTM_Correction_Points":
                                    {
                                        AppService.Instance.PelsalorDevice!.AstmCorrectionPoints =
                                            (double[][])((Keyed_Object)keyedObject).Value;
                                        break;
                                    }

                                    case "Dark_Value":
                                    {
                                        AppService.Instance.PelsalorDevice!.DarkValue =
                                            (int)((Keyed_Object)keyedObject).Value;
                                        break;
                                    }

                                    case "Camera_Sensor_Width":
                                    {
                                        AppService.Instance.PelsalorDevice!.CameraWidth =
                                            (int)((Keyed_Object)keyedObject).Value;
                                        break;
                                    }

                                    case "Camera_Sensor_Height":
                                    {
                                        AppService.Instance.PelsalorDevice!.CameraHeight =
                                            (int)((Keyed_Object)keyedObject).Value;
                                        break;
                                    }

                                    case "Camera_Sensor_BitsPP":
                                    {
                                        AppService.Instance.PelsalorDevice!.CameraBitsPerPixel =
                                            (int)((Keyed_Object)keyedObject).Value;
                                        break;
                                    }

                                    case "Camera_Sensor_BytesPP":
                                    {
                                        AppService.Instance.PelsalorDevice!.CameraBytesPerPixel =
                                            (int)((Keyed_Object)keyedObject).Value;
                                        break;
                                    }
                                }
                            }

                            // The primary instrument has answered with its settings, so it counts
                            // as connected.
                            AppService.Instance.PelsalorDevice!.IsConnected = true;
                            // Reached only if every element was applied, so a failed cast leaves
                            // IsConnected as it was and skips the settings refresh and button
                            // changes.
                            AppService.Instance.GetDeviceSettings();

                            UiControls.Instance.Reset_UI();
                            UiControls.Instance.Enable_Startup_Buttons();
                        }
                        catch (Exception e)
                        {
                            // Only the error code is shown to the user; the exception message goes
                            // to the log.
                            _loggingService.Log("Error Code [17] - " + e.Message);
                            _messageBoxService.ShowError("Error Code [17]");
                        }
                    }
                    else
                    {
                            _loggingService.Log("No input data received for SyncSettings command.");
                    }

                    break;
                }

                case "<Sync_UI>":
                {
                    if (input != null)
                    {
                        var ms = new MemoryStream(input);
                        BinaryFormatter bf = new BinaryFormatter {Binder = new TypeConvertor()};
                        // Expects the two-element list [method name, value] that Sync_UI_Element
                        // serializes on the sending side, and passes both to SyncUi.
                        IList<object> tempDeserializedOutput = (IList<object>)bf.Deserialize(ms);
                        UiControls.Instance.SyncUi((string)tempDeserializedOutput[0], tempDeserializedOutput[1]);
                    }
                    else
                    {
                        _loggingService.Log("No input data received for Sync_UI command.");
                    }

                    break;
                }

                case "<DispHaze>":
                {
                    if (input == null)
                    {
                        _loggingService.Log("No input data received for DispHaze command.");
                        return 1;
                    }
                    
                    // Only the first byte counts: 0 hides the plate display and 1 shows it; any
                    // other value changes nothing.
                    switch (input[0])
                    {
                        case 0x00:
                            UiControls.Instance.Update_ASTM_Plate_Display(false);
                            break;

                        case 0x01:
                            UiControls.Instance.Update_ASTM_Plate_Display(true);
                            break;
                    }

                    break;
                }

                #endregion

                #region ExternalCommands

                case "<EXT_Connect_Response>":
                {
                    if (input != null)
                    {
                        // The payload is the slot number as UTF-8 text, the same text
                        // ConnectToExternalDevice sent. Example: "3" marks ExternalDevices[3] as
                        // connected. An index past the end, such as "7" with five slots, or an
                        // empty slot, is ignored; text that isn't a number throws.
                        var index = int.Parse(Encoding.UTF8.GetString(input));
                        if (ExternalDevices.Count > index)
                        {
                            var foundDevice = ExternalDevices[index];
                            if (foundDevice != null)
                            {
                                foundDevice.DeviceConnected = true;
                            }
                        }
                    }
                    else
                    {
                        _loggingService.Log("No input data received for EXT_Connect_Response command.");
                    }

                    break;
                }


                // Each EXT_Results_Column_N command stores its payload as UTF-8 text in
                // UserData[N-1], so column 1 goes to index 0 and column 10 to index 9; a frame
                // without input leaves the previous value.
                case "<EXT_Results_Column_1>":
                {
                    if (input != null)
                    {
                        UserData[0] = Encoding.UTF8.GetString(input);
                    }
                    break;
                }

                case "<EXT_Results_Column_2>":
                {
                    if (input != null)
                    {
                        UserData[1] = Encoding.UTF8.GetString(input);
                    }
                    break;
                }

                case "<EXT_Results_Column_3>":
                {
                    if (input != null)
                    {
                        UserData[2] = Encoding.UTF8.GetString(input);
                    }
                    break;
                }

                case "<EXT_Results_Column_4>":
                {
                    if (input != null)
                    {
                        UserData[3] = Encoding.UTF8.GetString(input);
                    }
                    break;
                }

                case "<EXT_Results_Column_5>":
                {
                    if (input != null)
                    {
                        UserData[4] = Encoding.UTF8.GetString(input);
                    }
                    break;
                }

                case "<EXT_Results_Column_6>":
                {
                    if (input != null)
                    {
                        UserData[5] = Encoding.UTF8.GetString(input);
                    }
                    break;
                }

                case "<EXT_Results_Column_7>":
                {
                    if (input != null)
                    {
                        UserData[6] = Encoding.UTF8.GetString(input);
                    }
                    break;
                }

                case "<EXT_Results_Column_8>":
                {
                    if (input != null)
                    {
                        UserData[7] = Encoding.UTF8.GetString(input);
                    }
                    break;
                }

                case "<EXT_Results_Column_9>":
                {
                    if (input != null)
                    {
                        UserData[8] = Encoding.UTF8.GetString(input);
                    }
                    break;
                }

                case "<EXT_Results_Column_10>":
                {
                    if (input != null)
                    {
                        // The last of the ten columns fills the last of UserData's ten entries.
                        UserData[9] = Encoding.UTF8.GetString(input);
                    }
                    break;
                }

                #endregion
            }

            return 0;
        }

        /// <summary>
        /// Sends one UI change to the primary device as a serialized [method, value] list, which
        /// the receiving side's Sync_UI case turns back into a SyncUi call. Returns 1 when slot 0
        /// is empty; otherwise returns Send_Data's result.
        /// </summary>
        public static int Sync_UI_Element(string method, object value)
        {
            // No binder is set here; the binder is only used on the deserializing side in
            // Command_Tree.
            BinaryFormatter bf = new BinaryFormatter();
            var ms = new MemoryStream();
            IList<object?> data = new List<object?> { method, value };
            bf.Serialize(ms, data);
            // GetBuffer returns the stream's underlying array, whose length can be larger than the
            // bytes written; the whole array is sent as the payload.
            byte[] tcpAggregate = ms.GetBuffer();

            if (PrimaryDevices[0] == null)
            {
                _messageBoxService.ShowError("Primary Device in slot-0 is not set.");
                return 1;
            }
            else
            {
                return Send_Data("Sync_UI", PrimaryDevices[0]?.DeviceIp ?? "0.0.0.0", PrimaryDevices[0]?.DevicePort ?? 0, tcpAggregate);
            }
        }

        /// <summary>
        /// Sends "Sync" and then "DispHaze" with no payload to the chosen primary device, and stops
        /// with 1 at the first send that fails, leaving remote mode unchanged. Replies come back
        /// later on new connections handled by Command_Tree; this method doesn't wait for them. As
        /// initialized, PrimaryDevices has only slot 0; any other index throws, and the catch
        /// reports it and returns 1.
        /// </summary>
        public static int ConnectToPrimaryInstrument(int deviceSlotNumber)
        {
            try
            {
                if (PrimaryDevices[deviceSlotNumber] == null)
                {
                    _messageBoxService.ShowError($"Primary Device in slot-{deviceSlotNumber} is not set.");
                    return 1;
                }

                if (Send_Data("Sync", PrimaryDevices[deviceSlotNumber]?.DeviceIp ?? "0.0.0.0",
                        PrimaryDevices[deviceSlotNumber]?.DevicePort ?? 0, null) != 0)
                {
                    return 1;
                }

                if (Send_Data("DispHaze", PrimaryDevices[deviceSlotNumber]?.DeviceIp ?? "0.0.0.0",
                        PrimaryDevices[deviceSlotNumber]?.DevicePort ?? 0, null) != 0)
                {
                    return 1;
                }

                // Remote mode is switched on only after both sends succeeded.
                AppService.Instance.RemoteMode = true;

                // The result of this send is not checked, so the method still returns 0 if it
                // fails.
                Sync_UI_Element("x3", "1");

                // Need to synchronously grab the native window, it could otherwise return Null
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Done through the application dispatcher because this method can be called
                    // from a non-UI thread.
                    MainWindow.Main.TxBx_Multiple_Sample_Count.Text = "x1";
                });

                return 0;
            }
            catch (Exception e)
            {
                _messageBoxService.ShowError(e.Message);
                _loggingService.Log("Error Connecting to Primary Device - " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Sends "EXT_Connect" with the slot number as UTF-8 text, for example slot 2 as "2". The
        /// slot is marked as connected only when EXT_Connect_Response brings that number back. The
        /// send result is ignored, and errors such as an out-of-range slot are shown in a dialog.
        /// </summary>
        public static void ConnectToExternalDevice(int deviceSlotNumber)
        {
            try
            {
                if (ExternalDevices[deviceSlotNumber] == null)
                {
                    _messageBoxService.ShowError($"External Device in slot-{deviceSlotNumber} is not set.");
                    return;
                }

                Send_Data("EXT_Connect", ExternalDevices[deviceSlotNumber]?.DeviceIp ?? "0.0.0.0",
                    ExternalDevices[deviceSlotNumber]?.DevicePort ?? 0,
                    Encoding.UTF8.GetBytes(deviceSlotNumber.ToString()));
            }
            catch (Exception e)
            {
               _messageBoxService.ShowError(e.Message);
            }
        }

        public static void BroadcastToExternalDevices(string command, byte[] toSend)
        {
            foreach (var extDevice in ExternalDevices)
            {
                // The property pattern skips empty slots as well as devices not marked connected.
                if (extDevice is {DeviceConnected: true})
                {
                    // Sends go one device at a time through Send_Data's lock, and each unreachable
                    // device can wait up to the 1-second connect timeout.
                    if (Send_Data(command, extDevice.DeviceIp, extDevice.DevicePort, toSend) != 0)
                    {
                        // if the send is unsuccessful assume the client connection has been lost and exclude it from future transmissions
                        extDevice.DeviceConnected = false;
                    }
                }
            }
        }

        /// <summary>
        /// Starts device discovery. It must be called on the UI thread, because it clears the list
        /// box directly before clearing DeviceList, which keeps the two aligned. A pool task then
        /// broadcasts "Identify" with no payload, and the answers come back as DeviceInfo frames
        /// through Command_Tree.
        /// </summary>
        public static void GetDeviceList()
        {
            MainWindow.Main.LstBx_Discovered_Devices.Items.Clear();
            DeviceList.Clear();
            Task.Run(() =>
            {
                // Covers the dynamic port range from 49152 to 65535, which is 16384 ports, each
                // sent to every interface's broadcast address; a port's failure return is ignored
                // and the loop goes on.
                for (int port = 49152; port <= 65535; port++)
                {
                    BroadcastData("Identify", port, null);
                }

                // The refresh animation stops when sending is done, not when replies stop
                // arriving; later DeviceInfo replies are still added.
                UiControls.Instance.GeneralUiBindings.RefreshButtonRotationOn = false;
            });
        }

        /// <summary>
        /// Asks the primary device for one image frame and blocks until the Image frame arrives
        /// through Command_Tree or about 10 seconds pass. It returns the shared
        /// MeasurementImageBuffer, or null when no device is set, the send fails or the wait times
        /// out; callers must handle null.
        /// </summary>
        public static byte[] GetRawImage()
        {
            lock (_imageGrabLockObj)
            {
                try
                {
                    // Uses the first slot; an empty slot, empty address or port 0 is refused
                    // before anything is sent.
                    var device = PrimaryDevices.FirstOrDefault();
                    
                    if (device == null || string.IsNullOrEmpty(device.DeviceIp) || device.DevicePort == 0)
                    {
                        _messageBoxService.ShowError("Primary Device is not set or not connected.");
                        return null;
                    }

                    // Set before the request is sent, so an Image reply that arrives quickly
                    // clears it after this point and is not lost.
                    _awaitingImageFrame = true;

                    if (Send_Data("Image", device.DeviceIp, device.DevicePort, null) != 0)
                    {
                        throw new Exception("Send_Data returned with 1");
                    }

                    var timeOutCheck = 0;

                    while (_awaitingImageFrame)
                    {
                        // Ten-second limit: polling every 10 ms, this is reached after about 1000
                        // polls, and the throw goes to the catch, which returns null.
                        if (timeOutCheck >= 10000)
                        {
                            throw new Exception();
                        }

                        Thread.Sleep(10);
                        timeOutCheck += 10;
                    }

                    // This is the shared buffer, so a later Image frame replaces what the field
                    // refers to.
                    return ImageProcessing.MeasurementImageBuffer;
                }
                catch (Exception e)
                {
                    _loggingService.Log("Error Code [11] - " + e.Message);
                    _messageBoxService.ShowError("Error Code [11]");
                    return null;
                }
            }
        }

        /// <summary>
        /// Acts only in remote mode. It sends the value as UTF-8 text to the first primary slot,
        /// pauses, then stores the value both as text and as a parsed int. The send result is not
        /// checked, and a value that isn't a number throws from int.Parse after it has already been
        /// sent.
        /// </summary>
        public static void SetIntegrationTime(string value)
        {
            // If (in remote mode)
            if (AppService.Instance.RemoteMode)
            {
                var device = PrimaryDevices.FirstOrDefault();
                if (device == null || string.IsNullOrEmpty(device.DeviceIp) || device.DevicePort == 0)
                {
                    _messageBoxService.ShowError("Primary Device is not set or not connected.");
                    return;
                }
                Send_Data("Set_Integration_Time", device.DeviceIp, device.DevicePort,
                    Encoding.UTF8.GetBytes(value));
                // The pause is the value divided by 500 in integer milliseconds. Example: "10000"
                // gives 20 ms and "250" gives 0 ms.
                Thread.Sleep(int.Parse(value) / 500);

                AppService.Instance.PelsalorDevice.CameraIntegrationTime = value;
                AppService.Instance.PelsalorDevice.IntegrationTime = int.Parse(value);
            }
        }

        /// <summary>
        /// Slot in ports/IPs here to replace the passed in host IP and port data.
        /// <br/> `.ReceivingGateway[]` is also an option to only broadcast out to only the devices connected to the gateway of the network adapter.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="port"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private static int BroadcastData(string command, int port, byte[] data)
        {
            // Sends the same frame as Send_Data, but as a UDP broadcast to each local subnet, with
            // that interface's own address and port as the reply-to section. Returns 0 when every
            // interface was sent to, including when there are none, and 1 on the first exception;
            // later interfaces are then skipped.
            try
            {
                foreach (var networkInterface in DynamicVars)
                {
                    // A new socket for each interface and each call, with Command_Tree as its
                    // callback like the receiving sockets.
                    _broadCastSendSocket = new UdpSocket(Command_Tree);
                    
                    /*
                    * Here we compute the broadcast address and then send that as its own variable to
                    * the socket client call. The client can now create multiple connections to the
                    * appropriate network broadcast IP/mask on each NIC. Thanks to https://stackoverflow.com/questions/8627154/ for the method we are using here
                    */

                    string[] ipPart = networkInterface.ReceivingAddress.Split('.');
                    string[] maskPart = networkInterface.ReceivingMask.Split('.');
                    var broadcastIP = new ArrayList();

                    for (int i = 0; i < 4; i++)
                    {
                        var ip = int.Parse(ipPart[i]);
                        var mask = int.Parse(maskPart[i]) ^ 255;
                        broadcastIP.Add((ip | mask).ToString());
                    }

                    string queryIP = $"{broadcastIP[0]}.{broadcastIP[1]}.{broadcastIP[2]}.{broadcastIP[3]}";

                    // Supplying a TCP formatted address to send broadcast UDP messages.
                    _broadCastSendSocket.Client(queryIP, port);

                    string package = "";
                    package += "!";
                    package += "(" + networkInterface.ReceivingAddress + ":" + networkInterface.ReceivingPort + ")";
                    package += "<" + command + ">";

                    int dataLength;

                    if (data != null)
                    {
                        package += "[" + data.Length + "]";
                        dataLength = data.Length;
                    }
                    else
                    {
                        package += "[0]";
                        dataLength = 0;
                    }

                    byte[] sentBuffer = Encoding.ASCII.GetBytes(package);
                    byte[] endBuffer = Encoding.ASCII.GetBytes(Environment.NewLine);
                    // Same layout as Send_Data: header, then payload, then newline, with the
                    // buffer length being the sum of the three.
                    byte[] buffer = new byte[sentBuffer.Length + dataLength + endBuffer.Length];

                    // Copy in the package data into the buffer taking into account if any data exists about size
                    Array.Copy(sentBuffer, 0, buffer, 0, sentBuffer.Length);

                    if (data != null)
                    {
                        Array.Copy(data, 0, buffer, sentBuffer.Length, dataLength);
                    }


                    Array.Copy(endBuffer, 0, buffer, sentBuffer.Length + dataLength, endBuffer.Length);

                    // Sent once per interface to that subnet's broadcast address on the given
                    // port.
                    _broadCastSendSocket.Send(buffer);
                }
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }
    }
}
