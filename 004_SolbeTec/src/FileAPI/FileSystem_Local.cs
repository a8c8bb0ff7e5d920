/*
 * Carries out file operations on the local disk. Most operations build a FileRequest with a
 * priority and the caller's callbacks, attach an async FileOperation and pass it to the shared
 * IAsyncQueue, then return the request at once. The operation does the disk work, records a
 * FileError in Result and stores the step that raises the callbacks in OnResult; that step runs
 * later, when Tick asks the queue to dispatch completed requests. Writes, moves and deletes tell
 * the FileWatcher to ignore the paths they touch and release those ignores inside OnResult.
 * TranslateException turns most exceptions into FileError codes. On Windows, BeginLongPath can map
 * a long directory to a spare drive letter, and Quit undoes any mappings that are still open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Xml;

using Core.CoreOS.FileAPI;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;

namespace SolbeTec.FileAPI 
{
    /// <summary>
    /// The shared state is the queue, the native interface, the watcher and the drive-mapping lock
    /// and cache near the end of the class. Everything else lives in the closures each operation
    /// builds, so requests do not share variables with each other.
    /// </summary>
    public class FileSystem_Local : IFileSystem 
    {
        /// <summary>
        /// Built once in the constructor from the native interface. Most write, move and delete
        /// operations bracket their disk work with its Ignore and CompleteIgnore calls. Tick and
        /// Quit drive its Tick and Shutdown.
        /// </summary>
        public IFileWatcher FileWatcher { get; private set; }

        public const int MAX_CONCURRENT_REQUESTS = 16;

        #region private
        /// <summary>
        /// Receives every queued FileRequest. Tick dispatches finished requests from it, and Quit
        /// disposes it after everything else has been shut down.
        /// </summary>
        private IAsyncQueue FileQueue { get; set; }
        /// <summary>
        /// Used to build the FileWatcher and for the dialog and shell pass-throughs. The file
        /// operations themselves go through System.IO directly.
        /// </summary>
        private INativeFileAPI m_NativeInterface;
        #endregion
        #region constructor / finaliser
        /// <summary>
        /// Quit later shuts down the watcher built here and disposes the queue passed in, so the
        /// caller should not dispose that queue separately while this instance is in use.
        /// </summary>
        public FileSystem_Local(IAsyncQueue _asyncQueue, INativeFileAPI _NativeInterface) 
        {
            FileQueue = _asyncQueue;
            m_NativeInterface = _NativeInterface;

            FileWatcher = new FileWatcher(_NativeInterface);
        }
        #endregion
        #region public
        /// <summary>
        /// Tears down in a fixed order: drive mappings still listed in m_mappedPathsCache are
        /// undone first, then the watcher is stopped, and the queue is disposed last.
        /// </summary>
        public void Quit() 
        {
            // Unmap any paths remaining
            // Take a snapshot of the list, since the call to UnmapPath() will modify the list while it's being iterated
            foreach (string unmappedPath in new List<string>(m_mappedPathsCache))
            {
                // Each leftover mapping is logged at developer level, so a caller that never
                // called EndLongPath can be traced from the log.
                string msg = "Unmapped path on FileSystem.Quit() - '" + unmappedPath + "', resolving now";
                Log.WriteLine(eLog.Developer, msg);
                UnmapPath(unmappedPath);
            }

            // The watcher and the queue are released only after every cached mapping has been
            // detached.
            FileWatcher.Shutdown();
            FileQueue.Dispose();
        }

        /// <summary>
        /// Dispatching completed requests comes before the watcher's own Tick within one call. The
        /// OnResult delegates that release watcher ignores are therefore handed to the queue first
        /// in each cycle.
        /// </summary>
        public void Tick(bool _applicationIsBackground) 
        {
		    // The value -1 is passed through to the queue unchanged; its meaning is defined by
		    // IAsyncQueue.
		    FileQueue.DispatchCompletedRequests(-1);
            FileWatcher.Tick(_applicationIsBackground);
        }
        #endregion

        #region helpers

        /// <summary>
        /// Maps the API's eFileMode one-to-one onto System.IO.FileMode. Any value outside the six
        /// listed cases falls back to OpenOrCreate instead of throwing.
        /// </summary>
        private FileMode TranslateFileMode(eFileMode fileMode) 
        {
            switch (fileMode) 
            {
                case eFileMode.CreateNew: return FileMode.CreateNew;
                case eFileMode.Create: return FileMode.Create;
                case eFileMode.Open: return FileMode.Open;
                case eFileMode.OpenOrCreate: return FileMode.OpenOrCreate;
                case eFileMode.Truncate: return FileMode.Truncate;
                case eFileMode.Append: return FileMode.Append;
            }

            return FileMode.OpenOrCreate;
        }

        /// <summary>
        /// Parses a buffer as a sequence of chunks. Each chunk is a four-character type, a 32-bit
        /// size and that many payload bytes, and the next chunk starts on an even offset. FORM and
        /// LIST chunks are parsed again as nested sequences and stored as dictionaries; other
        /// chunks are stored as raw byte arrays under their type name. Returns null as soon as a
        /// header or payload would run past the end of the buffer.
        /// </summary>
        private Dictionary<string, object> ParseIFF(byte[] data) 
        {
            Dictionary<string, object> header = new Dictionary<string, object>();

            // ixData is the read cursor. An empty buffer skips the loop and yields an empty
            // dictionary rather than null.
            int ixData = 0;
            while (ixData < data.Length) 
            {
                // Fewer than four bytes left for the type means a truncated header. Example: at
                // offset 10 of a 13-byte buffer, 10 + 4 = 14 > 13, so the method returns null.
                if (ixData + 4 > data.Length) 
                {
                    return null;
                }

                // Each byte is cast straight to a char, so the type name is the four byte values
                // taken as characters, including any spaces.
                string chunkType = string.Format("{0}{1}{2}{3}", (char)data[ixData + 0], (char)data[ixData + 1], (char)data[ixData + 2], (char)data[ixData + 3]);
                ixData += 4;
                // The size is read with BitConverter, so it follows the machine's byte order. If
                // fewer than four bytes remain here, BitConverter throws ArgumentException instead
                // of returning null, and ReadIFF reports that as INVALID_REQUEST.
                uint chunkSize = BitConverter.ToUInt32(data, ixData);
                ixData += 4;
                // ixData is an int and chunkSize a uint, so the sum is computed as a long and a
                // huge size cannot wrap round; it is simply rejected. Example: an 8-byte header at
                // offset 0 of a 12-byte buffer with size 5 gives 8 + 5 = 13 > 12, so the result is
                // null.
                if (ixData + chunkSize > data.Length) 
                {
                    return null;
                }

                byte[] chunkData = new byte[chunkSize];
                Array.Copy(data, ixData, chunkData, 0, chunkSize);
                // A chunk type repeated at the same level makes Dictionary.Add throw
                // ArgumentException, which ReadIFF reports as INVALID_REQUEST. A nested chunk
                // whose contents fail to parse is stored with a null value.
                if (chunkType.Equals("FORM") || chunkType.Equals("LIST") || chunkType.Equals("CAT")) 
                {
                    header.Add(chunkType, ParseIFF(chunkData));
                } 
                else 
                {
                    header.Add(chunkType, chunkData);
                }

                // Moves the cursor past the payload. The cast back to int cannot overflow, because
                // the bounds check above already limited chunkSize to what fits in the buffer.
                ixData += (int)chunkSize;
                // An odd end offset skips one pad byte. Example: a 3-byte payload after an 8-byte
                // header at offset 0 ends at 11, so the next chunk is read from 12; a pad that
                // runs past the end simply ends the loop.
                if ((ixData & 1) != 0) 
                {
                    ixData++;
                }
            }

            return header;
        }

        #endregion
        #region I_FILESYSTEM
        /// <summary>
        /// Reads the whole file as UTF-8 text and completes with the string. A missing file is
        /// reported as FILE_NOT_FOUND through the error callback without throwing; other failures
        /// go through TranslateException.
        /// </summary>
        public IFileRequest ReadText(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData) 
        {
            // Pattern shared by the queued operations: the request carries the priority, done
            // registers both callbacks, and the closure below fills in Result and OnResult for
            // later dispatch.
            FileRequest request = new FileRequest(_priority);
            request.done(_oncomplete, _onerror);

            // The worker part never calls the user callbacks directly. It only assigns Result and
            // an OnResult delegate, so the callbacks run wherever the queue later dispatches the
            // request.
            FileOperation del = async () =>
            {
                try
                {
                    // Checked up front so the common missing-file case needs no exception. A file
                    // removed between this check and the open still ends in the catch, as
                    // FILE_NOT_FOUND via TranslateException.
                    if (!File.Exists(_path)) 
                    {
                        request.Result = FileError.FILE_NOT_FOUND;
                        request.OnResult = delegate 
                        {
                            request.Error(request.Result, "file not found", _userData);
                        };
                        return;
                    }

                    // FileShare.Read lets other readers open the file at the same time but keeps
                    // writers out while the stream is open.
                    using (var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        // Times only the read. A read taking over 1500 ms is logged with the path
                        // and the length of the decoded string.
                        Stopwatch timer = new Stopwatch();
                        timer.Start();

                        // read whole file
                        string textData = await sr.ReadToEndAsync().ConfigureAwait(false);

                        // pass to main thread
                        string data = textData;

                        timer.Stop();
                        if (timer.ElapsedMilliseconds > 1500)
                        {
                            Log.WriteLine(eLog.Developer, "Long file request '" + _path + "', took " + timer.ElapsedMilliseconds + "(ms), data size: " + data.Length.ToString("#,##0") + " bytes");
                        }

                        request.Result = FileError.OK;
                        request.OnResult = delegate 
                        {
                            request.Complete(data, _userData);
                        };
                    }
                } 
                catch (Exception e) 
                {
                    // Any other failure, such as a sharing violation or a bad path, is mapped to a
                    // FileError and reported with the exception's message.
                    request.Result = TranslateException(e);
                    request.OnResult = delegate 
                    {
                        request.Error(request.Result, e.Message, _userData);
                    };
                }
            };

            // The wrapper calls del on each invocation, so every run of FileOperation starts a
            // fresh task.
            request.FileOperation = () => 
            {
                return del();
            };

            // Queued only after FileOperation is set. The request is returned at once, so the
            // caller holds it while the work is still pending.
            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Reads the whole file into one byte array and completes with it. It uses the same
        /// missing-file shortcut and exception mapping as ReadText.
        /// </summary>
        public IFileRequest ReadBinary
        (
            string _path, 
            FileOpCompleteCallback _oncomplete, 
            FileOpErrorCallback _onerror, 
            int _priority, 
            FileOpUpdateCallback _onupdate, 
            object _userData
        ) 
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_oncomplete, _onerror);

            FileOperation del = async () =>
            {
                try 
                {
                    // check the file actually exists (If not don't throw an exception that needs to get get caught)
                    if (!File.Exists(_path)) 
                    {
                        request.Result = FileError.FILE_NOT_FOUND;
                        request.OnResult = delegate 
                        {
                            request.Error(request.Result, "file not found", _userData);
                        };
                        return;
                    }

                    // read in the file one go (more efficient than reading 4K at a time)
                    using (var fs = File.Open(_path, FileMode.Open, FileAccess.Read, FileShare.Read)) 
                    {
                        // The buffer is sized from the stream length when the file is opened, and
                        // a single ReadAsync call fills it.
                        byte[] data = new byte[fs.Length];
                        #pragma warning disable 0168 // Unused arg (byte count)
                        int bytesRead = await fs.ReadAsync(data, 0, (int)fs.Length).ConfigureAwait(false);
                        #pragma warning restore 0168

                        request.Result = FileError.OK;
                        request.OnResult = delegate 
                        {
                            request.Complete(data, _userData);
                        };
                    }
                } 
                catch (Exception e) 
                {
                    request.Result = TranslateException(e);
                    request.OnResult = delegate 
                    {
                        request.Error(request.Result, e.Message, _userData);
                    };
                }
            };

            request.FileOperation = () => 
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Reads the file as UTF-8 text and parses it with JsonHelper into a string-keyed
        /// dictionary before completing. Parsing happens in the worker part, so an exception from
        /// JsonHelper ends in the catch and is mapped by TranslateException.
        /// </summary>
        public IFileRequest ReadJSON
        (
            string _path, 
            FileOpCompleteCallback _oncomplete, 
            FileOpErrorCallback _onerror, 
            int _priority, 
            FileOpUpdateCallback _onupdate, 
            object _userData
        ) 
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_oncomplete, _onerror);

            FileOperation del = async () =>
            {
                try 
                {
                    if (!File.Exists(_path)) 
                    {
                        request.Result = FileError.FILE_NOT_FOUND;
                        request.OnResult = delegate 
                        {
                            request.Error(request.Result, "file not found", _userData);
                        };
                        return;
                    }

                    using (var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        string strdata = await sr.ReadToEndAsync().ConfigureAwait(false);
                        Dictionary<string, object> dict = JsonHelper.DeserializeObject(strdata);
						
                        request.Result = FileError.OK;
                        request.OnResult = delegate 
                        {
                            request.Complete(dict, _userData);
                        };
                    }
                } 
                catch (Exception e) 
                {
                    request.Result = TranslateException(e);
                    request.OnResult = delegate 
                    {
                        request.Error(request.Result, e.Message, _userData);
                    };
                }
            };

            request.FileOperation = () => 
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Reads the file as UTF-8 text, loads it into an XmlDocument and completes with the
        /// document. Malformed XML makes LoadXml throw XmlException, which TranslateException maps
        /// to INVALID_REQUEST.
        /// </summary>
        public IFileRequest ReadXML(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData) 
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_oncomplete, _onerror);

            FileOperation del = async () =>
            {
                try 
                {
                    if (!File.Exists(_path)) 
                    {
                        request.Result = FileError.FILE_NOT_FOUND;
                        request.OnResult = delegate 
                        {
                            request.Error(request.Result, "file not found", _userData);
                        };
                        return;
                    }

                    using (var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        // read whole file
                        string xmlstr = await sr.ReadToEndAsync().ConfigureAwait(false);

                        XmlDocument data = new XmlDocument();
                        data.XmlResolver = null; // Don't resolve external entities - avoids XXE - CWE-611
                        data.LoadXml(xmlstr);

                        request.Result = FileError.OK;
                        request.OnResult = delegate 
                        {
                            request.Complete(data, _userData);
                        };
                    }
                } 
                catch (Exception e) 
                {
                    request.Result = TranslateException(e);
                    request.OnResult = delegate 
                    {
                        request.Error(request.Result, e.Message, _userData);
                    };
                }
            };

            request.FileOperation = () => 
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// There is no existence check here, so a missing file takes the exception path and becomes
        /// FILE_NOT_FOUND. The whole file is handed to ParseIFF; if ParseIFF returns null for
        /// truncated data, the request still completes with OK and a null dictionary.
        /// </summary>
        public IFileRequest ReadIFF
        (
            string _path, 
            FileOpCompleteCallback _oncomplete, 
            FileOpErrorCallback _onerror, 
            int _priority, 
            FileOpUpdateCallback _onupdate, 
            object _userData
        ) 
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_oncomplete, _onerror);

            FileOperation del = async () =>
            {
                try 
                {
                    // read in the file one go (more efficient than reading 4K at a time)
                    using (var fs = File.Open(_path, FileMode.Open, FileAccess.Read, FileShare.Read)) 
                    {
                        byte[] data = new byte[fs.Length];
                        #pragma warning disable 0168 // Unused arg (byte count)
                        int bytesRead = await fs.ReadAsync(data, 0, (int)fs.Length).ConfigureAwait(false);
                        #pragma warning restore 0168

                        Dictionary<string, object> chunkData = ParseIFF(data);
                        request.Result = FileError.OK;
                        request.OnResult = delegate 
                        {
                            request.Complete(chunkData, _userData);
                        };
                    }
                } 
                catch (Exception e) 
                {
                    request.Result = TranslateException(e);
                    request.OnResult = delegate 
                    {
                        request.Error(request.Result, e.Message, _userData);
                    };
                }
            };

            request.FileOperation = () => 
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Opens the file and completes with a StreamReader over a buffered stream. All three
        /// streams are disposed inside OnResult straight after Complete returns, so the completion
        /// callback must read everything it needs before it returns.
        /// </summary>
        public IFileRequest GetStream
        (
            string _path, 
            FileOpCompleteCallback _oncomplete, 
            FileOpErrorCallback _onerror, 
            int _priority, 
            object _userData
        ) 
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_oncomplete, _onerror);
            request.FileOperation = delegate 
            {
                // Opening the file is synchronous, so it is wrapped in Task.Run to run on a
                // thread-pool thread.
                return Task.Run(() => 
                {
                    // Declared outside the try so that both the success and the failure delegates
                    // can dispose whichever streams were actually created; the null checks cover
                    // an open that failed partway.
                    FileStream fs = null;
                    BufferedStream bs = null;
                    StreamReader sr = null;
                    try 
                    {
                        fs = File.Open(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
                        bs = new BufferedStream(fs);
                        sr = new StreamReader(bs);

                        // Result is OK as soon as the open succeeds; nothing has been read from
                        // the file at this point.
                        request.Result = FileError.OK;
                        request.OnResult = delegate 
                        {
                            request.Complete(sr, _userData);

                            // Disposed from the outermost wrapper inward: reader, then buffer,
                            // then file stream.
                            if (sr != null) 
                            {
                                sr.Dispose();
                            }

                            if (bs != null) 
                            {
                                bs.Dispose();
                            }

                            if (fs != null) 
                            {
                                fs.Dispose();
                            }
                        };
                    } 
                    catch (Exception e) 
                    {
                        request.Result = FileError.INVALID_REQUEST;
                        request.Result = TranslateException(e);
                        request.OnResult = delegate 
                        {
                            request.Error(request.Result, e.Message, _userData);
                            if (sr != null) 
                            {
                                sr.Dispose();
                            }

                            if (bs != null) 
                            {
                                bs.Dispose();
                            }

                            if (fs != null) 
                            {
                                fs.Dispose();
                            }
                        };
                    }
                });
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Encodes the text as UTF-8 and hands it to WriteBinary, which supplies the staging,
        /// watcher and callback behaviour. Null or empty text writes zero bytes.
        /// </summary>
        public IFileRequest WriteText
        (
            string _path, 
            string _data, 
            FileOpCompleteCallback _oncomplete, 
            FileOpErrorCallback _onerror, 
            eFileMode _fileMode, 
            int _priority, 
            FileOpUpdateCallback _onupdate, 
            object _userData
        ) 
        {
            // encode entire text file UTF8 (we don't be glyph access, just straight char codes)
            byte[] data = string.IsNullOrEmpty(_data) ? new byte[0] : System.Text.Encoding.UTF8.GetBytes(_data);
            return WriteBinary(_path, data, _oncomplete, _onerror, _fileMode, _priority, _onupdate, _userData);
        }

        /// <summary>
        /// Replaces _dest with _src in three stages: check whether _dest exists, delete it if it
        /// does, then move _src into its place. Each stage retries up to 10 times with a 200 ms
        /// sleep after each failure, so one stage can block the thread for about two seconds. On
        /// return, _ex holds the last exception of the stage that gave up, or null on success, and
        /// _lasterror holds its message. A stage that gives up stops the later ones.
        /// </summary>
        private void ExistDeleteMove(string _src, string _dest, out Exception _ex, out string _lasterror)
        {
            int tries;
            _ex = null; 
            _lasterror = "";
            bool bDest = false;

            // Each retry loop breaks on the first success and counts down only on failure, so
            // tries reaching 0 means all ten attempts threw.
            tries = 10;
            while (tries > 0)
            {
                try
                {
                    bDest = File.Exists(_dest);
                    // Cleared on success, so an exception from an earlier failed attempt does not
                    // outlive a later successful one.
                    _ex = null;
                }
                catch (Exception e)
                {
                    _lasterror = e.Message;
                    _ex = e;
                    System.Threading.Thread.Sleep(200);
                    tries--;
                    continue;
                }
                break;
            }
            if (tries <= 0)
            {
                Log.WriteLine(eLog.Default, "Error, can't check file exists for file " + _dest + ". Exception \"" + _lasterror + "\"");
                return;
            }

            // tries is reset before the delete branch. When _dest does not exist, the check below
            // sees 10 and carries on to the move.
            tries = 10;
            if (bDest && (_ex == null))
            {
                while (tries > 0)
                {
                    try
                    {
                        File.Delete(_dest);
                        _ex = null;
                    }
                    catch (Exception e)
                    {
                        _lasterror = e.Message;
                        _ex = e;
                        System.Threading.Thread.Sleep(200);
                        tries--;
                        continue;
                    }
                    break;
                }
            }
            if (tries <= 0)
            {
                Log.WriteLine(eLog.Default, "Error, can't delete file before moving for file " + _dest + ". Exception \"" + _lasterror + "\"");
                return;
            }

            if (_ex == null)
            {
                tries = 10;
                while (tries > 0)
                {
                    try
                    {
                        // File.Move does not overwrite an existing destination, which is why any
                        // existing _dest is deleted first.
                        File.Move(_src, _dest);
                        _ex = null;
                    }
                    catch (Exception e)
                    {
                        _lasterror = e.Message;
                        _ex = e;
                        System.Threading.Thread.Sleep(200);
                        tries--;
                        continue;
                    }
                    break;
                }
                if (tries <= 0)
                {
                    // A move that never succeeded is only logged here. The caller learns of the
                    // failure through _ex and reports it on the request.
                    Log.WriteLine(eLog.Default, "Error, can't move the file \"" + _src + "\" to \"" + _dest + "\".   Exception \"" + _lasterror + "\"");
                }
            }
        }

        /// <summary>
        /// Completes with null data on success. On failure the error callback receives lasterr,
        /// which is the exception message plus the path when the write itself failed, or
        /// ExistDeleteMove's last message when the swap failed. Watcher ignores cover both the real
        /// path and the staging path for the whole operation and are released inside OnResult
        /// before either callback runs.
        /// </summary>
        public IFileRequest WriteBinary
        (
            string _path, 
            byte[] _data, 
            FileOpCompleteCallback _oncomplete, 
            FileOpErrorCallback _onerror, 
            eFileMode _fileMode, 
            int _priority, 
            FileOpUpdateCallback _onupdate, 
            object _userData
        ) 
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_oncomplete, _onerror);
            // for Append, write the file directly.  Otherwise, write to a .new file first and then do
            // a delete and move if successful (with no chance of action in between).
            bool bWriteBak = _fileMode != eFileMode.Append;
            // Example: for "save.dat" in Create mode the bytes go to "save.dat.new" first. In
            // Append mode bakPath is "save.dat" itself, so both the staging checks and the swap
            // are skipped.
            string bakPath = bWriteBak ? _path + ".new" : _path;
            // Declared outside the operation closure; ExistDeleteMove or the catch fills them in,
            // and OnResult reads them.
            string lasterr = "";
            Exception ex = null;

            FileOperation del = async () =>
            {
                // Registered before any disk access, so the staging write, the delete of the old
                // file and the move are not reported to the watcher as outside changes.
                FileWatcher.IgnoreFileChanged(_path); // filechanges are invalidated until we refresh the whole lot
                FileWatcher.IgnoreFileDeleted(_path); // filechanges are invalidated until we refresh the whole lot
                FileWatcher.IgnoreFileChanged(bakPath);

                try 
                {
                    // write to file

                    // The mode's rules on existence apply to the real file. The staging file is
                    // always written fresh, so no bytes from an earlier attempt remain in it.
                    FileMode writeMode = TranslateFileMode(_fileMode);
                    // Example: CreateNew on an existing file throws IOException here, reported as
                    // IO_ERROR. Open or Truncate on a missing file throws FileNotFoundException,
                    // reported as FILE_NOT_FOUND. Create and OpenOrCreate pass straight through.
                    if (bWriteBak)
                    {
                        if (writeMode == FileMode.CreateNew && File.Exists(_path))
                            throw new IOException("File already exists");
                        if ((writeMode == FileMode.Open || writeMode == FileMode.Truncate) && !File.Exists(_path))
                            throw new FileNotFoundException("file not found", _path);
                        writeMode = FileMode.Create;
                    }

                    // FileShare.None keeps other openers out of the file while it is written. The
                    // stream is disposed before the swap below begins.
                    using (var fs = File.Open(bakPath, writeMode, FileAccess.Write, FileShare.None)) 
                    {
                        Stopwatch timer = new Stopwatch();
                        timer.Start();

                        await fs.WriteAsync(_data, 0, _data.Length).ConfigureAwait(false);

                        timer.Stop();
                        // Slow writes are logged with the real path rather than the staging path,
                        // together with the byte count.
                        if (timer.ElapsedMilliseconds > 1500)
                        {
                            Log.WriteLine(eLog.Developer, "Long write request '" + _path + "', took " + timer.ElapsedMilliseconds + "(ms), data size: " + _data.Length.ToString("#,##0") + " bytes");
                        }
                    }

                    // copy complete - swap in
                    if (bWriteBak)
                    {
                        // Runs after the using block, so the staging file's handle is already
                        // closed when it is moved. A failed swap is reported through ex, not as an
                        // exception.
                        ExistDeleteMove(bakPath, _path, out ex, out lasterr);
                    }
                } 
                catch (Exception e) 
                {
                    // Only the write, the staging checks or an exception thrown out of the swap
                    // reach this catch; ExistDeleteMove reports its own retry failures through ex.
                    lasterr = e.Message + " ( " + _path + " )";
                    YYDebug.BreakDebugger(lasterr, "WriteBinary");
                    ex = e;
                }

                // Result stays OK unless either the catch or ExistDeleteMove left an exception
                // behind.
                request.Result = FileError.OK;
                if (ex != null) 
                {
                    request.Result = TranslateException(ex);
                }

                request.OnResult = delegate 
                {
                    // Ignores are released on both outcomes and before the user callback, so the
                    // watcher resumes reporting these paths once the result is dispatched.
                    FileWatcher.CompleteIgnoreFileChanged(_path);
                    FileWatcher.CompleteIgnoreFileDeleted(_path);
                    FileWatcher.CompleteIgnoreFileChanged(bakPath);
                    if (ex == null)
                        request.Complete(null, _userData); 
                    else
                        request.Error(request.Result, lasterr, _userData); 
                };
            };

            request.FileOperation = () => 
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Serialises the document with tab indentation into _path + ".new", then swaps it into
        /// place with ExistDeleteMove. On success the completion callback receives request.Result,
        /// which is FileError.OK, as its data.
        /// </summary>
        public IFileRequest WriteXML
        (
            string _path, 
            XmlDocument _data, 
            FileOpCompleteCallback _oncomplete, 
            FileOpErrorCallback _onerror, 
            eFileMode _fileMode, 
            int _priority, 
            FileOpUpdateCallback _onupdate, 
            object _userData
        ) 
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_oncomplete, _onerror);

            string bakPath = _path + ".new";

            FileOperation del = async () =>
            {
                FileWatcher.IgnoreFileChanged(_path); // filechanges are invalidated until we refresh the whole lot
                FileWatcher.IgnoreFileDeleted(_path); // filechanges are invalidated until we refresh the whole lot
                FileWatcher.IgnoreFileChanged(bakPath);

                // Each run of the operation starts with no exception and an empty message.
                Exception    ex = null;
                string       lasterr = "";

                try {
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Async = true;
                    settings.Indent = true;
                    settings.IndentChars = "\t";
                    // XmlWriter.Create creates or overwrites the staging file. Async must be set
                    // for FlushAsync to be allowed on this writer.
                    XmlWriter writer = XmlWriter.Create(bakPath, settings);
                    // WriteContentTo is itself a synchronous call; only the final flush is
                    // awaited.
                    _data.WriteContentTo(writer);
                    await writer.FlushAsync().ConfigureAwait(false);
                    // Closing the writer releases the staging file before ExistDeleteMove tries to
                    // move it.
                    writer.Close();

                    // copy complete - swap in
                    ExistDeleteMove(bakPath, _path, out ex, out lasterr);
                } 
                catch (Exception e) 
                {
                    lasterr = e.Message + " ( " + _path + " )";
                    YYDebug.BreakDebugger(lasterr, "WriteXML");
                    ex = e;
                }

                request.Result = FileError.OK;
                if (ex != null) 
                {
                    request.Result = TranslateException(ex);
                }

                request.OnResult = delegate 
                {
                    FileWatcher.CompleteIgnoreFileChanged(_path);
                    FileWatcher.CompleteIgnoreFileDeleted(_path);
                    FileWatcher.CompleteIgnoreFileChanged(bakPath);
                    if (ex == null)
                        request.Complete(request.Result, _userData);
                    else
                        request.Error(request.Result, lasterr, _userData);
                };
            };

            request.FileOperation = () => 
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

	    /// <summary>
	    /// Serialises the dictionary with JsonHelper on the caller's thread, encodes it as UTF-8
	    /// and returns WriteBinary's queued request. If serialisation throws
	    /// InvalidOperationException or ArgumentException, the method instead returns a separate
	    /// request that is never passed to QueueRequest, with INVALID_REQUEST and an error delegate
	    /// already set in it. Exceptions of other types reach the caller.
	    /// </summary>
	    public IFileRequest WriteJSON
	    (
		    string _path, 
		    Dictionary<string, object> _data, 
		    FileOpCompleteCallback _oncomplete, 
		    FileOpErrorCallback _onerror, 
		    eFileMode _fileMode, 
		    int _priority, 
		    FileOpUpdateCallback _onupdate, 
		    object _userData
	    ) 
	    {
            // Created up front and used only when serialisation fails; on success it is discarded.
            var dummyRequest = new FileRequest(_priority);
		    try
		    {
			    // The second argument is passed as true; its effect is defined by JsonHelper.
			    string jsonText = JsonHelper.SerializeObject(_data, true);
			    byte[] data = System.Text.Encoding.UTF8.GetBytes(jsonText);
			    return WriteBinary(_path, data, _oncomplete, _onerror, _fileMode, _priority, _onupdate, _userData);
            }
		    catch (InvalidOperationException e)
		    {
			    dummyRequest.Result = FileError.INVALID_REQUEST;
			    dummyRequest.OnResult = delegate 
			    {
				    dummyRequest.Error(dummyRequest.Result, e.Message, _userData);
			    };
		    }
            catch (ArgumentException e)
            {
                dummyRequest.Result = FileError.INVALID_REQUEST;
                dummyRequest.OnResult = delegate 
                {
                    dummyRequest.Error(dummyRequest.Result, e.Message, _userData);
                };
            }

		    return dummyRequest;
	    }

        /// <summary>
        /// Creates the directory and any missing parents. A directory that already exists is not an
        /// error, because Directory.CreateDirectory succeeds in that case. Uses the fixed priority
        /// -999 and passes null user data to both callbacks.
        /// </summary>
        public IFileRequest CreateDirectory(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror) 
        {
            FileRequest request = new FileRequest(-999);
            request.done(_oncomplete, _onerror);

            FileOperation del = async () => 
            {
                // Task.Run moves the blocking Directory call onto a thread-pool thread. The
                // awaited task finishes once Result and OnResult are set.
                await Task.Run(() =>
                {
                    // Registered on the worker thread and released in OnResult on both success and
                    // failure.
                    FileWatcher.IgnoreDirectoryCreated(_path);

                    try 
                    {
                        Directory.CreateDirectory(_path);
                        request.Result = FileError.OK;

                        request.OnResult = delegate 
                        {
                            FileWatcher.CompleteIgnoreDirectoryCreated(_path);
                            request.Complete(null, null);
                        };
                    } 
                    catch (Exception e) 
                    {
                        request.Result = TranslateException(e);

                        request.OnResult = delegate 
                        {
                            FileWatcher.CompleteIgnoreDirectoryCreated(_path);
                            request.Error(request.Result, e.Message, null);
                        };
                    }
                }).ConfigureAwait(false);
            };

            request.FileOperation = () => 
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Reports the answer through Complete in both cases: the data is OK when the directory
        /// exists and PATH_NOT_FOUND when it does not. Callers must therefore inspect that value
        /// rather than wait for the error callback; only an exception reaches the error callback.
        /// </summary>
        public IFileRequest DirectoryExists(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror) 
        {
            FileRequest request = new FileRequest(-999);
            request.done(_oncomplete, _onerror);

            FileOperation del = async () => 
            {
                try 
                {
                    await Task.Run(() =>
                    {
                         request.Result = Directory.Exists(_path) ? FileError.OK : FileError.PATH_NOT_FOUND;
                         request.OnResult = delegate 
                         {
                            request.Complete(request.Result, null);
                         };
                    }).ConfigureAwait(false);
                    
                    
                } 
                catch (Exception e) 
                {
                    request.Result = TranslateException(e);

                    request.OnResult = delegate 
                    {
                        request.Error(request.Result, e.Message, null);
                    };
                }
            };

            request.FileOperation = () => 
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Like DirectoryExists, this completes with OK or FILE_NOT_FOUND as the data. An
        /// unexpected exception also goes to Complete, carrying its translated code.
        /// </summary>
        public IFileRequest FileExists(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror) 
        {
            FileRequest request = new FileRequest(-999);
            request.done(_oncomplete, _onerror);

            FileOperation del = async () => 
            {
                await Task.Run(() =>
                {
                    try 
                    {
                        request.Result = File.Exists(_path) ? FileError.OK : FileError.FILE_NOT_FOUND;
                        request.OnResult = delegate 
                        {
                            request.Complete(request.Result, null);
                        };
                    }
                    catch (NotSupportedException) 
                    {
                        request.Result = FileError.FILE_NOT_FOUND;
                    }
                    catch (Exception e) 
                    {
                        request.Result = TranslateException(e);

                        request.OnResult = delegate 
                        {
                            request.Complete(request.Result, null);
                        };
                    }
				}).ConfigureAwait(false);
                
            };

            request.FileOperation = () => 
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Lists files and subdirectories that match the pattern, each prefixed with _path, and
        /// completes with the array. It recurses only when _searchOption is AllDirectories. A
        /// missing directory throws DirectoryNotFoundException and is reported as PATH_NOT_FOUND.
        /// </summary>
        public IFileRequest GetDirectoryEntries(string _path, string _searchPattern, SearchOption _searchOption, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, object _userdata) 
        {
            FileRequest request = new FileRequest(-999);
            request.done(_oncomplete, _onerror);

            FileOperation del = async () => 
            {
                await Task.Run(() =>
                {
                    try 
                    {
                        string[] results = Directory.GetFileSystemEntries(_path, _searchPattern, _searchOption);

                        request.Result = FileError.OK;
                        request.OnResult = delegate 
                        {
                            request.Complete(results, _userdata);
                        };
                    } 
                    catch (Exception e) 
                    {
                        request.Result = TranslateException(e);

                        request.OnResult = delegate 
                        {
                            request.Error(request.Result, e.Message, _userdata);
                        };
                    }
				}).ConfigureAwait(false);
                
            };

            request.FileOperation = () => 
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Same as GetDirectoryEntries but returns files only. The whole list is built before the
        /// callback runs, so a deep AllDirectories search arrives as one array.
        /// </summary>
        public IFileRequest GetFiles(string _path, string _searchPattern, SearchOption _searchOption, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, object _userdata) 
        {
            FileRequest request = new FileRequest(-999);
            request.done(_oncomplete, _onerror);

            FileOperation del = async () => 
            {
                await Task.Run(() =>
                {
                    try 
                    {
                        string[] results = Directory.GetFiles(_path, _searchPattern, _searchOption);
                        request.Result = FileError.OK;
                        request.OnResult = delegate 
                        {
                            request.Complete(results, _userdata);
                        };
                    } 
                    catch (Exception e) 
                    {
                        request.Result = TranslateException(e);
                        request.OnResult = delegate 
                        {
                            request.Error(request.Result, e.Message, _userdata);
                        };
                    }
				}).ConfigureAwait(false);
                
            };

            request.FileOperation = () => 
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Returns the dialog object straight from the native interface; no FileRequest or queue is
        /// involved.
        /// </summary>
        public virtual IOpenFileDialog OpenFileDialog() 
        {
            return m_NativeInterface.CreateOpenFileDialog();
        }

        public virtual ISaveFileDialog SaveFileDialog() 
        {
            return m_NativeInterface.CreateSaveFileDialog();
        }

        /// <summary>
        /// The shell pass-throughs call the native interface directly rather than queuing a
        /// request.
        /// </summary>
        public virtual void OpenLocation(string _path) 
        {
            m_NativeInterface.OpenFileExplorerAtLocation(_path);
        }

        public void OpenFile(string _path)
        {
            m_NativeInterface.OpenFile(_path);
        }

        /// <summary>
        /// Copies one file, creating the destination directory first when it is missing and
        /// overwriting any existing destination. The copy's last-write time is then set to the
        /// current local time. Changes to the destination are ignored by the watcher from the start
        /// of the operation until OnResult.
        /// </summary>
        public IFileRequest CopyFile(string _srcfile, string _destfile, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData) 
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_oncomplete, _onerror);

            FileOperation del = async () =>
            {
                FileWatcher.IgnoreFileChanged(_destfile); // filechanges are invalidated until we refresh the whole lot
                
                try 
                {
                    // If the source then fails to open, the directory created here stays behind,
                    // because the source is opened only after the directory step.
                    string directory = MacroPath.GetDirectoryName(_destfile);
                    if (!Directory.Exists(directory)) 
                    {
                        FileWatcher.IgnoreDirectoryCreated(directory);
                        Directory.CreateDirectory(directory);
                        FileWatcher.CompleteIgnoreDirectoryCreated(directory);
                    }
                    using (var SourceStream = File.Open(_srcfile, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (var DestinationStream = File.Create(_destfile))
                        {
                            await SourceStream.CopyToAsync(DestinationStream).ConfigureAwait(false);
                        }
                    }
                    // Set after both streams are disposed, so the stamp is applied to the finished
                    // file.
                    File.SetLastWriteTime(_destfile, DateTime.Now);
                    request.Result = FileError.OK;

                    request.OnResult = delegate 
                    {
                        FileWatcher.CompleteIgnoreFileChanged(_destfile);
                        request.Complete(null, _userData);
                    };
                } 
                
                catch (Exception e) 
                {
                    request.Result = TranslateException(e);

                    request.OnResult = delegate 
                    {
                        FileWatcher.CompleteIgnoreFileChanged(_destfile);
                        request.Error(request.Result, e.Message, _userData);
                    };
                }
            };

            request.FileOperation = () => 
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Recursively copies a directory tree. At each level the files are copied with overwrite
        /// and stamped with the current time; then, when copySubDirs is true, each subdirectory is
        /// copied into a same-named child of the destination. It runs synchronously and throws on
        /// the first failure, leaving whatever was already copied in place. Watcher ignores here
        /// are registered and released around each single step.
        /// </summary>
        private void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs) 
        {
            // source directory
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            if (!dir.Exists) 
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
            }

            // Listed before the destination is created, so a destination created here directly
            // inside the source is not in the list and is not copied into itself.
            DirectoryInfo[] dirs = dir.GetDirectories();

            if (!Directory.Exists(destDirName)) 
            {
                FileWatcher.IgnoreDirectoryCreated(destDirName);
                Directory.CreateDirectory(destDirName);
                FileWatcher.CompleteIgnoreDirectoryCreated(destDirName);
            }

            FileInfo[] files = dir.GetFiles();

            foreach (FileInfo file in files) 
            {
                string targetFilePath = MacroPath.Combine(destDirName, file.Name);
                FileWatcher.IgnoreFileChanged(targetFilePath); // filechanges are invalidated until we refresh the whole lot
                // The true argument overwrites a file already present at the target path.
                file.CopyTo(targetFilePath, true);
                File.SetLastWriteTime(targetFilePath, DateTime.Now);
                FileWatcher.CompleteIgnoreFileChanged(targetFilePath);
            }

            if (copySubDirs) 
            {
                foreach (DirectoryInfo subdir in dirs) 
                {
                    string targetDirPath = MacroPath.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, targetDirPath, copySubDirs);
                }
            }
        }

        /// <summary>
        /// Moves one file, creating the destination directory when it is missing, then stamps the
        /// moved file with the current time. File.Move throws IOException when the destination
        /// already exists, which is reported as IO_ERROR. Watcher ignores on the destination and
        /// the source last until OnResult.
        /// </summary>
        public IFileRequest MoveFile(string _srcfile, string _destfile, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData) 
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_oncomplete, _onerror);

            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    FileWatcher.IgnoreFileChanged(_destfile); // filechanges are invalidated until we refresh the whole lot
                    FileWatcher.IgnoreFileDeleted(_srcfile); // filedeleted are invalidated until we refresh the whole lot

                    try 
                    {
                        string directory = MacroPath.GetDirectoryName(_destfile);
                        if ( ! Directory.Exists(directory)) 
                        {
                            FileWatcher.IgnoreDirectoryCreated(directory);
                            Directory.CreateDirectory(directory);
                            FileWatcher.CompleteIgnoreDirectoryCreated(directory);
                        }

                        File.Move(_srcfile, _destfile);
                        // Stamped after the move, because a moved file keeps the timestamps it had
                        // at the source.
                        File.SetLastWriteTime(_destfile, DateTime.Now);
                        request.Result = FileError.OK;

                        request.OnResult = delegate 
                        {
                            FileWatcher.CompleteIgnoreFileChanged(_destfile);
                            FileWatcher.CompleteIgnoreFileDeleted(_srcfile);
                            request.Complete(null, _userData);
                        };
                    } 
                    
                    catch (Exception e) 
                    {
                        request.Result = TranslateException(e);

                        request.OnResult = delegate 
                        {
                            FileWatcher.CompleteIgnoreFileChanged(_destfile);
                            FileWatcher.CompleteIgnoreFileDeleted(_srcfile);
                            request.Error(request.Result, e.Message, _userData);
                        };
                    }
				}).ConfigureAwait(false);
                
            };

            request.FileOperation = () => 
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Moves a directory after making sure the destination's parent exists; DoMoveDirectory
        /// handles renames that change only letter case. The destination goes on the watcher's
        /// file-changed ignore list and the source on its file-deleted list, and both are released
        /// in OnResult on either outcome.
        /// </summary>
        public IFileRequest MoveDirectory(string _srcdir, string _destdir, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData) 
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_oncomplete, _onerror);

            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    FileWatcher.IgnoreFileChanged(_destdir); // filechanges are invalidated until we refresh the whole lot
            
                    FileWatcher.IgnoreFileDeleted(_srcdir); // filedeleted are invalidated until we refresh the whole lot

                    try 
                    {
                        // Only the destination's parent is created. The destination itself must
                        // not exist yet, because Directory.Move creates it and throws IOException
                        // if it is already present.
                        string directory = MacroPath.GetDirectoryName(_destdir);
                        if (!Directory.Exists(directory)) 
                        {
                            FileWatcher.IgnoreDirectoryCreated(directory);
                            Directory.CreateDirectory(directory);
                            FileWatcher.CompleteIgnoreDirectoryCreated(directory);
                        }

                        DoMoveDirectory(_srcdir, _destdir);

                        request.Result = FileError.OK;

                        request.OnResult = delegate 
                        {
                            FileWatcher.CompleteIgnoreFileChanged(_destdir);
                            FileWatcher.CompleteIgnoreFileDeleted(_srcdir);
                            request.Complete(null, _userData);
                        };
                    } 
                    
                    catch (Exception e) 
                    {
                        request.Result = TranslateException(e);

                        request.OnResult = delegate 
                        {
                            FileWatcher.CompleteIgnoreFileChanged(_destdir);
                            FileWatcher.CompleteIgnoreFileDeleted(_srcdir);
                            request.Error(request.Result, e.Message, _userData);
                        };
                    }
				}).ConfigureAwait(false);
                
            };

            request.FileOperation = () => 
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Moves the directory, going through a temporary sibling name when the source and
        /// destination differ only in letter case. Example: moving "Assets/Foo" to "Assets/foo"
        /// first renames it to something like "Assets/1a2b_Foo" from GetTempFilePath, then moves
        /// that to "Assets/foo". The original exception is rethrown for MoveDirectory to translate.
        /// </summary>
        private void DoMoveDirectory(string _srcdir, string _destdir) 
        {
            string actualSourcePath = _srcdir;

            // Check if the only difference is case (some windows configs consider paths to be the same under these situations)
            // If so, move the source to a temporary folder instead, and then to the destination (this should force case sensitivity and allow this move to proceed)
            if (_srcdir.ToLowerInvariant() == _destdir.ToLowerInvariant())
            {
                // The temporary name is a sibling in the same parent folder, so the detour stays
                // on the same volume.
                string tempSourcePath = GetTempFilePath(_srcdir);
                try
                {
                    Directory.Move(_srcdir, tempSourcePath);
                    actualSourcePath = tempSourcePath;
                }
                catch (Exception)
                {
                    // eat - we'll try again with the original method, which will result in the same exception anyway
                }
            }

            try
            {
                Directory.Move(actualSourcePath, _destdir);
            }
            catch (Exception e)
            {
                // actualSourcePath differs from _srcdir only when the temporary rename above
                // succeeded.
                if (actualSourcePath != _srcdir)
                {
                    // Attempt to restore the original directory name if we renamed it to a temp name and then failed to move it to the target path
                    if (Directory.Exists(actualSourcePath))
                    {
                        try
                        {
                            Directory.Move(actualSourcePath, _srcdir);
                        }
                        catch (Exception)
                        {
                            Log.WriteLine(eLog.Critical, "Unable to restore temp directory '"+actualSourcePath+"' to original path '"+_srcdir+"'");
                        }
                    }
                }

                // Rethrow original error
                throw e;
            }

            // Update the parent folder's last write time, otherwise the last write time gets set to the current time if the move results in the parent being empty
            // (and presumably it appears as a new thing within its parent)
            try
            {
                // Only IOException is caught. Any other exception from this call propagates to
                // MoveDirectory after the move itself has already completed.
                Directory.SetLastWriteTime(_destdir, DateTime.Now);
            }
            catch (IOException e)
            {
                Log.WriteLine(eLog.Developer, "Unable to set Directory LastWriteTime on '" + _destdir + "', " + e.ToString());
                Log.WriteLine(eLog.Developer, "   ...this may lead to unwanted 'Please reload the project' dialogs");
            }
        }

        /// <summary>
        /// Builds a sibling path named from the first four characters of a new GUID, an underscore
        /// and the original name. It retries up to 500 times while the candidate matches an entry
        /// in the directory listing.
        /// </summary>
        private string GetTempFilePath(string _path)
        {
            string filename = Path.GetFileName(_path);
            string directory = Path.GetDirectoryName(_path);
            Func<string> GenerateTempFilePath = () =>
            {
                var guid = Guid.NewGuid();
                return Path.Combine(directory, guid.ToString().Substring(0, 4) + "_" + filename);
            };

            string candidatePath = GenerateTempFilePath();
            // Read once before the loop, so an entry created after this point is not seen.
            // Contains is LINQ's Enumerable.Contains on a string array, an exact case-sensitive
            // comparison against the full paths the listing returns.
            var existingFiles = Directory.GetFileSystemEntries(directory);
            int numAttempts = 500;
            for (int i = 0; i < numAttempts; ++i)
            {
                // If no file or folder is present with this filename, we can use it
                if (!existingFiles.Contains(candidatePath))
                {
                    return candidatePath;
                }
                
                // Otherwise, get another one
                candidatePath = GenerateTempFilePath();
            }

            // Fallback to the original path (which will cause a rename error)
            return _path;
        }

        /// <summary>
        /// Copies a whole tree recursively through DirectoryCopy on a thread-pool thread. A missing
        /// source throws DirectoryNotFoundException, reported as PATH_NOT_FOUND. There is no
        /// request-level watcher ignore here; DirectoryCopy brackets each folder and file it
        /// creates.
        /// </summary>
        public IFileRequest CopyDirectory(string _srcdir, string _destdir, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData) 
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_oncomplete, _onerror);

            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    try 
                    {
                        DirectoryCopy(_srcdir, _destdir, true);

                        request.Result = FileError.OK;

                        request.OnResult = delegate 
                        {
                            request.Complete(null, _userData);
                        };
                    } 
                    
                    catch (Exception e) 
                    {
                        request.Result = TranslateException(e);

                        request.OnResult = delegate 
                        {
                            request.Error(request.Result, e.Message, _userData);
                        };
                    }
					}).ConfigureAwait(false);
                
            };

            request.FileOperation = () => 
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Deletes one file. File.Delete does not throw for an absent file, so deleting a missing
        /// file completes with OK. A missing parent directory throws DirectoryNotFoundException and
        /// is reported as PATH_NOT_FOUND.
        /// </summary>
        public IFileRequest DeleteFile(string _srcfile, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData) 
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_oncomplete, _onerror);

            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    FileWatcher.IgnoreFileDeleted(_srcfile); // filedeleted are invalidated until we refresh the whole lot
                    try 
                    {
                        File.Delete(_srcfile);
                        request.Result = FileError.OK;

                        request.OnResult = delegate 
                        {
                            FileWatcher.CompleteIgnoreFileDeleted(_srcfile);
                            request.Complete(null, _userData);
                        };
                    } 
                    
                    catch (Exception e) 
                    {
                        request.Result = TranslateException(e);

                        request.OnResult = delegate 
                        {
                            FileWatcher.CompleteIgnoreFileDeleted(_srcfile);
                            request.Error(request.Result, e.Message, _userData);
                        };
                    }
				}).ConfigureAwait(false);
                
            };

            request.FileOperation = () => 
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Deletes the directory and everything below it. An entry that cannot be removed makes
        /// Directory.Delete throw, and part of the tree may already be gone by then.
        /// </summary>
        public IFileRequest DeleteDirectory(string _srcdir, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData) 
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_oncomplete, _onerror);

            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    FileWatcher.IgnoreDirectoryDeleted(_srcdir); // filedeleted are invalidated until we refresh the whole lot
                    try 
                    {
                        // Checked first because Directory.Delete throws DirectoryNotFoundException
                        // for a missing directory. A directory that is already absent therefore
                        // completes with OK.
                        if (Directory.Exists(_srcdir))
                        {
                            Directory.Delete(_srcdir, true);
                        }
                        request.Result = FileError.OK;

                        request.OnResult = delegate 
                        {
                            FileWatcher.CompleteIgnoreDirectoryDeleted(_srcdir);
                            request.Complete(null, _userData);
                        };
                    } 
                    
                    catch (Exception e) 
                    {
                        request.Result = TranslateException(e);

                        request.OnResult = delegate 
                        {
                            FileWatcher.CompleteIgnoreDirectoryDeleted(_srcdir);
                            request.Error(request.Result, e.Message, _userData);
                        };
                    }
				}).ConfigureAwait(false);
            };

            request.FileOperation = () => 
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Changes the process-wide current directory, which affects every relative path used
        /// afterwards, including those in requests still waiting in the queue. Failure never
        /// reaches the error callback: the exception is logged, Result becomes PATH_NOT_FOUND and
        /// the completion callback runs with null data, so callers must check request.Result.
        /// </summary>
        public IFileRequest SetWorkingDirectory(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror) 
        {
            FileRequest request = new FileRequest(-999);
            request.done(_oncomplete, _onerror);

            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    try 
                    {
                        Directory.SetCurrentDirectory(_path);

                        request.Result = FileError.OK;
                        request.OnResult = delegate 
                        {
                            request.Complete(null, null);
                        };
                    } 
                    
                    catch (Exception e) 
                    {
                        Log.WriteLine(eLog.Developer, e.ToString());
                        request.Result = FileError.PATH_NOT_FOUND;
                        request.OnResult = delegate 
                        {
                            request.Complete(null, null);
                        };
                    }
				}).ConfigureAwait(false);
                
            };

            request.FileOperation = () => 
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Completes with the file length in bytes as a long. The FileInfo is created on the
        /// worker, but Exists and Length are first read inside OnResult, so they describe the file
        /// as it is at dispatch time.
        /// </summary>
        public IFileRequest GetFileSize(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData) 
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_oncomplete, _onerror);

            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    try 
                    {
                        // Constructing a FileInfo only validates the path string. An invalid path
                        // throws here and is translated; a valid path to a missing file does not
                        // throw.
                        FileInfo info = new FileInfo(_path);
                        request.Result = FileError.OK;

                        request.OnResult = delegate 
                        {
                            // Exists is tested first because reading FileInfo.Length throws
                            // FileNotFoundException for a missing file.
                            if (!info.Exists) 
                            {
                                request.Error(FileError.FILE_NOT_FOUND, "fileNotFound", _userData);
                                return;
                            }

                            request.Complete(info.Length, _userData);
                        };
                    } 
                    
                    catch (Exception e) 
                    {
                        request.Result = TranslateException(e);

                        request.OnResult = delegate 
                        {
                            request.Error(request.Result,  e.Message, _userData);
                        };
                    }
					}).ConfigureAwait(false);
                
            };

            request.FileOperation = () => 
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Same as GetFileSize, but hands the FileInfo object itself to the callback after the
        /// existence check in OnResult.
        /// </summary>
        public IFileRequest GetFileInfo(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData) 
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_oncomplete, _onerror);

            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    try 
                    {
                        FileInfo info = new FileInfo(_path);
                        request.Result = FileError.OK;

                        request.OnResult = delegate 
                        {
                            if (!info.Exists) {
                                request.Error(FileError.FILE_NOT_FOUND, "fileNotFound", _userData);
                                return;
                            }

                            request.Complete(info, _userData);
                        };
                    } 
                    
                    catch (Exception e) 
                    {
                        request.Result = TranslateException(e);

                        request.OnResult = delegate 
                        {
                            request.Error(request.Result, e.Message, _userData);
                        };
                    }
					}).ConfigureAwait(false);
                
            };

            request.FileOperation = () => 
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Checks for a directory first and reports only FileAttributes.Directory for it, without
        /// reading its other attribute flags. For a file it returns File.GetAttributes. A path that
        /// is neither goes to the error callback with FILE_NOT_FOUND.
        /// </summary>
        public IFileRequest GetFileAttributes(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData) 
        {
            FileRequest request = new FileRequest(_priority);
            request.done(_oncomplete, _onerror);

            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    try 
                    {
                        if(Directory.Exists(_path)) 
                        {
                            FileAttributes attr = FileAttributes.Directory; 
                            request.Result = FileError.OK;

                            request.OnResult = delegate 
                            {
                                request.Complete(attr, _userData);
                            };
                        } 
                        else if ( File.Exists(_path) ) 
                        {
                            FileAttributes attr = File.GetAttributes(_path); 
                            request.Result = FileError.OK;

                            request.OnResult = delegate 
                            {
                                request.Complete(attr, _userData);
                            };
                        } 
                        else 
                        {
                            request.OnResult = delegate 
                            {
                                request.Error(FileError.FILE_NOT_FOUND, "file not found", _userData);
                            };
                        }
                    } 
                    
                    catch (Exception e) 
                    {
                        request.Result = TranslateException(e);

                        request.OnResult = delegate 
                        {
                            request.Error(request.Result, e.Message, _userData);
                        };
                    }
					}).ConfigureAwait(false);
                
            };

            request.FileOperation = () => 
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
		}

        /// <summary>
        /// Maps an exception to a FileError and logs its message at developer level on every call.
        /// The order of the type tests matters: DirectoryNotFoundException, FileNotFoundException
        /// and PathTooLongException all derive from IOException, so they are tested before the
        /// general IOException case. Types not listed, such as NotSupportedException, become
        /// UNKNOWN.
        /// </summary>
        private FileError TranslateException(Exception e) 
        {
            Log.WriteLine(eLog.Developer, "File exception '" + e.Message + "'");
            if (e is DirectoryNotFoundException) 
            {
                return FileError.PATH_NOT_FOUND;
            }
            else if (e is FileNotFoundException) 
            {
                return FileError.FILE_NOT_FOUND;
            }
            else if (e is PathTooLongException) 
            {
                return FileError.PATH_TOO_LONG;
            }
            else if (e is IOException) 
            {
                return FileError.IO_ERROR;
            }
            else if (e is UnauthorizedAccessException) 
            {
                return FileError.ACCESS_DENIED;
            }
            else if(e is ArgumentException || e is ArgumentNullException || e is System.Xml.XmlException || e is InvalidOperationException) 
            {
                return FileError.INVALID_REQUEST;
            }

            return FileError.UNKNOWN;
        }
        #region mapping (Windows restrictions on path lengths)

        /// <summary>
        /// Serialises drive-letter selection, subst calls and changes to m_mappedPathsCache. C#
        /// lock is re-entrant, so UnmapPath can take it again on a thread that already holds it.
        /// </summary>
        private object m_driveLock = new object();
        /// <summary>
        /// Drive roots such as "Z:/" created by BeginLongPath, each listed once, so Quit can detach
        /// mappings the caller never ended.
        /// </summary>
        private List<string> m_mappedPathsCache = new List<string>();

        /// <summary>
        /// Map a long path to an X:\ drive.
        /// Please use endLongPath below when done
        /// </summary>
        /// <param name="_pathToMap">Path to map</param>
        /// <param name="_oncomplete"></param>
        /// <param name="_onerror"></param>
        /// <returns></returns>
        public IFileRequest BeginLongPath(string _pathToMap, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
        {
            // Ensures the target exists as a directory, then on Windows maps it to a drive letter
            // with subst and completes with the drive root. Off Windows, or when the mapped drive
            // fails the write probe, the completion callback receives the original path instead,
            // so callers must use whatever string comes back. A mapping failure gives
            // ACCESS_DENIED; any exception gives INVALID_REQUEST rather than a translated code.
            FileRequest request = new FileRequest(-999);
            request.done(_oncomplete, _onerror);
            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    try
                    {
                        // A file at that path would make the directory creation fail, so it is
                        // rejected up front with its own message.
                        if (File.Exists(_pathToMap))
                            throw new DirectoryNotFoundException("'" + _pathToMap + "' cannot be created, a file with that name already exists");
                        if (!Directory.Exists(_pathToMap) && !Directory.CreateDirectory(_pathToMap).Exists)
                        {
                            throw new DirectoryNotFoundException("'" + _pathToMap + "' does not exist and cannot be created");
                        }

                        // Map a short path on this path - only on Windows...
                        string mappedPath = _pathToMap;
                        // Drive mapping happens only on Windows. On other platforms mappedPath
                        // stays equal to the requested path.
                        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                        {
                            // Held from choosing a letter through subst and the write probe, so
                            // two concurrent requests cannot claim the same free letter.
                            lock (m_driveLock)
                            {
                                // Work out if this target has already been mapped.  
                                // (Non trivial when target path !== destination - resolve via DirectoryInfo)
                                char pathDriveLetter = GetExistingDriveLetter(_pathToMap);
                                if (pathDriveLetter == '\0')
                                {
                                    pathDriveLetter = MapPath(_pathToMap);
                                }
                                if (pathDriveLetter == '\0')
                                {
                                    request.Result = FileError.ACCESS_DENIED;
                                    request.OnResult = delegate
                                    {
                                        request.Error(FileError.ACCESS_DENIED, "Could not map path: " + _pathToMap, null);
                                    };
                                    // Leaving the lambda here still leaves Result and OnResult
                                    // set, so the request finishes through the error callback.
                                    return;
                                }
                                // Example: letter 'Z' gives "Z:/", which is the form UnmapPath
                                // expects, since it reads only the first character.
                                mappedPath = string.Format("{0}:/", pathDriveLetter);

                                // Remember all the paths that we create, so that they can be resolved when the application exits if the main code hasn't done it!
                                if (!m_mappedPathsCache.Contains(mappedPath))
                                    m_mappedPathsCache.Add(mappedPath);

                                // Verify that the mapping was accepted by trying to write to that directory, fallback to the un mapped path if not
                                String permCheckPath;
                                // The probe path is the drive root plus "_RW", for example
                                // "Z:/_RW". Any result other than NoError undoes the mapping.
                                var folderTest = PermissionChecker.CheckFolder(mappedPath + "_RW", out permCheckPath);
                                if (folderTest != PermissionChecker.eFolderCheckError.NoError)
                                {
                                    Log.WriteLine(eLog.Default, "Error: Can't write to mapped path \"{0}\"  -  {1}, error {2}", mappedPath, _pathToMap, folderTest.ToString());
                                    // Takes m_driveLock again on a thread that already holds it,
                                    // and also removes the cache entry added just above.
                                    UnmapPath(mappedPath);
                                    request.Result = FileError.OK;
                                    request.OnResult = delegate
                                    {
                                        request.Complete(_pathToMap, null);
                                    };
                                    // Don't return earlier - in all cases a Tick() must be implemented for YYAsyncQueue (else blocking)
                                    return;
                                } 
                            }
                        }

                        request.Result = FileError.OK;
                        request.OnResult = delegate
                        {
                            request.Complete(mappedPath, null);
                        };
                    }
                    catch (Exception e)
                    {
                        Log.WriteLine(eLog.Developer, e.ToString());
                        request.Result = FileError.INVALID_REQUEST;
                        request.OnResult = delegate
                        {
                            request.Error(request.Result, e.Message, null);
                        };
                    }
                }).ConfigureAwait(false);
            };

            request.FileOperation = () =>
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Unmap a long path that wa previously mapped with beginLongPath above
        /// </summary>
        /// <param name="_mappedPath">Mapped path</param>
        /// <param name="_oncomplete"></param>
        /// <param name="_onerror"></param>
        /// <returns></returns>
        public IFileRequest EndLongPath(string _mappedPath, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
        {
            // Detaches a mapping made by BeginLongPath. Only the first character of the argument
            // is used, so it must be a drive root such as "Z:/" from BeginLongPath, not the
            // unmapped path returned on fallback. Off Windows it does nothing and completes with
            // OK; any exception becomes OPERATION_FAILED.
            FileRequest request = new FileRequest(-999);
            request.done(_oncomplete, _onerror);

            FileOperation del = async () =>
            {
                await Task.Run(() =>
                {
                    try
                    {
                        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                        {
                            UnmapPath(_mappedPath);
                        }
                        request.Result = FileError.OK;
                        request.OnResult = delegate
                        {
                            request.Complete(null, null);
                        };
                    }
                    catch (Exception e)
                    {
                        Log.WriteLine(eLog.Developer, e.ToString());
                        request.Result = FileError.OPERATION_FAILED;
                        request.OnResult = delegate
                        {
                            request.Error(request.Result, e.Message, null);
                        };
                    }
                }).ConfigureAwait(false);
            };

            request.FileOperation = () =>
            {
                return del();
            };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Picks a free drive letter and runs subst to attach it to _pathToMap. Returns the letter,
        /// or '\0' when no letter is free or Run returns a negative value. BeginLongPath calls it
        /// while holding m_driveLock.
        /// </summary>
        private char MapPath(string _pathToMap)
        {
            // Map the path that we've passed in to a drive letter (single letter name - Z: is the preference)
            char driveLetter = GetFreeDriveLetter();
            if (driveLetter != '\0')
            {
                // Example: letter 'Y' and path C:\Work\Deep give the argument string Y:
                // "C:\Work\Deep"; the quotes keep a path containing spaces as one argument.
                string subst = string.Format("{0}: \"{1}\"", driveLetter, _pathToMap);
                var process = new CmdProcess("subst", subst, eOutputStream.Output, true);
                // A non-negative result from Run is treated as success. The mapping is not
                // verified here; BeginLongPath checks it afterwards with the write probe.
                if (process.Run(true) >= 0)
                {
                    return driveLetter;
                }
            }
            return '\0';
        }

        /// <summary>
        /// Runs subst with /d on the drive letter taken from the first character of _mappedPath and
        /// drops the string from the cache. The cache entry is removed whatever Run returns, so
        /// Quit does not retry a detach that failed.
        /// </summary>
        private void UnmapPath(string _mappedPath)
        {
            lock (m_driveLock)
            {
                // Example: "Z:/" becomes the argument string Z: /d.
                string unsubst = string.Format("{0}: /d", _mappedPath[0]);
                var process = new CmdProcess("subst", unsubst, eOutputStream.Output, true);
                process.Run(true);

                m_mappedPathsCache.Remove(_mappedPath);
            }
        }

        private char GetExistingDriveLetter(string _pathToMap)
        {
            // too much native to do here
            return '\0';
        }

        /// <summary>
        /// Walks down from Z, skipping every letter that already names a drive, and returns the
        /// first free one. Example: with C:, Y: and Z: present it returns 'X'. Decrementing down to
        /// A counts as no free letter, so A is never returned; '\0' comes back instead, and also
        /// when DriveInfo.GetDrives throws.
        /// </summary>
        private char GetFreeDriveLetter()
        {
            const char maxDriveLetter = 'Z';
            const char minDriveLetter = 'A';

            try
            {
                char driveLetter = maxDriveLetter;
                var drives = DriveInfo.GetDrives();
                // DriveInfo names look like "Z:\", so the test matches the letter followed by a
                // colon and a backslash.
                while (drives.FirstOrDefault(d => d.Name.StartsWith(driveLetter + ":\\")) != null)
                {
                    if (--driveLetter <= minDriveLetter)
                        return '\0';
                }
                return driveLetter;
            }
            catch
            {
                // no free drive found
            }

            return '\0';
        }

        #endregion mapping (Windows restrictions on path lengths)
    #endregion
    }
}
