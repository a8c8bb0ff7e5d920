/*
 * Serves static files from Program.WebRoot over plain HTTP, with an optional IPv4 allow list in
 * CIDR form. GenerateCIDRList turns the option text into pairs of network and mask under mutex.
 * DoServer opens a listener on every interface and queues ServerThread, which accepts each
 * connection, checks the client address against those pairs and queues ClientThread for accepted
 * ones. ClientThread reads one request, takes out the path, and passes GET to SendFile and HEAD to
 * SendFileExists. Both keep the path under the web root, reply with the 404 page on any failure,
 * and report to Program.MessageManager for the main thread to print.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GMWebServer
{
    public class WebErrors
    {
        /// <summary>
        /// A String.Format pattern whose {0} receives the HTML-encoded path, so any literal brace
        /// added to this text must be doubled.
        /// </summary>
        public static string Error404 = "HTTP/1.1 404 Not Found\r\nServer: GameMaker:Studio\r\nContent-Type: text/html; charset=utf-8\r\nConnection: close\r\nStatus: 404 Not Found\r\nX-UA-Compatible: IE=Edge,chrome=1\r\nX-Runtime: 0.002128\r\nCache-Control: no-cache\r\n\r\n<!DOCTYPE html>\r\n<html>\r\n  <head>\r\n    <title>Page or File was not found (404)</title>\r\n  </head>\r\n  \r\n  <body>\r\n    The file \"{0}\" was not found.\r\n  </body>\r\n</html>";
    }

	public class yyWebServer
	{
        /// <summary>
        /// Bytes per second that SendFile aims for; at ten writes a second each chunk is
        /// 107,374,182 bytes.
        /// </summary>
        public static long BytesPerSecond = 1024 * 1024 * 1024;
        public DataBuffer Buff;
        /// <summary>
        /// Pairs of network address and mask; GenerateCIDRList has already cleared the host bits of
        /// each Key.
        /// </summary>
        public List<KeyValuePair<uint, uint>> CIDRList;
        /// <summary>
        /// Guards CIDRList between GenerateCIDRList and the matching loop in ServerThread.
        /// </summary>
        public ReaderWriterLock mutex;
        private TcpListener serverSocket;
        /// <summary>
        /// Map from extension to type, shared by all instances; lookups use the default
        /// case-sensitive comparer, so "logo.PNG" falls back to text/plain.
        /// </summary>
        public static Dictionary<string, string> MimeTypes;
        private int Requests;
		public IPAddress[] IPs;

        /// <summary>
        /// Rebuilds the static map each time a server is built; Add throws on a repeated key, so
        /// each extension may appear only once.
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
            MimeTypes.Add("wasm", "application/wasm");
        }

        public byte[] Storage
        {
            get {
                // Exposes the byte array held by Buff.
                return Buff.StorageBuffer;
            }
        }

        public yyWebServer()
        {
            Buff = new DataBuffer(1048576);
            mutex = new ReaderWriterLock();
            // Starts empty, so every client is accepted until GenerateCIDRList adds entries.
            CIDRList = new List<KeyValuePair<uint, uint>>();
            SetMimeTypes();
        }

        private bool DecodeIP(string _ip, bool allowDNS, out uint _IP)
        {
            _IP = (uint)((((127 << 8) | 0) << 8 | 0 ) << 8 | 1);
            string[] parts = _ip.Split('.');
            if ( parts.Length != 4 )
            {
                if (allowDNS)
                {
                    IPHostEntry hostip =  Dns.GetHostEntry(_ip);
                    if (hostip.AddressList.Length == 0)
                    {
                        return false;
                    }
                    foreach (IPAddress ip in hostip.AddressList)
                    {
                        parts = ip.ToString().Split('.');
                        if (parts.Length == 4)
                        {
                            break;
                        }
                    }
                    // parts still holds the last address tried, so this fails when no resolved
                    // address had four parts.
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
                // Convert.ToUInt32 throws on non-numeric or negative text, and the catch turns
                // that into false.
                UInt32 p0 = Convert.ToUInt32(parts[0]);
                UInt32 p1 = Convert.ToUInt32(parts[1]);
                UInt32 p2 = Convert.ToUInt32(parts[2]);
                UInt32 p3 = Convert.ToUInt32(parts[3]);
                if (p0 < 0 || p0 > 255)
                {
                    return false;
                }
                if (p1 < 0 || p1 > 255)
                {
                    return false;
                }
                if (p2 < 0 || p2 > 255)
                {
                    return false;
                }
                if (p3 < 0 || p3 > 255)
                {
                    return false;
                }
                _IP = (((((p0 << 8) | p1) << 8) | p2) << 8) | p3;
                return true;
            }
            catch ( Exception )
            {
                return false;
            }
        }


        /// <summary>
        /// Splits "address/length" into an address and a mask with that many leading one bits;
        /// without a slash the length is 32. Returns false when the address or the length does not
        /// parse.
        /// </summary>
        public bool DecodeCIDR(string _cidr, bool allowDNS, out uint _ip, out uint _mask)
        {
            string ip = "127.0.0.1";
            string mask = "32";
            _ip = (uint)((((127 << 8) | 0) << 8 | 0) << 8 | 1);
            _mask = 0xFFFFFFFF;
            int p = _cidr.IndexOf('/');
            if (p < 0)
            {
                ip = _cidr;
            }
            else
            {
                ip = _cidr.Substring(0, p);
                mask = _cidr.Substring(p + 1, _cidr.Length - p - 1);
            }
            if ( !DecodeIP(ip, allowDNS, out _ip ) )
            {
                return false;
            }
            int length = 0;
            try
            {
                length = Convert.ToInt32(mask);
            }
            catch ( Exception )
            {
                return false;
            }
            // Each pass shifts right and sets the top bit, so 24 passes give 0xFFFFFF00 and 0
            // passes give 0; lengths over 32 stay at 0xFFFFFFFF.
            _mask = 0;
            for (int i = 0; i < length; i++)
            {
                _mask >>= 1;
                _mask |= 0x80000000;
            }
            return true;
        }

        /// <summary>
        /// Entries may be separated by commas, semicolons or newlines, and blank ones are skipped,
        /// so empty text yields an empty list, which ServerThread treats as allow-all.
        /// </summary>
        public void GenerateCIDRList(string _CIDR_List, bool allowDNS)
        {
            string[] cidrs = _CIDR_List.Split(',', ';', '\n');
            for (int i = 0; i < cidrs.Length; i++)
            {
                cidrs[i] = cidrs[i].Trim();
            }
            mutex.AcquireWriterLock(-1);
            try
            {
                List<KeyValuePair<uint, uint>> _new = new List<KeyValuePair<uint, uint>>();
                for (int i = 0; i < cidrs.Length; i++)
                {
                    if (cidrs[i] != "")
                    {
                        DecodeCIDR(cidrs[i], allowDNS, out uint ip, out uint mask);
                        ip &= mask;
                        KeyValuePair<uint, uint> add = new KeyValuePair<uint, uint>(ip, mask);
                        _new.Add(add);
                    }
                }
                // The list is built separately and swapped in whole, so an exception partway
                // through leaves the previous list in place.
                CIDRList = _new;
            }
            catch ( Exception ex )
            {
                Console.WriteLine(ex.ToString());
            }
            mutex.ReleaseWriterLock();
        }

        /// <summary>
        /// Returns the first address whose text contains a dot, or null when there is none.
        /// </summary>
        public IPAddress GetLocalIP(IPAddress[] _addresses)
		{
			for (int i =0; i < _addresses.Length; i++ )
			{
				if ( _addresses[i].ToString().IndexOf('.') >= 0 )
				{
					return _addresses[i];
				}
			}
			return null;
		}

		public void DoServer()
		{
            // Listens on all interfaces at Program.Port; the accept loop runs on a pool thread, so
            // DoServer returns at once.
            serverSocket = new TcpListener(IPAddress.Parse("0.0.0.0"), Program.Port);
            serverSocket.Start();
            WaitCallback genericCallback = new WaitCallback(ServerThread);
			ThreadPool.QueueUserWorkItem(genericCallback, this);
		}

		/// <summary>
		/// Reads the port back from the bound endpoint, which gives the port the system chose when
		/// Program.Port is 0.
		/// </summary>
		public int GetLocalPort()
		{
			return((IPEndPoint)serverSocket.LocalEndpoint).Port;
		}

		//	Server thread
		private static void ServerThread(Object stateInfo)
		{
			// Accepts clients in an endless loop, decides for each whether it is allowed, and
			// passes allowed ones to ClientThread.
			yyWebServer server = (yyWebServer)stateInfo;
			try
			{
				while (true)
				{
					try
					{
						var client = server.serverSocket.AcceptTcpClient();
						string ip = client.Client.RemoteEndPoint.ToString();
                        // RemoteEndPoint prints as "address:port"; everything from the first colon
                        // onward is dropped to leave the address.
                        int p = ip.IndexOf(':');
                        if (p > 0)
                        {
                            ip = ip.Substring(0, p);
                        }
						//	Do CIDR stuff here
						bool Yes = false;
                        // With no allow list every client is accepted; with a list, loopback is
                        // always accepted.
                        if (server.CIDRList.Count == 0)
                        {
                            Yes = true;
                        }
                        else
                        {
                            if (server.DecodeIP(ip, false, out uint decoded))
                            {
                                if (decoded == (uint)((((127 << 8) | 0) << 8 | 0) << 8 | 1))
                                {
                                    Yes = true;
                                }
                                else
                                {
                                    // Holds mutex while looping, so GenerateCIDRList can't swap
                                    // the list partway through.
                                    server.mutex.AcquireWriterLock(-1);
                                    try
                                    {
                                        foreach (KeyValuePair<uint, uint> cidr in server.CIDRList)
                                        {
                                            if ((decoded & cidr.Value) == cidr.Key)
                                            {
                                                Yes = true;
                                            }
                                        }
                                    }
                                    catch ( Exception )
                                    {
                                    }
                                    server.mutex.ReleaseWriterLock();
                                }
                            }
                            else
                            {
                                Yes = true;
                            }
                        }
                        if (Yes)
                        {
                            var Local = client.Client.LocalEndPoint.ToString();
                            server.Requests++;
                            if ( Program.Verbosity > 0 )
                            {
                                Console.WriteLine("Connecting to Client {0}", ip );
                            }
						    // Each accepted connection is served as its own pool work item, so the
						    // accept loop goes straight back to waiting.
						    ThreadPool.QueueUserWorkItem(ClientThread, client);
						}
                        else
                        {
                            Console.WriteLine("Connection refused to Client {0}", ip);
                            // A refused client is closed without any response.
                            client.Close();
                        }
					}
					catch (Exception ex)
					{
						// Errors for a single connection are logged and the loop keeps accepting.
						Console.WriteLine(ex.ToString());
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
			}
		}

		/// <summary>
		/// Serves one connection: reads one buffer of request bytes, decodes it as ASCII, answers,
		/// and closes the client. Requests other than GET and HEAD get no reply.
		/// </summary>
		public static void ClientThread(Object stateInfo )
		{
            TcpClient client = (TcpClient)stateInfo;
            try
            {
				NetworkStream Stream = client.GetStream();
                Byte[] bytes = new Byte[client.ReceiveBufferSize];
                Stream.Read(bytes, 0, client.ReceiveBufferSize);
                string request = System.Text.Encoding.ASCII.GetString(bytes);
                string filename = GetFileName(request);
                if (filename != null)
                {
                    // Checked again here because GetFileName returns a path for both methods.
                    if (request.StartsWith("GET "))
                    {
                        SendFile(client.Client.RemoteEndPoint.ToString(), Stream, filename);
                    }
                    else if (request.StartsWith("HEAD "))
                    {
                        SendFileExists(client.Client.RemoteEndPoint.ToString(), Stream, filename);
                    }
                }
                client.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Returns the path between the method and "HTTP/" with any query string removed, or null
        /// for other methods; "GET /html5game/index.html?v=2 HTTP/1.1" gives
        /// "/html5game/index.html".
        /// </summary>
        public static string GetFileName(string _request)
        {
            string ret = null;
            //	cheesey http parser
            if (_request.StartsWith("GET ") || _request.StartsWith("HEAD ") )
            {
                //	Take out the filename
                //	GET /html5game/index.html HTTP/1.1
                int p = _request.IndexOf("HTTP/");
                // Starting at 4 works for both methods: for "HEAD " the leftover space at index 4
                // is removed by Trim.
                string filename = _request.Substring(4, p - 4).Trim();
                p = filename.IndexOf('?');
                if (p > 0)
                {
                    filename = filename.Substring(0, p).Trim();
                }
                ret = filename;
            }
            return ret;
        }

        /// <summary>
        /// Maps the text after the last dot to a MIME type; no dot or an unknown extension gives
        /// text/plain.
        /// </summary>
        public static string GetMimeType(string _filename)
        {
            string ret = "text/plain";
            int p = _filename.LastIndexOf('.');
            if ( p < 0 )
            {
                return ret;
            }
            string ext = _filename.Substring(p + 1, _filename.Length - (p + 1));
            if (!MimeTypes.TryGetValue(ext, out ret))
            {
                // TryGetValue sets ret to null on a miss, so the default must be set again here.
                ret = "text/plain";
            }
            return ret;
        }

        /// <summary>
        /// Sends a file as a 200 response, reading it whole into memory first and then writing it
        /// in timed chunks. Any exception, including a path outside the root or a missing file,
        /// ends in the 404 page. Queues one log packet, then progress packets with the same ID.
        /// </summary>
        public static void SendFile(string _ip, NetworkStream _stream, string _filename)
        {
            int bytes = 0;
            try
            {
                // A request for the bare root serves index.html.
                if ( _filename == "/" )
                {
                    _filename = "/index.html";
                }
                if ( _ip.IndexOf(':') > 0 )
                {
                    _ip = _ip.Substring(0, _ip.IndexOf(':'));
                }
                //	Security check! Mustn't go BELOW the web root!
                string FullName = Uri.UnescapeDataString(Program.WebRoot + "/" + _filename);
                string FullRequestName = Path.GetFullPath(FullName);
                // The trailing separator stops a root such as C:\web from matching C:\webother as
                // a prefix.
                string FullRoot = Path.GetFullPath(Program.WebRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if ( !FullRequestName.StartsWith(FullRoot ) )
                {
                    // Thrown so that the catch below answers with the 404 page, just as for a
                    // missing file.
                    throw new UnauthorizedAccessException();
                }

                Byte[] file = File.ReadAllBytes(FullName);
                bytes = file.Length;
                // The log entry starts at 0% complete, and its returned ID is reused by the
                // progress packets below.
                long ID = Program.MessageManager.AddToQueue(eThreadCMD.AddToLogWindow, _ip, _filename, bytes, 0.0f);
                string ext = GetMimeType(_filename);
                string header = "HTTP/1.1 200 OK " + 
                    "\r\nServer: GameMaker:Studio" + 
                    "\r\nDate: Thu, 30 Jan 2014 09:08:00 GMT" + 
                    "\r\nContent-Type: " + ext + 
                    "\r\nCache-Control: max-age=5" +
                    "\nConnection: close" +
                    "\r\ncross-origin-embedder-policy: require-corp" +
                    "\r\ncross-origin-opener-policy: same-origin" +
                    "\r\nContent-Length: " + bytes.ToString() + "\r\n\r\n";
                // The headers are encoded and flushed before any body bytes are written.
                Byte[] byte_header = System.Text.Encoding.UTF8.GetBytes(header);

                _stream.Write(byte_header, 0, byte_header.Length);
                _stream.Flush();

                //	Send the data slowly please :)
                int timesPerSecond = 10;
                int transferred = 0;
                double completed = 0.0;
                // For example, a 250,000,000-byte file goes out as 107,374,182 + 107,374,182 +
                // 35,251,636 bytes, with a 100 ms pause after each write, and completed reaches
                // 1.0 after the third.
                while (transferred < bytes)
                {
                    int thisSend = (int)(BytesPerSecond / timesPerSecond);
                    if ( thisSend > bytes - transferred )
                    {
                        thisSend = bytes - transferred;
                    }
                    double completeSend = (double)thisSend / (double)bytes;

                    _stream.Write(file, transferred, thisSend);
                    _stream.Flush();

                    completed += completeSend;
                    Program.MessageManager.AddToQueue(eThreadCMD.ProgressUpdate, null, null, bytes, completed, ID);
                    Thread.Sleep(1000 / timesPerSecond);
                    transferred += thisSend;
                }
                // The last packet reports exactly 1, whatever rounding the running sum has.
                Program.MessageManager.AddToQueue(eThreadCMD.ProgressUpdate, null, null, bytes, 1, ID);
            }
            catch
            {
                // The path is HTML-encoded before it goes into the page, so markup in a request
                // path shows as text.
                string response = String.Format(WebErrors.Error404, WebUtility.HtmlEncode(_filename));
                //	Send back 404 HTTP error
                Byte[] byte_header = System.Text.Encoding.UTF8.GetBytes(response);
                _stream.Write(byte_header, 0, byte_header.Length);
                _stream.Flush();
                // Failures are logged with "ERROR: " before the path and the size read so far,
                // which is 0 if the file was never loaded.
                Program.MessageManager.AddToQueue(eThreadCMD.AddToLogWindow, _ip, "ERROR: " + _filename, bytes, 0.0f);
			}
        }

        /// <summary>
        /// Answers HEAD with headers only; it still reads the whole file to learn its length for
        /// Content-Length and Content-Range. Failures take the same 404 path as SendFile, and the
        /// log packet is queued already at 100%.
        /// </summary>
        public static void SendFileExists(string _ip, NetworkStream _stream, string _filename)
        {
            int bytes = 0;
            try
            {
                if ( _filename == "/")
                {
                    _filename = "/index.html";
                }
                if (_ip.IndexOf(':') > 0)
                {
                    _ip = _ip.Substring(0, _ip.IndexOf(':'));
                }
                //	Security check! Mustn't go BELOW the web root!
                string FullName = Uri.UnescapeDataString(Program.WebRoot + "/" + _filename);
                string FullRequestName = Path.GetFullPath(FullName);
                string FullRoot = Path.GetFullPath(Program.WebRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!FullRequestName.StartsWith(FullRoot))
                {
                    throw new UnauthorizedAccessException();
                }

                Byte[] file = File.ReadAllBytes(FullName);
                bytes = file.Length;
                long ID = Program.MessageManager.AddToQueue(eThreadCMD.AddToLogWindow, _ip, _filename, bytes, 1.0f);
                string ext = GetMimeType(_filename);
                // Content-Range covers the whole file, so a 500-byte file gives "bytes 0-499/500".
                string header = "HTTP/1.0 200 OK" + 
                    "\nServer: GameMaker:Studio" +
                    "\nDate: Thu, 30 Jan 2014 09:08:00 GMT" +
                    "\nContent-Type: " + ext + 
                    "\nConnection: close" +
                    "\ncross-origin-embedder-policy: require-corp" +
                    "\r\ncross-origin-opener-policy: same-origin" +
                    "\r\nContent-Length: " + bytes.ToString() +
                    "\nContent-Range: bytes 0-" + (bytes - 1).ToString() + "/" + bytes.ToString() +
                    "\nCache-Control: max-age=5" +
                    "\nAccept-Ranges: bytes\n\n";
                Byte[] byte_header = System.Text.Encoding.UTF8.GetBytes(header);

                _stream.Write(byte_header, 0, byte_header.Length);
                _stream.Flush();
                // The completion packet reuses the ID of the log entry.
                Program.MessageManager.AddToQueue(eThreadCMD.ProgressUpdate, null, null, bytes, 1.0, ID);
			}
            catch
            {
                string response = String.Format(WebErrors.Error404, WebUtility.HtmlEncode(_filename));
                //	Send back 404 HTTP error
                Byte[] byte_header = System.Text.Encoding.UTF8.GetBytes(response);
                _stream.Write(byte_header, 0, byte_header.Length);
                _stream.Flush();
                Program.MessageManager.AddToQueue(eThreadCMD.AddToLogWindow, _ip, "ERROR: " + _filename, bytes, 0.0f);
			}
        }
    }
}
