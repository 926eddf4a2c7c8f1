// Stands in for the VSIM Application so that the client's commands can run here; it is not the VSIM Application.
// It listens on TCP port 8080, prints each message it gets and answers it at once with one line that names it.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;


namespace VsimStandIn
{
    class Program
    {
		private static void Main(string[] args)
		{
			TcpListener listener = new TcpListener (IPAddress.Any, 8080);
			listener.Start ();
			Console.WriteLine ("VSIM stand-in listening on port 8080.");
			byte[] buffer = new byte[4096];
			while(true){
				using (Socket client = listener.AcceptSocket ()) {
					Console.WriteLine ("Client connected.");
					try {
						int recBytes;
						while((recBytes = client.Receive (buffer)) > 0){
							string msg = Encoding.UTF8.GetString (buffer, 0, recBytes);
							if(msg == "0\x01\x03"){
								Console.WriteLine ("Client disconnected.");
								break;
							}
							Console.WriteLine ("Received: " + msg);
							client.Send (Encoding.UTF8.GetBytes ("VSIM: " + msg + " done"));
						}
					} catch (SocketException ex) {
						Console.WriteLine (ex.Message);
					}
				}
			}
		}
    }
}
