/*
 * A console TCP client asks for a remote IPv4 address and then loops, reading commands and sending
 * the recognized ones to port 8080. "localhost" is resolved to the machine's first IPv4 address,
 * or to loopback if it has none. Main connects lazily before each send, and Connect starts an
 * asynchronous receive chain in ReceiveData that prints each chunk and re-arms itself. Main and
 * the callback share the volatile isReceived flag: Main clears it after sending and waits until
 * ReceiveData sets it again. When the connection drops, ReceiveData puts a fresh unconnected
 * socket in serverSocket so a later command can reconnect.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Text;


namespace ClientSoc
{
    class Program
    {
		/// <summary>
		/// Travels through BeginReceive's state argument so the callback can end the receive on the
		/// right socket and re-arm it with the same buffer.
		/// </summary>
		public class AsyncObject
        {
            public byte[] Buffer;
            public Socket WorkingSocket;
            public readonly int BufferSize;
            public AsyncObject(int bufferSize)
            {
                this.BufferSize = bufferSize;
                this.Buffer = new byte[this.BufferSize];
            }
			
			public AsyncObject (int buffersize, Socket tempSocket) : this (buffersize)
			{
				WorkingSocket = tempSocket;	
			}
      
            public void ClearBuffer()
            {
                // BufferSize always equals Buffer.Length here, because the constructor sizes the
                // array from it.
                Array.Clear(Buffer, 0, BufferSize);
            }
        }
		
		static int port = 8080;
		
		private static Socket serverSocket;
		
		static string remote_address;
		/// <summary>
		/// Written on the receive callback's thread and read in Main's wait loop, hence volatile;
		/// true means no reply is pending, so the first prompt appears at once.
		/// </summary>
		static volatile bool isReceived=true;
		
		private static void AppendText(string message)
		{
			Console.WriteLine (message);
		}
		
		private static void initfunc()
		{
			try {
				serverSocket = new Socket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				Console.WriteLine ("Please Enter Remote IP Address to operate VSIM Application");
				remote_address = Console.ReadLine ().Trim ();
				if (remote_address.ToLower ().Trim () == "localhost")
				{
					IPAddress ipAddr = null;
					IPHostEntry ipEntry = Dns.GetHostEntry(Dns.GetHostName());

					// Takes the first IPv4 entry only, since the socket is created for
					// InterNetwork and cannot use IPv6 addresses.
					foreach(IPAddress addr in ipEntry.AddressList)
					{
    					if (addr.AddressFamily == AddressFamily.InterNetwork)
					    {
					        ipAddr = addr;
					        break;
					    }
					}
					if (ipAddr == null)
					{
						ipAddr = IPAddress.Loopback;
					}
					remote_address = ipAddr.ToString();
				}
			} catch (Exception ex) {
				Console.WriteLine (ex.Message);
			} 
		}
		
		private static void Disconnect()
		{
			try
			{
				if (serverSocket != null && serverSocket.Connected)
				{
					// The fixed byte sequence is sent before closing; closing and nulling happen
					// only while connected, so exiting unconnected does nothing.
					byte[] msg = Encoding.UTF8.GetBytes ("0\x01\x03");
					serverSocket.Send(msg);
					AppendText("Disconnected from VSIM Application.");
					serverSocket.Close();
					serverSocket=null;
				}
			}
            catch (Exception ex)
            {
				Console.WriteLine(ex.Message);
            } 
		}
		
		private static void Connect()
		{
            try
            {
				if(port >65535 || port<0){
	                 Console.WriteLine("Incorrect Port Number!");
	                 return;
		        }
				try {
					// On a SocketException no receive is started, so Main still sees Connected as
					// false and skips the send.
					serverSocket.Connect (remote_address, port);
				} catch (SocketException ex) {
					Console.WriteLine ("Connecting Failed.\nError : " + ex.Message);
					return;
				}
                Thread.Sleep(500);
				AppendText("Connected to VSIM Application.");
				AsyncObject ao = new AsyncObject(4096, serverSocket);
                // Only one receive is outstanding at a time, because ReceiveData posts the next
                // one only after handling the current chunk.
                serverSocket.BeginReceive(ao.Buffer, 0, ao.BufferSize, SocketFlags.None, ReceiveData, ao);
            }
            catch (Exception ex)
            {
            	Console.WriteLine(ex.Message);
            }  
		}
		
		
		private static void ReceiveData(IAsyncResult asyncResult)
        {
            try{
            	AsyncObject ao = (AsyncObject)asyncResult.AsyncState;
                int recBytes;
                try
                {
                    // Any failure of EndReceive is handled exactly like the peer closing the
                    // connection.
                    recBytes = ao.WorkingSocket.EndReceive(asyncResult);
                }
                catch
                {
                    recBytes = 0;
                }
                // A closed Socket cannot be connected again, so a new one replaces it. isReceived
                // is set so that Main's wait loop ends instead of hanging after a lost connection.
                if (recBytes == 0)
                {
                    // A receive error, or VSIM closed the connection.
                    ao.WorkingSocket.Close();
                    serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    isReceived = true;
                    return;
                }
                
                // Each chunk is decoded and printed on its own. A reply that spans several reads
                // prints in pieces, and the first piece already releases the prompt.
                string msg = Encoding.UTF8.GetString(ao.Buffer, 0, recBytes);
	// Message Output
                try
                {
                    isReceived = true;
                    System.Console.WriteLine(msg);
                    
                } catch {}
                
                ao.ClearBuffer();
                try
                {
                    ao.WorkingSocket.BeginReceive(ao.Buffer, 0, ao.BufferSize, SocketFlags.None, ReceiveData, ao);
                }
                catch
                {
                    // isReceived was already set for this chunk, so Main continues and reconnects
                    // on the next command.
                    ao.WorkingSocket.Close();
                    serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                }
            }
            catch(Exception ex){
            	Console.WriteLine(ex.Message);
            }

        }
		
		
		private static void SendText(string message) 
		{
            try
            {
	           byte[] msg = Encoding.UTF8.GetBytes ( message);
	           serverSocket.Send(msg);
            }
            catch(Exception ex)
            {
            	Console.WriteLine(ex.Message);
            }
		}

		private static void Main(string[] args)
		{
			try
			{
				string str="";
				initfunc();
				while(true){
					// Holds the prompt until ReceiveData reports a reply chunk or a lost
					// connection after the last send.
					if(!isReceived){
						while(!isReceived);
					}
					Thread.Sleep(20);
					Console.WriteLine("");
					Console.WriteLine("Please Enter Command to Execute:");
					// Commands are lowercased, so they match without regard to case. "open" is
					// matched with Contains, so a line such as "open x" is accepted and the whole
					// lowercased line is sent.
					str = Console.ReadLine().ToLower().Trim();
					
					if(str.Contains("open"))
					{
						// Every command branch follows the same pattern: connect if needed, then
						// clear isReceived only when a send will actually happen, so a failed
						// connect never blocks the prompt.
						if(!serverSocket.Connected)
						{
							Connect();
						}
						if(serverSocket.Connected){
							isReceived = false;
							SendText(str);
						}
					} else if(str=="connect") {
						if(!serverSocket.Connected)
						{
							Connect();
						}
						if(serverSocket.Connected){
							isReceived = false;
							SendText(str);
						}
					} else if(str=="run") {
						if(!serverSocket.Connected)
						{
							Connect();
						}
						if(serverSocket.Connected){
							isReceived = false;
							SendText(str);
						}
					} else if(str=="pause") {
						if(!serverSocket.Connected)
						{
							Connect();
						}
						if(serverSocket.Connected){
							isReceived = false;
							SendText(str);
						}
					} else if(str=="resume") {
						if(!serverSocket.Connected)
						{
							Connect();
						}
						if(serverSocket.Connected){
							isReceived = false;
							SendText(str);
						}
					} else if(str=="stop") {
						if(!serverSocket.Connected)
						{
							Connect();
						}
						if(serverSocket.Connected){
							isReceived = false;
							SendText(str);
						}
					} else if(str=="disconnect") {
						// "disconnect" is sent to the server like any other command; only "exit"
						// calls Disconnect and ends the loop.
						if(!serverSocket.Connected)
						{
							Connect();
						}
						if(serverSocket.Connected){
							isReceived = false;
							SendText(str);
						}
					} else if(str=="close") {
						if(!serverSocket.Connected)
						{
							Connect();
						}
						if(serverSocket.Connected){
							isReceived = false;
							SendText(str);
						}
					} else if (str=="exit"){
						Disconnect();
						break;
					} else {
						// Invalid input is not sent and leaves isReceived true, so the next prompt
						// follows immediately.
						Console.WriteLine("\"" + str + "\" is invalid command!");
					}

					
				}
			}
			catch (Exception exp)
			{
				Console.WriteLine(exp.Message);
			}
		}
	
	
    }
}
