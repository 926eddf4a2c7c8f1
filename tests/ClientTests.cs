using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Xunit;


namespace ClientSoc.Tests
{
    // All tests in one class, so that they run one after another: each one needs port 8080 to itself.
    public class ClientTests
    {
		// A program started from its built dll, as a user runs it, with its input and output redirected.
		class Run : IDisposable
		{
			readonly Process process;
			readonly StringBuilder output = new StringBuilder ();

			public Run (string dll)
			{
				ProcessStartInfo info = new ProcessStartInfo ("dotnet", dll);
				// The bare dll names given to Run resolve against this test output directory.
				info.WorkingDirectory = AppContext.BaseDirectory;
				info.RedirectStandardInput = true;
				info.RedirectStandardOutput = true;
				process = Process.Start (info);
				// This handler runs on another thread, so it shares the lock used by Output; at
				// end of stream e.Data is null and adds an empty line.
				process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine (e.Data); };
				// Reading starts only after the handler is attached, so no line is read without
				// being recorded.
				process.BeginOutputReadLine ();
			}

			public string Output { get { lock (output) return output.ToString (); } }

			public void Type (params string[] lines)
			{
				foreach (string line in lines)
					process.StandardInput.WriteLine (line);
			}

			public void WaitFor (string text)
			{
				DateTime deadline = DateTime.Now.AddSeconds (20);
				while (!Output.Contains (text)) {
					Assert.True (DateTime.Now < deadline, "No \"" + text + "\" in:\n" + Output);
					Thread.Sleep (20);
				}
			}

			public void WaitForEnd ()
			{
				Assert.True (process.WaitForExit (20000), "The program did not end:\n" + Output);
				// The untimed wait lets the asynchronous output reader finish, so Output holds
				// every line printed.
				process.WaitForExit ();
			}

			public void Dispose ()
			{
				// Kill(true) also ends any child processes.
				if (!process.HasExited)
					process.Kill (true);
				process.WaitForExit ();
			}
		}

		static Run Client () { return new Run ("SocketCommandLineClient.dll"); }

		static Run StandIn ()
		{
			Run vsim = new Run ("VsimStandIn.dll");
			vsim.WaitFor ("listening");
			return vsim;
		}

		[Fact]
		public void AnUnknownCommandIsRefused ()
		{
			using (Run client = Client ()) {
				client.Type ("127.0.0.1", "foo", "", "exit");
				client.WaitForEnd ();
				Assert.Contains ("\"foo\" is invalid command!", client.Output);
				Assert.Contains ("\"\" is invalid command!", client.Output);
				Assert.DoesNotContain ("Connect", client.Output);
			}
		}

		[Fact]
		public void CommandsReachVsim ()
		{
			string[] commands = { "open model.sim", "connect", "run", "pause", "resume", "stop", "disconnect", "close" };
			using (Run vsim = StandIn ())
			using (Run client = Client ()) {
				client.Type ("127.0.0.1");
				client.Type (commands);
				client.Type ("exit");
				client.WaitForEnd ();
				string output = client.Output;
				// Splitting gives one piece more than there are matches, so the phrase must appear
				// exactly once.
				Assert.Equal (1, output.Split ("Connected to VSIM Application.").Length - 1);
				int at = 0;
				foreach (string command in commands) {
					// Searching from the last match makes answers count only in command order.
					int next = output.IndexOf ("VSIM: " + command + " done", at);
					Assert.True (next >= at, "No answer to \"" + command + "\" in order in:\n" + output);
					at = next;
				}
				Assert.Contains ("Disconnected from VSIM Application.", output.Substring (at));
				vsim.WaitFor ("Client disconnected.");
			}
		}

		[Fact]
		public void AFailedConnectionIsReportedAndTriedAgain ()
		{
			using (Run client = Client ()) {
				client.Type ("127.0.0.1", "run");
				// This "run" is typed while no server is listening.
				client.WaitFor ("Connecting Failed.\nError : ");
				using (Run vsim = StandIn ()) {
					client.Type ("run");
					client.WaitFor ("VSIM: run done");
				}
				// VSIM has gone away: the client lets the closed connection go and connects anew for the next command.
				using (Run vsim = StandIn ()) {
					client.Type ("stop");
					client.WaitFor ("VSIM: stop done");
					client.Type ("exit");
					client.WaitForEnd ();
				}
			}
		}
    }
}
