/*
 * Serves file reads and text writes by calling HTTP endpoints under a configured server root, and
 * refuses every other file operation. ReadText, ReadBinary and WriteText each build a URL from the
 * root, an endpoint name and the caller's path. They wrap the work in a FileRequest that carries
 * the callbacks and priority, queue it on an AsyncQueue, and return it at once. When the queued
 * operation runs, it sets the request's Result and stores the callback call in OnResult instead of
 * calling it, so what runs that delegate decides when and on which thread callbacks fire. Only
 * WebException is turned into a FileError, and Quit disposes the shared queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;

namespace SolbeTec.FileAPI
{

	internal class FileSystem_HTTP : IFileSystem
	{
		/// <summary>
		/// Passed as the only argument when FileQueue is created; the queue decides what the number
		/// limits.
		/// </summary>
		private const int												MAX_CONCURRENT_REQUESTS = 5;
		/// <summary>
		/// Shared by every ReadText, ReadBinary and WriteText request; created once in the
		/// constructor and disposed by Quit.
		/// </summary>
		private AsyncQueue												FileQueue { get; set; }
		/// <summary>
		/// Joined to the endpoint with plain string concatenation, and the path is appended as
		/// given without escaping. For example, a root of R and the path a/b.txt give
		/// R/readtextfile?path=a/b.txt.
		/// </summary>
		private string													FileServerRoot { get; set; }
		public IFileWatcher												FileWatcher { get; private set; }

		public FileSystem_HTTP(string _fileServerRoot)
		{
			FileServerRoot = _fileServerRoot;
			FileQueue = new AsyncQueue(MAX_CONCURRENT_REQUESTS);
			FileWatcher = new FileWatcher_Unimplemented();
		}

		/// <summary>
		/// Does nothing: request progress here is driven by FileQueue, not by calls to Tick.
		/// </summary>
		public void Tick(bool _applicationIsBackground)
		{
			// Nothing to do here
		}

		/// <summary>
		/// Releases nothing; the queue is released only by Quit.
		/// </summary>
		public void Destroy()
		{
		}

		#region Helpers
		/// <summary>
		/// Timeout maps to TimedOut. Send and receive failures, and every other status such as a
		/// server error response (ProtocolError), map to GeneralRead, so failed writes are reported
		/// as GeneralRead too.
		/// </summary>
		private FileError TranslateWebExceptionState(WebException _e)
		{
			switch (_e.Status)
			{
				case WebExceptionStatus.ReceiveFailure:
					return FileError.GeneralRead;
				case WebExceptionStatus.SendFailure:
					return FileError.GeneralRead;
				case WebExceptionStatus.Timeout:
					return FileError.TimedOut;
			}

			return FileError.GeneralRead;
		}
		#endregion

		#region IFileSystem Implementation

		/// <summary>
		/// Pending requests are left to however AsyncQueue handles disposal.
		/// </summary>
		public void Quit()
		{
			FileQueue.Dispose();
		}

        public IFileRequest ReadText(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData)
        {
            // The endpoint is readtextfile, which returns the file's content as the response body.
            string fullPath = FileServerRoot + "/readtextfile?path=" + _path;

            FileRequest request = new FileRequest(_priority);
            // Callbacks are attached before the request is queued, so they are in place whenever
            // the operation finishes.
            request.done(_oncomplete, _onerror);

			// Only builds the operation; nothing is sent until the queue invokes
			// request.FileOperation.
			FileOperation del = async () =>
			{
				try
				{
					// The cast needs CreateWebRequest to return an HttpWebRequest; an
					// InvalidCastException here is not caught by the WebException handler.
					HttpWebRequest webRequest = (HttpWebRequest)HttpUtil.CreateWebRequest(fullPath);
					webRequest.Method = "GET";

					if (HttpUtil.ms_logging)
					{
						HttpUtil.LogWebRequest(webRequest, null);
					}

					Task<WebResponse> response = webRequest.GetResponseAsync();

					// With ConfigureAwait(false), the rest of this method, including setting
					// OnResult and Result, may continue on a thread-pool thread rather than the
					// caller's.
					await response.ConfigureAwait(false);

					// read response stream from response object
					using (Stream responseStream = response.Result.GetResponseStream())
					{
						// read string from stream data
						using (StreamReader reader = new StreamReader(responseStream))
						{
							// StreamReader defaults to UTF-8 and detects a byte-order mark, so the
							// server's text is decoded that way unless it starts with a different
							// BOM.
							string strContent = reader.ReadToEnd();

							// The text is captured by the closure; Complete runs only when
							// something invokes OnResult.
							request.OnResult = delegate
                            {
                                request.Complete(strContent, _userData);
                            };
                            request.Result = FileError.Success;
						}
					}
                }
                catch (WebException e)
                {
                    // Here Result is set before OnResult, the opposite order to the success path.
                    request.Result = TranslateWebExceptionState(e);
                    request.OnResult = delegate
                    {
                        request.Error(request.Result, e.Message, _userData);
                    };
                }
			};

            // Each call of FileOperation starts a fresh HTTP call through del, so invoking it
            // twice sends two requests.
            request.FileOperation = delegate
            {
				return del();
            };

            // The request is returned before any network work starts; its outcome arrives later
            // through Result and OnResult.
            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Fetches bytes through WebClient rather than HttpUtil, so it is not logged and gets none
        /// of the settings CreateWebRequest applies.
        /// </summary>
        public IFileRequest ReadBinary(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData)
        {
            string fullPath = FileServerRoot + "/readfile?path=" + _path;

            FileRequest request = new FileRequest(_priority);
            request.done(_oncomplete, _onerror);

			FileOperation del = async () => 
            {
                try
                {
                    var webClient = new WebClient();

                    // Buffers the whole response body in memory. A malformed URL makes new Uri
                    // throw UriFormatException, which the WebException handler does not catch.
                    byte[] responseData = await webClient.DownloadDataTaskAsync(new Uri(fullPath)).ConfigureAwait(false);

                    request.OnResult = delegate
                    {
                        request.Complete(responseData, _userData);
                    };
                    request.Result = FileError.Success;

                }
                catch (WebException e)
                {
                    request.Result = TranslateWebExceptionState(e);
                    request.OnResult = delegate
                    {
                        request.Error(request.Result, e.Message, _userData);
                    };
                }
            };

            request.FileOperation = delegate
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Fails synchronously on the caller's thread: it reports NotFound with a null message and
        /// null user data, then returns null, so callers must handle a null request.
        /// </summary>
        public IFileRequest GetStream(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
        {
            if (_onerror != null)
            {
                _onerror(FileError.NotFound, null, null);
            }

            return null; 
        }

        /// <summary>
        /// Sends the text as the body of an HTTP PUT to writetextfile.
        /// </summary>
        public IFileRequest WriteText(string _path, string _data, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, eFileMode _fileMode, int _priority, FileOpUpdateCallback _onupdate, object _userData)
		{
            string fullPath = FileServerRoot + "/writetextfile?path=" + _path;

			FileRequest request = new FileRequest(_priority);
			request.done(_oncomplete, _onerror);

			FileOperation del = async () => 
            {
				try
                {
					// Encoding happens when the queued operation runs, not when WriteText is
					// called.
					byte[] encodedText = Encoding.UTF8.GetBytes(_data);

					HttpWebRequest webRequest = (HttpWebRequest)HttpUtil.CreateWebRequest(fullPath);
					webRequest.Method = "PUT";
					// ContentLength counts encoded bytes, not characters: the text é is one
					// character but two UTF-8 bytes, so the length is 2.
					webRequest.ContentLength = encodedText.Length;
					webRequest.ContentType = "application/x-www-form-urlencoded";

					if (HttpUtil.ms_logging)
					{
						HttpUtil.LogWebRequest(webRequest, null);
					}

					Task<Stream> data = webRequest.GetRequestStreamAsync();

					// The request stream must be obtained, written and disposed before
					// GetResponseAsync, because disposing it finishes the body.
					await data.ConfigureAwait(false);

					using (Stream stream = data.Result)
					{
						await stream.WriteAsync(encodedText, 0, encodedText.Length).ConfigureAwait(false);
					}

					// The response is fetched only to confirm the server accepted the body, and
					// its content is ignored. A non-success status throws a WebException with
					// ProtocolError, which becomes GeneralRead.
					using (WebResponse webResponse = await webRequest.GetResponseAsync().ConfigureAwait(false))
					{
					}

					request.OnResult = delegate
					{
						// Complete receives the number of bytes sent, not the number of characters
						// in _data.
						request.Complete(encodedText.Length, _userData);
					};
					request.Result = FileError.Success;
                }
                catch (WebException e)
                {
                    request.Result = TranslateWebExceptionState(e);
                    request.OnResult = delegate
                    {
                        request.Error(request.Result, e.Message, _userData);
                    };
                }
            };

            request.FileOperation = delegate
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
		}

		/// <summary>
		/// This and the methods after it throw NotSupportedException synchronously, before any
		/// callback, so callers must catch it rather than wait for _onerror.
		/// </summary>
		public IFileRequest WriteBinary(string _path, byte[] _data, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, eFileMode _fileMode, int _priority, FileOpUpdateCallback _onupdate, object _userData)
		{
			throw new NotSupportedException();
		}

		public IFileRequest ReadIFF(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData)
		{
			throw new NotSupportedException();
		}

		public IFileRequest ReadXML(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData)
		{
			throw new NotSupportedException();
		}

		public IFileRequest ReadJSON(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData)
		{
			throw new NotSupportedException();
		}

		public IFileRequest WriteXML(string _path, XmlDocument _data, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, eFileMode _fileMode, int _priority, FileOpUpdateCallback _onupdate, object _userData)
		{
			throw new NotSupportedException();
		}

		public IFileRequest WriteJSON(string _path, Dictionary<string, object> _data, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, eFileMode _fileMode, int _priority, FileOpUpdateCallback _onupdate, object _userData)
		{
			throw new NotSupportedException();
		}

		public IFileRequest CreateDirectory(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
		{
			throw new NotSupportedException();
		}

		public IFileRequest DirectoryExists(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
		{
			throw new NotSupportedException();
		}

		public IFileRequest FileExists(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
		{
			throw new NotSupportedException();
		}

		public IFileRequest GetDirectoryEntries(string _path, string _searchPattern, SearchOption _searchOption, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, object _userdata)
		{
			throw new NotSupportedException();
		}

		public IFileRequest GetFiles(string _path, string _searchPattern, SearchOption _searchOption, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, object _userdata)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// The dialog and open methods are not asynchronous requests, and they throw at once in the
		/// same way.
		/// </summary>
		public IOpenFileDialog OpenFileDialog()
		{
			throw new NotSupportedException();
		}

		public ISaveFileDialog SaveFileDialog()
		{
			throw new NotSupportedException();
		}

		public void OpenLocation(string _path)
		{
			throw new NotSupportedException();
		}

		public void OpenFile(string _path)
		{
			throw new NotSupportedException();
		}

		public IFileRequest CopyFile(string _srcfile, string _destfile, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData)
		{
			throw new NotSupportedException();
		}

		public IFileRequest CopyDirectory(string _srcdir, string _destdir, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
		{
			throw new NotSupportedException();
		}

		public IFileRequest MoveFile(string _srcfile, string _destfile, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
		{
			throw new NotSupportedException();
		}

		public IFileRequest MoveDirectory(string _srcdir, string _destdir, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
		{
			throw new NotSupportedException();
		}

		public IFileRequest DeleteFile(string _srcfile, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
		{
			throw new NotSupportedException();
		}

		public IFileRequest DeleteDirectory(string _srcdir, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
		{
			throw new NotSupportedException();
		}

		public IFileRequest SetWorkingDirectory(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
		{
			throw new NotSupportedException();
		}

		public IFileRequest GetFileSize(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
		{
			throw new NotSupportedException();
		}

		public IFileRequest GetFileInfo(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
		{
			throw new NotSupportedException();
		}

		public IFileRequest GetFileAttributes(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
		{
			throw new NotSupportedException();
		}

		public IFileRequest BeginLongPath(string _pathToMap, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
		{
			throw new NotSupportedException();
		}

		public IFileRequest EndLongPath(string _pathMapped, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
		{
			throw new NotSupportedException();
		}
		#endregion
	}

}
