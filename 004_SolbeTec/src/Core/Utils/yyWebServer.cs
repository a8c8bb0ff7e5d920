/*
 * Serves files over HTTP from a web root folder or from entries inside archive files, with
 * optional IPv4 CIDR filtering of clients. The constructor loads the shared MIME table and
 * parameters, then DoServer starts one listener thread per dotted host address plus one on
 * loopback. Each listener filters incoming connections against CIDRList and hands accepted ones to
 * the thread pool, where ClientThread reads one request and answers GET through SendFile and HEAD
 * through SendFileExists. Params, MimeTypes and CurrentThreads are static, so every instance
 * shares them; CIDRList belongs to one instance and is swapped under mutex by GenerateCIDRList.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Text;

using SharpCompress.Common;
using SharpCompress.Archives;
using GMWebServer;
 
namespace SolbeTec.Core.Utils
{
	public class yyWebServer
	{
        public DataBuffer Buff = new DataBuffer(1024 * 1024);
		/// <summary>
		/// Largest number of bytes SendFile writes per stream write; static, so changing it affects
		/// every server.
		/// </summary>
		public static int PacketSize = 10000;
        public System.Net.IPAddress ServerIP = null;
        public System.Net.IPAddress[] IPs;
        /// <summary>
        /// Listener threads started by this instance's DoServer; DoShutdown aborts and clears
        /// exactly these.
        /// </summary>
        public IList<Thread> Threads { get; private set; }
		/// <summary>
		/// Listener threads of all instances, which the static Dispose aborts; DoShutdown removes
		/// only its own entries.
		/// </summary>
		static public List<Thread> CurrentThreads = new List<Thread>();
        /// <summary>
        /// Allowed client networks as (network address, mask) pairs with host bits already cleared;
        /// an empty list admits every client. GenerateCIDRList replaces the whole list rather than
        /// editing it.
        /// </summary>
        public List<KeyValuePair<uint, uint>> CIDRList = new List<KeyValuePair<uint, uint>>();
        /// <summary>
        /// Taken as writer both when GenerateCIDRList swaps the list and when ServerThread scans
        /// it.
        /// </summary>
        public System.Threading.ReaderWriterLock mutex = new System.Threading.ReaderWriterLock();
        public static int kPortCheckRange  = 20; // Range of port to check past specified port for availability
        /// <summary>
        /// Filled by SetMimeTypes and null until the first server is constructed; GetMimeType looks
        /// extensions up here.
        /// </summary>
        public static Dictionary<string, string> MimeTypes = null;
        /// <summary>
        /// Shared by all instances; each constructor overwrites it, and the static request handlers
        /// read the port, web root and archive settings from it.
        /// </summary>
        public static WebServerParams Params = null;
        /// <summary>
        /// Count of accepted connections, raised by the listener threads.
        /// </summary>
        private int Requests = 0;

        /// <summary>
        /// Carries the address to bind and the owning server through the single object argument
        /// that a ParameterizedThreadStart receives.
        /// </summary>
        public class Wrapper
        {
            public IPAddress          ip;
            public yyWebServer        server;

            public Wrapper(IPAddress _ip, yyWebServer _server)
            {
                ip = _ip;
                server = _server;
            }
        };

        /// <summary>
        /// Reports whether _port can be bound on every address "localhost" resolves to, by starting
        /// and stopping a listener on each; a SocketException on any of them counts as taken.
        /// </summary>
        public static bool CheckPortAvailable(int _port)
        {
            TcpListener tcpListener = null;
            try
            {
                IPHostEntry ipHostInfo = Dns.GetHostEntry("localhost");
                foreach (IPAddress ipAddress in ipHostInfo.AddressList)
                {
                    tcpListener = new TcpListener(ipAddress, _port);
                    tcpListener.Start();
                    tcpListener.Stop();
                }
                return true;
            }
            catch (SocketException)
            {

            }
            if (tcpListener != null)
            {
                tcpListener.Stop();
            }
            return false;
        }

        /// <summary>
        /// Tries _basePort, then each of the kPortCheckRange ports above it in order, returning the
        /// first free one; e.g. with 8080 and 8081 busy and 8082 free it returns 8082, and if all
        /// 21 ports from _basePort to _basePort+20 are busy it returns -1.
        /// </summary>
        public static int FindOpenPort(int _basePort)
        {
            if (CheckPortAvailable(_basePort))
            {
                return _basePort;
            }
            for (int i = 1; i <= kPortCheckRange; i++)
            {
                if (CheckPortAvailable(_basePort + i))
                {
                    return _basePort + i;
                }
            }
            return -1;
        }


        /// <summary>
        /// Rebuilds the shared extension-to-MIME table from scratch. Dictionary.Add throws on a
        /// repeated key, so each extension may appear only once here. Keys carry no dot and are
        /// matched case-sensitively by GetMimeType.
        /// </summary>
        public static void SetMimeTypes()
        {
            MimeTypes = new Dictionary<string, string>();

            MimeTypes.Add("html", "text/html");
            MimeTypes.Add("htm", "text/html");
            MimeTypes.Add("shtml", "text/html");
            MimeTypes.Add("css", "text/css");
            MimeTypes.Add("xml", "text/xml");
            MimeTypes.Add("gif", "image/gif");
            MimeTypes.Add("jpeg", "image/jpeg");
            MimeTypes.Add("jpg", "image/jpeg");
            MimeTypes.Add("js", "application/x-javascript");
            MimeTypes.Add("atom", "application/atom+xml");
            MimeTypes.Add("rss", "application/rss+xml");
            MimeTypes.Add("mml", "text/mathml");
            MimeTypes.Add("txt", "text/plain");
            MimeTypes.Add("jad", "text/vnd.sun.j2me.app-descriptor");
            MimeTypes.Add("wml", "text/vnd.wap.wml");
            MimeTypes.Add("htc", "text/x-component");
            MimeTypes.Add("png", "image/png");
            MimeTypes.Add("tif", "image/tiff");
            MimeTypes.Add("tiff", "image/tiff");
            MimeTypes.Add("wbmp", "image/vnd.wap.wbmp");
            MimeTypes.Add("ico", "image/x-icon");
            MimeTypes.Add("jng", "image/x-jng");
            MimeTypes.Add("bmp", "image/x-ms-bmp");
            MimeTypes.Add("svg", "image/svg+xml");
            MimeTypes.Add("jar", "application/java-archive");
            MimeTypes.Add("war", "application/java-archive");
            MimeTypes.Add("ear", "application/java-archive");
            MimeTypes.Add("hqx", "application/mac-binhex40");
            MimeTypes.Add("doc", "application/msword ");
            MimeTypes.Add("pdf", "application/pdf");
            MimeTypes.Add("ps", "application/postscript");
            MimeTypes.Add("eps", "application/postscript");
            MimeTypes.Add("ai", "application/postscript");
            MimeTypes.Add("rtf", "application/rtf");
            MimeTypes.Add("xls", "application/vnd.ms-excel");
            MimeTypes.Add("ppt", "application/vnd.ms-powerpoint");
            MimeTypes.Add("wmlc", "application/vnd.wap.wmlc");
            MimeTypes.Add("kml", "application/vnd.google-earth.kml+xml");
            MimeTypes.Add("kmz", "application/vnd.google-earth.kmz");
            MimeTypes.Add("7z", "application/x-7z-compressed");
            MimeTypes.Add("cco", "application/x-cocoa");
            MimeTypes.Add("jardiff", "application/x-java-archive-diff");
            MimeTypes.Add("jnlp", "application/x-java-jnlp-file");
            MimeTypes.Add("run", "application/x-makeself");
            MimeTypes.Add("pl", "application/x-perl");
            MimeTypes.Add("pm", "application/x-perl");
            MimeTypes.Add("prc", "application/x-pilot");
            MimeTypes.Add("pdb", "application/x-pilot");
            MimeTypes.Add("rar", "application/x-rar-compressed");
            MimeTypes.Add("rpm", "application/x-redhat-package-manager");
            MimeTypes.Add("sea", "application/x-sea");
            MimeTypes.Add("swf", "application/x-shockwave-flash");
            MimeTypes.Add("sit", "application/x-stuffit");
            MimeTypes.Add("tcl", "application/x-tcl");
            MimeTypes.Add("tk", "application/x-tcl");
            MimeTypes.Add("der", "application/x-x509-ca-cert");
            MimeTypes.Add("pem", "application/x-x509-ca-cert");
            MimeTypes.Add("crt", "application/x-x509-ca-cert");
            MimeTypes.Add("xpi", "application/x-xpinstall");
            MimeTypes.Add("xhtml", "application/xhtml+xml");
            MimeTypes.Add("zip", "application/zip");
            MimeTypes.Add("bin", "application/octet-stream");
            MimeTypes.Add("exe", "application/octet-stream");
            MimeTypes.Add("dll", "application/octet-stream");
            MimeTypes.Add("deb", "application/octet-stream");
            MimeTypes.Add("dmg", "application/octet-stream");
            MimeTypes.Add("eot", "application/octet-stream");
            MimeTypes.Add("iso", "application/octet-stream");
            MimeTypes.Add("img", "application/octet-stream");
            MimeTypes.Add("msi", "application/octet-stream");
            MimeTypes.Add("msp", "application/octet-stream");
            MimeTypes.Add("msm", "application/octet-stream");
            MimeTypes.Add("mid", "audio/midi");
            MimeTypes.Add("midi", "audio/midi");
            MimeTypes.Add("kar", "audio/midi");
            MimeTypes.Add("mp3", "audio/mpeg");
            MimeTypes.Add("ogg", "audio/ogg");
            MimeTypes.Add("ra", "audio/x-realaudio");
            MimeTypes.Add("3gpp", "video/3gpp");
            MimeTypes.Add("3gp", "video/3gpp");
            MimeTypes.Add("mpeg", "video/mpeg");
            MimeTypes.Add("mpg", "video/mpeg");
            MimeTypes.Add("mov", "video/quicktime");
            MimeTypes.Add("flv", "video/x-flv");
            MimeTypes.Add("mng", "video/x-mng");
            MimeTypes.Add("asx", "video/x-ms-asf");
            MimeTypes.Add("asf", "video/x-ms-asf");
            MimeTypes.Add("wmv", "video/x-ms-wmv");
            MimeTypes.Add("avi", "video/x-msvideo");
            MimeTypes.Add("mp4", "video/mp4");
            MimeTypes.Add("m4v", "video/mp4");
            MimeTypes.Add("webm", "video/webm");
            MimeTypes.Add("ogv", "video/ogg");
        }


        public Byte[] Storage
        {
            get
            {
                return Buff.StorageBuffer;
            }
        }

        /// <summary>
        /// Both steps write statics, so a new server also replaces the MIME table and parameters
        /// used by every existing one.
        /// </summary>
        public yyWebServer(WebServerParams _params)
		{
            SetMimeTypes();
            Params = new WebServerParams(_params);
        }

        private bool DecodeIP(string _ip, bool allowDNS, out uint _IP)
        {
            _IP = 0x7f000001;
            string[] parts = _ip.Split('.');
            // Text that does not split into four dot-separated parts is resolved as a host name
            // when allowDNS is set, and rejected otherwise.
            if (parts.Length != 4)
            {
                if (allowDNS)
                {
                    IPHostEntry addr = Dns.GetHostEntry(_ip);
                    if (addr.AddressList.Length == 0)
                    {
                        return false;
                    }
                    // Takes the first resolved address whose text has four dotted parts; if none
                    // has, parts holds the last address's split and the check below returns false.
                    foreach (IPAddress a in addr.AddressList)
                    {
                        parts = a.ToString().Split('.');
                        if (parts.Length == 4)
                        {
                            break;
                        }
                    }
                    if (parts.Length != 4)
                    {
                        return false;
                    }
                }
                else
                { 
                    return false;
                }
            }
            try 
            {
                // Convert.ToInt32 throws on non-numeric text, which the catch turns into false; a
                // negative number cast to uint wraps to a large value and fails the > 255 test.
                uint A = (uint)Convert.ToInt32(parts[0]);
                uint B = (uint)Convert.ToInt32(parts[1]);
                uint C = (uint)Convert.ToInt32(parts[2]);      
                uint D = (uint)Convert.ToInt32(parts[3]);
                if (A < 0 || A > 255)
                {
                    return false;
                }
                if (B < 0 || B > 255)
                {
                    return false;
                }
                if (C < 0 || C > 255)
                {
                    return false;
                }
                if (D < 0 || D > 255)
                {
                    return false;
                }     
                _IP = (A << 24) | (B << 16) | (C << 8) | D;
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool DecodeCIDR(string _cidr, bool allowDNS, out uint _ip, out uint _mask)
        {
            string ip = "127.0.0.1";
            string mask = "32";
            _ip = 0x7f000001;
            _mask = 0xffffffff;
            int index = _cidr.IndexOf('/');
            if (index < 0)
            {
                ip = _cidr;
            }
            else
            {
                ip = _cidr.Substring(0, index);
                mask = _cidr.Substring(index + 1, _cidr.Length - (index + 1));
            }
            if (!DecodeIP(ip, allowDNS, out _ip))
            {
                return false;
            }
            int maskBits = 0;
            try 
            {
                maskBits = Convert.ToInt32(mask);
            }
            catch
            {
                return false;
            }
            // Shifts one bits in from the top, one per mask bit: 8 gives 0xFF000000, 0 gives 0
            // (which matches every address), and counts above 32 stay at 0xffffffff.
            _mask = 0;
            for (int bit = 0; bit < maskBits; bit++)
            {
                _mask = (_mask >> 1) | 0x80000000;
            }
            return true;
        }

        /// <summary>
        /// Parses CIDR entries separated by commas, semicolons or newlines and installs them as the
        /// new CIDRList. Entries are trimmed and empty ones skipped, so an empty string produces an
        /// empty list, which admits every client.
        /// </summary>
        public void GenerateCIDRList(string _CIDR_List, bool allowDNS)
        {
            string[] cidrs = _CIDR_List.Split(new char[] {',', ';', '\n'});
            for (int i = 0; i < cidrs.Length; i++)
            {
                cidrs[i] = cidrs[i].Trim();
            }
            mutex.AcquireWriterLock(-1);
            try
            {
                List<KeyValuePair<uint, uint>> newList = new List<KeyValuePair<uint, uint>>();
                for (int i = 0; i < cidrs.Length; i++)
                {
                    if (cidrs[i] != "")
                    {
                        uint ip, mask;
                        DecodeCIDR(cidrs[i], allowDNS, out ip, out mask);
                        ip = ip & mask;
                        KeyValuePair<uint, uint> pair = new KeyValuePair<uint, uint>(ip, mask);
                        newList.Add(pair);
                    }
                }
                // The list is built aside and assigned in one step, so an exception part way
                // through, such as a failed DNS lookup, is logged and leaves the previous list in
                // place.
                CIDRList = newList;
            }
            catch (System.Exception exception)
            {
                Console.WriteLine(exception.ToString());
            }
            mutex.ReleaseWriterLock();
        }

        /// <summary>
        /// Returns the first address whose text contains a dot, which selects IPv4 forms over IPv6;
        /// null if there is none.
        /// </summary>
        public IPAddress GetLocalIP(IPAddress[] _addresses)
        {
            for (int i = 0; i < _addresses.Length; i++)
            {
                if (_addresses[i].ToString().IndexOf('.') >= 0)
                {
                    return _addresses[i];
                }
            }
            return null;
        }

        public IPAddress GetServerIP()
        {
            try
            {
                IPHostEntry host;
                host = Dns.GetHostEntry(Dns.GetHostName());
                IPs = host.AddressList;
                return GetLocalIP(host.AddressList);
            }
            catch
            {
                IPs = new IPAddress[] { IPAddress.Parse("127.0.0.1") };
                return IPs[0];
            }
        }

        /// <summary>
        /// Starts one ServerThread for each host address whose text contains a dot, then one more
        /// bound to 127.0.0.1. Each thread is recorded in both Threads and CurrentThreads so
        /// DoShutdown or Dispose can abort it later; a failure to create or start one thread is
        /// ignored and the rest still start.
        /// </summary>
        public void DoServer()
        {
            ParameterizedThreadStart scThread = ServerThread;
            ServerIP = GetServerIP();
            Threads = new List<Thread>();
            Thread thread;
            for (int i = 0; i < IPs.Length; i++)
            {
                if (IPs[i].ToString().IndexOf('.') >= 0)
                {
                    try
                    {
                        thread = new Thread(scThread);
                        Threads.Add(thread);
                        CurrentThreads.Add(thread);
                        thread.Start(new Wrapper(IPs[i], this));
                    }
                    catch
                    {
                    }
                }
            }
            thread = new Thread(scThread);
            Threads.Add(thread);
            CurrentThreads.Add(thread);
            thread.Start(new Wrapper(IPAddress.Parse("127.0.0.1"), this));
	    }

        /// <summary>
        /// Aborts only this instance's listener threads and drops them from the shared
        /// CurrentThreads; does nothing if DoServer has never run. Work items already queued to the
        /// thread pool are not touched.
        /// </summary>
        public void DoShutdown()
        {
            if (Threads == null)
            {
                return;
            }
            // Computed once before the loop; if the shared list was empty at that point, no
            // removals are attempted.
            bool CurThreadNotNull = (CurrentThreads != null) && CurrentThreads.Any();
            foreach (Thread thread in Threads)
            {
			    thread.Abort();
                if (CurThreadNotNull)
                {
				    CurrentThreads.Remove(thread);
                }
            }
            Threads.Clear();
        }

        /// <summary>
        /// Aborts every listener thread recorded by any instance, without clearing the instances'
        /// own Threads lists.
        /// </summary>
        public static void Dispose()
        {
            if (CurrentThreads == null)
            {
                return;
            }
            foreach (Thread thread in CurrentThreads)
            {
                thread.Abort();
            }
            CurrentThreads.Clear();
        }

        /// <summary>
        /// Runs on each listener thread: binds Params.Port on the wrapped address, then polls for
        /// pending connections every 10 ms, filters each one by client address and queues accepted
        /// ones to ClientThread. The loop ends on abort, which stops the listener, or on any other
        /// exception, which is logged.
        /// </summary>
        static void ServerThread(object stateInfo)
        {
            try
            {
                Wrapper wrapper = (Wrapper)stateInfo;
                yyWebServer ws = wrapper.server;
                TcpListener TCPlistener = new TcpListener(wrapper.ip, Params.Port);
                TCPlistener.Start();           
                while (true)
                {
                    try
                    {
                        if (!TCPlistener.Pending())
                        {
                            Thread.Sleep(10);
                        }
                        else
                        {
                            TcpClient client = TCPlistener.AcceptTcpClient();
                            string ip = client.Client.RemoteEndPoint.ToString();
                            int index = ip.IndexOf(':');
                            if (index > 0)
                            {
                                ip = ip.Substring(0, index);
                            }
                            bool allowed = false;
                            // With no CIDR entries every client is admitted.
                            if (ws.CIDRList.Count == 0)
                            {
                                allowed = true;
                            }
                            else
                            {
                                uint ip_uint;
                                if (!ws.DecodeIP(ip, false, out ip_uint))
                                {
                                    allowed = true;
                                }
                                else
                                {
                                    if (ip_uint == ((127 << 24) | (0 << 16) | (0 << 8) | 1))
                                    {
                                        allowed = true;
                                    }
                                    else
                                    {
                                        ws.mutex.AcquireWriterLock(-1);
                                        try
                                        {
                                            foreach (KeyValuePair<uint, uint> p in ws.CIDRList)
                                            {
                                                if ((ip_uint & p.Value) == p.Key)
                                                {
                                                    allowed = true;
                                                }
                                            }
                                        }
                                        catch
                                        {

                                        }
                                        ws.mutex.ReleaseWriterLock();
                                    }
                                }
                            }
                            if (allowed)
                            {
                                ws.Requests++;
                                // Handling moves to the thread pool so the listener can keep
                                // accepting; the pair carries the listening address along with the
                                // client.
                                ThreadPool.QueueUserWorkItem(new WaitCallback(ClientThread), new KeyValuePair<IPAddress, TcpClient>(wrapper.ip, client));
                            }
                            else
                            {
                                // Rejected clients are closed without any HTTP response.
                                client.Close();
                            }
                        }
                    }
                    catch (System.Threading.ThreadAbortException)
                    {
                        // Thread.Abort from DoShutdown or Dispose arrives here; stopping the
                        // listener releases the port before the loop exits.
                        TCPlistener.Stop();
                        break;
                    }
                    catch (System.Exception exception)
                    {
			            Log.WriteLine(eLog.Developer, exception.ToString());
                        break;
                    }
                }
            }
            catch (System.Exception exception)
            {
                Console.WriteLine(exception.ToString());
            }
        }


        /// <summary>
        /// Handles one connection: a single Read of up to ReceiveBufferSize bytes is taken as the
        /// whole request, decoded as ASCII and parsed for the path. GET is answered by SendFile and
        /// HEAD by SendFileExists; any other method gets no reply. Exceptions, including one from a
        /// malformed request line, are printed to the console.
        /// </summary>
        public static void ClientThread(Object stateInfo)
        {
            try
            {
                KeyValuePair<IPAddress, TcpClient> request = (KeyValuePair<IPAddress, TcpClient>)stateInfo;
                TcpClient client = request.Value;
                NetworkStream stream = client.GetStream();
                Byte[] bytes = new Byte[client.ReceiveBufferSize];
                stream.Read(bytes, 0, client.ReceiveBufferSize);
                // The whole buffer is decoded, so the string also holds the zero bytes past the
                // received data; only its start matters to the checks below.
                string header = Encoding.ASCII.GetString(bytes);
                string file_name = GetFileName(header);
                if (file_name != null)
                {
                    if (header.StartsWith("GET "))
                    {
                        SendFile(client.Client.RemoteEndPoint.ToString(), stream, file_name);
                    }
                    else if (header.StartsWith("HEAD "))
                    {
                        SendFileExists(client.Client.RemoteEndPoint.ToString(), stream, file_name);
                    }
                }
                client.Close();
            }
            catch (System.Exception exception)
            {
                Console.WriteLine(exception.ToString());
            }
        }

        /// <summary>
        /// Extracts the path from a GET or HEAD request line and drops the query string; e.g. "GET
        /// /docs/a.html?x=1 HTTP/1.1" gives "/docs/a.html". Returns null for other methods. If the
        /// text contains no "HTTP/1." the Substring call throws, which ClientThread catches.
        /// </summary>
        public static string GetFileName(string _request)
        {
            if (_request.StartsWith("GET ") || _request.StartsWith("HEAD "))
            {
                int i = _request.IndexOf("HTTP/1.");
                // Starting at index 4 works for both methods: for "HEAD " it begins on the space
                // after the verb, and Trim removes that space.
                string file = _request.Substring(4, i - 4);
                file = file.Trim();
                i = file.IndexOf('?');
                // Requiring i > 0 leaves a path that starts with '?' unchanged.
                if (i > 0)
                {
                    file = file.Substring(0, i);
                    file = file.Trim();
                }
                return file;
            }
            return null;
        }

        
        /// <summary>
        /// Looks up the text after the last dot in the shared table, case-sensitively, so "a.PNG"
        /// and names without a dot both get "text/plain". SetMimeTypes must have run first.
        /// </summary>
        public static string GetMimeType(string _filename)
        {
            String result = "text/plain";
            int index = _filename.LastIndexOf('.');
            if (index < 0)
            {
                return result;
            }
            string ext = _filename.Substring(index + 1, _filename.Length - (index + 1));
            if (!MimeTypes.TryGetValue(ext, out result))
            {
                result = "text/plain";
            }
            return result;
        }

        
        /// <summary>
        /// Requires _fullPath to start with the folder followed by a separator, after trailing
        /// separators are trimmed from the folder; e.g. with root "C:\web", "C:\web\a.html" passes
        /// but "C:\webx\a.html" and "C:\web" itself do not. The comparison is ordinal, so case must
        /// match exactly.
        /// </summary>
        private static bool IsInsideFolder(string _fullPath, string _folderFullPath)
        {
            string folder = _folderFullPath.TrimEnd('/', '\\');
            return _fullPath.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                || _fullPath.StartsWith(folder + '/', StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the bytes for a request path, or null when it is found nowhere. A file on disk
        /// under Params.WebRoot wins; it is resolved to a full path and rejected with
        /// UnauthorizedAccessException if that lies outside the web root. Otherwise each archive in
        /// Params.WebZipFiles is opened in order, and the first entry whose key equals the name is
        /// returned; the name is prefixed with ZipRoot and '/' when ZipRoot is set.
        /// </summary>
        private static byte[] MyReadAllBytes(string _name)
        {
            byte[] result = null;

            // Removes every leading '/', so "//a.html" becomes "a.html" before percent-escapes are
            // decoded, the name is joined to WebRoot and it is compared with archive keys.
            while (_name.StartsWith("/"))
            {
                _name = _name.Substring(1);
            }

            string name = Uri.UnescapeDataString(_name);

            string path = MacroPath.Combine(Params.WebRoot, name);
            if (File.Exists(path))
            {
                string full_path = MacroPath.GetFullPath(path);
                string web_root_full_path = MacroPath.GetFullPath(Params.WebRoot);
                if (!IsInsideFolder(full_path, web_root_full_path))
                {
                    throw new UnauthorizedAccessException();
                }
                result = File.ReadAllBytes(full_path);
            }
            else
            {
                string path2 = name;
                if (!String.IsNullOrWhiteSpace(Params.ZipRoot))
                {
                    // Archive keys are compared exactly, including '/' separators and case; e.g.
                    // ZipRoot "docs" and name "img/a.png" look for the key "docs/img/a.png".
                    path2 = Params.ZipRoot + '/' + name;
                }
                foreach (string archive in Params.WebZipFiles)
                {
                    // Each archive is opened and disposed on every lookup; the using covers the
                    // whole entry scan.
                    using (var zipArchive = ArchiveFactory.Open(archive))
                    foreach (var entry in zipArchive.Entries)
                    {
                        if (entry.Key == path2)
                        {
                            // The entry is copied into memory so its bytes outlive the archive,
                            // which is disposed when the using ends.
                            MemoryStream memstream = new MemoryStream();
                            using (Stream stream = entry.OpenEntryStream())
                            {
                                stream.CopyTo(memstream);
                            }
                            result = memstream.ToArray();
                            break;
                        }
                    }
                    if (result != null)
                    {
                        break;
                    }
                }            
            }
            return result;
        }

        
		/// <summary>
		/// Sends a 200 response followed by the file's bytes in PacketSize chunks. If anything
		/// throws, including the outside-root check in MyReadAllBytes, the WebErrors.Error404 text
		/// formatted with the file name is written instead.
		/// </summary>
		public static void SendFile(string _ip, NetworkStream _stream, string _filename)
		{
            try
            {
                // A request for the root is served as index.html.
                if (_filename == "/")
                {
            		_filename = "index.html";
                }
                // Drops the ":port" part of the endpoint text, which is only used in log lines.
                if (_ip.IndexOf(':') > 0)
                {
                    _ip = _ip.Substring(0, _ip.IndexOf(':'));
                }

                byte[] data = MyReadAllBytes(_filename);
                if (data == null)
                {
                    Log.WriteLine(eLog.Userlevel, "Help Web Server: {0} : {1} failed to load", _ip, _filename);
                    return;
                }

                Log.WriteLine(eLog.Userlevel, "Help Web Server: {0} : {1} started", _ip, _filename);

                int file_len = data.Length;
                string mime_type = GetMimeType(_filename);
                // The headers end with an empty line ("\n\n") that separates them from the body;
                // Content-Range spans the whole file, e.g. a length of 25000 gives "bytes
                // 0-24999/25000".
                string header = "HTTP/1.1 200 OK\n" +
                                "Server: GameMaker:Studio\n" +
                                "Date: Thu, 30 Jan 2014 09:08:00 GMT\n" +
                                "Content-Type: " + mime_type + "\n" +
                                "Connection: close\n" +
                                "Content-Length: " + file_len.ToString() + "\n" +
                                "Content-Range: bytes 0-" + (file_len - 1).ToString() + "/" + file_len.ToString() + "\n" +
                                "Cache-Control: max-age=5\n" +
                                "Accept-Ranges: bytes\n\n";
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(header);
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush();
                int chunkSize = PacketSize;
                int bytesSent = 0;
                double progress = 0;
                double oldProgress = -1;
                // Writes in PacketSize pieces with the last one shortened; e.g. 25000 bytes with
                // PacketSize 10000 go out as 10000, 10000 and 5000.
                while (bytesSent < file_len)
                {
                    chunkSize = PacketSize;
                    // progress grows by PacketSize/file_len for each chunk, and a log line is
                    // written when it has risen by more than 1 since the last one; oldProgress
                    // starting at -1 makes the first chunk log.
                    double delta = (double)PacketSize / (double)file_len;
                    if ((file_len - bytesSent) < chunkSize)
                    {
                        chunkSize = (file_len - bytesSent);
                    }
                    _stream.Write(data, bytesSent, chunkSize);
                    _stream.Flush();
                    progress += delta;
                    if ((progress - oldProgress) > 1)
                    {
                        oldProgress = progress;
                        Log.WriteLine(eLog.Userlevel, "Help Web Server: {0} : {1} {2}%", _ip, _filename, progress);
                    }
                    bytesSent += chunkSize;
                }
                Log.WriteLine(eLog.Userlevel, "Help Web Server: {0} : {1} finished", _ip, _filename);
            }
            catch
            {
                // Any exception, such as UnauthorizedAccessException from the web root check, is
                // answered with the 404 text formatted with the requested name.
                string header = string.Format(WebErrors.Error404, _filename);
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(header);
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush();
            }
		}

        /// <summary>
        /// Answers a HEAD request with the same headers as SendFile but no body; the file is read
        /// in full only to get its length. Only the web root on disk is consulted, not the
        /// archives, and a missing file or one outside the root gets the 404 text instead.
        /// </summary>
        public static void SendFileExists(string _ip, NetworkStream _stream, string _filename)
        {
            try
            {
                if (_filename == "/")
                {
                    _filename = "/index.html";
                }
                if (_ip.IndexOf(':') > 0)
                {
                    _ip = _ip.Substring(0, _ip.IndexOf(':'));
                }
                // Unescaping is applied to the joined path, web root included.
                string filepath = Uri.UnescapeDataString(Params.WebRoot + "/" + _filename);
                string full_path = MacroPath.GetFullPath(filepath);
                string web_root_full_path = MacroPath.GetFullPath(Params.WebRoot);
                // Applies the same outside-root rule as MyReadAllBytes; the exception falls to the
                // catch below and produces the 404 text.
                if (!IsInsideFolder(full_path, web_root_full_path))
                {
                    throw new UnauthorizedAccessException();
                }
                byte[] data = File.ReadAllBytes(full_path);

                Log.WriteLine(eLog.Userlevel, "Help Web Server: {0} : {1}", _ip, _filename);

                int file_len = data.Length;
                string mime_type = GetMimeType(_filename);
                string header = "HTTP/1.1 200 OK\n" +
                                "Server: GameMaker:Studio\n" +
                                "Date: Thu, 30 Jan 2014 09:08:00 GMT\n" +
                                "Content-Type: " + mime_type + "\n" +
                                "Connection: close\n" +
                                "Content-Length: " + file_len.ToString() + "\n" +
                                "Content-Range: bytes 0-" + (file_len - 1).ToString() + "/" + file_len.ToString() + "\n" +
                                "Cache-Control: max-age=5\n" +
                                "Accept-Ranges: bytes\n\n";
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(header);
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush();
                Log.WriteLine(eLog.Userlevel, "Help Web Server: {0} : {1} finished", _ip, _filename);
            }
            catch
            {
                string header = string.Format(WebErrors.Error404, _filename);
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(header);
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush();
                Log.WriteLine(eLog.Userlevel, "ERROR: {0} : {1}", _ip, _filename);
            }
        }

    }

	
}
