/*
 * Holds a raw HTTP 404 response template and the settings for serving files from a web root folder
 * and a set of zip archives.
 */
using System;
using System.Collections.Generic;


namespace SolbeTec.Core.Utils
{
	public class WebErrors
	{
        /// <summary>
        /// A complete response, status line, headers, blank line and HTML body, where {0} takes the
        /// missing file's name through string.Format.
        /// </summary>
        public static string Error404 =
	        "HTTP/1.1 404 Not Found\r\n" +
	        "Server: GameMaker:Studio\r\n" +
	        "Content-Type: text/html; charset=utf-8\r\n" +
	        "Connection: close\r\n" +
	        "Status: 404 Not Found\r\n" +
	        "X-UA-Compatible: IE=Edge,chrome=1\r\n" +
	        "X-Runtime: 0.002128\r\n" +
	        "Cache-Control: no-cache\r\n" +
	        "\r\n" +
	        "<!DOCTYPE html>\r\n" +
	        "<html>\r\n" +
	        "  <head>\r\n" +
	        "    <title>Page or File was not found (404)</title>\r\n" +
	        "  </head>\r\n" +
	        "  \r\n" +
	        "  <body>\r\n" +
	        "    The file \"{0}\" was not found.\r\n" +
	        "  </body>\r\n" +
	        "</html>";
	}

	public class WebServerParams
	{
		public int             Port       { get; set; }
		public string          WebRoot    { get; set; }
		public List<string>    WebZipFiles { get; set; }
		public string          ZipRoot    { get; set; }

		/// <summary>
		/// The zip list is a fresh copy; passing null gives an empty list, never null.
		/// </summary>
		public WebServerParams(string _rootDir, int _port, IEnumerable<string> _zipFiles = null, string _zipRoot = null)
		{
			Port     = _port;
			WebRoot  = _rootDir;
			WebZipFiles = new List<string>();
			if (_zipFiles != null)
				WebZipFiles.AddRange(_zipFiles);
			ZipRoot  = _zipRoot;
		}

		public WebServerParams(WebServerParams _params)
		{
			Port     = _params.Port;
			WebRoot  = _params.WebRoot;
			// The list is copied, so changing it on the copy leaves the source untouched.
			WebZipFiles = new List<string>(_params.WebZipFiles);
			ZipRoot  = _params.ZipRoot;
		}
	}
}
