/*
 * Reads command-line options into static settings, then starts the web server and keeps the main
 * thread emptying the shared message queue. The settings must be set before the server is built,
 * because the listener reads Port and file sending reads WebRoot and Verbosity from these statics.
 */
using System;
using System.Threading;
using NDesk.Options;

namespace GMWebServer
{
	static internal class Program
	{
        public static yyWebServer Server;
        public static ThreadPacketManager MessageManager;
        public static string CIDRText = "";
        public static string WebRoot = "";
        public static int Port = 51268;
        public static bool DontMinimise = false;
        public static int Verbosity = 0;


        static void ShowHelp(OptionSet _options)
        {
            _options.WriteOptionDescriptions(Console.Out);
            Environment.Exit(0);
        }


        [STAThread]
		static void Main(string[] _args)
		{
			CIDRText = "";
			WebRoot = "";
			Verbosity = 0;
            OptionSet options = null;
			// Each -v adds one to Verbosity, and any count above zero turns on per-request console
			// lines; -? prints the option descriptions and exits before any server starts.
			options = new OptionSet()
				.Add("?|help", "display help usage", v => ShowHelp(options))
				.Add("c|cidr=", "IP allowed list in CIDR format", h => CIDRText = h)
				.Add("p|port=", "Port number to use (default=51268)", (int v) => Port = v )
				.Add("r|root=", "WebRoot (full path)", h => WebRoot = h )
				.Add("v|verbose", "", v=> Verbosity++ )
				.Add("min", "DONT minimse on startup", v=> DontMinimise = true );
			options.Parse(_args);
			ThreadPool.GetAvailableThreads(out int workerThread, out int completionPort);
			// Limits worker threads to 100 and keeps the current completion-port limit.
			ThreadPool.SetMaxThreads(100, completionPort);
			Console.WriteLine("GMWebServer Starting........");
            MessageManager = new ThreadPacketManager();
            Server = new yyWebServer();
            Server.GenerateCIDRList(CIDRText, true);
			Server.DoServer();
			Console.WriteLine("GMWebServer started successfully on port " + Server.GetLocalPort().ToString());
		    // Runs forever, printing every 100 ms the packets that request threads have queued.
		    while (true)
		    {
		        MessageManager.ProcessList();
                Thread.Sleep(100);
		    }
		}
	}
}
