/*
 * Collects a batch of file writes, copies, moves, deletions and source-control commands, then runs
 * them asynchronously and reports a single outcome for the whole batch. Public methods only
 * enqueue SourceControlRequest entries, and nothing runs until End calls ProcessRequests.
 * ProcessRequests hands each entry to an Action_ method, which starts an IFileRequest and tracks
 * it in m_requests. Every success or error callback funnels into Finished or Error. Those remove
 * the request and, once nothing is in flight, either resume a queue paused at a WaitForPrevious
 * barrier or raise OnCompleted or OnError. Successful writes and directory creation queue a
 * follow-up AddToRepository through QueueNext.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Core.CoreOS.FileAPI;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Core.Utils.SourceControl;

namespace SolbeTec.FileAPI
{
    /// <summary>
    /// Usage order is: construct, call the queueing methods, then call End. After End, every
    /// queueing method throws SourceControlActionException. Steps dispatched together can overlap
    /// unless a WaitForPrevious separates them, and the outcome arrives through OnCompleted or
    /// OnError rather than as a return value.
    /// </summary>
    public class SourceControlAction
    {
        /// <summary>
        /// Requests that have been started but have not yet reported success or failure. Finished
        /// removes each non-null one when its callback fires. A WaitForPrevious barrier and End's
        /// blocking loop both watch this list's count to tell when in-flight work has drained.
        /// </summary>
        private List<IFileRequest> m_requests = new List<IFileRequest>();
        /// <summary>
        /// Steps not yet dispatched, in call order. Entries stay here until End starts
        /// ProcessRequests. A WaitForPrevious barrier that finds work outstanding leaves the
        /// remaining entries here until Finished resumes processing.
        /// </summary>
        private Queue<SourceControlRequest> m_actionrequests = new Queue<SourceControlRequest>();

        /// <summary>
        /// Label that prefixes every logged error line and is passed to Language.GetString for
        /// exception messages. It is also the first element of the argument array given to
        /// OnCompleted and OnError.
        /// </summary>
        private string m_description = "";
        private object m_userData = null;

        /// <summary>
        /// Invalid is -1, so the values from WaitForPrevious onward count up from 0. A request
        /// built without setting Action stays Invalid, and ProcessRequests rejects it through its
        /// default branch with SourceControlActionException.
        /// </summary>
        private enum eSourceControlAction
        {
            Invalid = -1,
            WaitForPrevious,
            MoveDirectory,
            MoveFile,
            CopyFile,
            CopyDirectory,
            DeleteDirectory,
            DeleteFile,
            AddNewTextFile,
            AddDirectory,
            SaveTextFile,
            AddNewBinaryFile,
            SaveBinaryFile,
            SaveImageFile,
            AddToRepository,
            CreateRepository,
            DestroyRepository,
            CloneRepository,
            RemoveFromRepository,
            UpdateProject,
            Status,
            ShowLog,
            Commit,
            UseTheirs,
            UseOurs,
            Merge,
            FinaliseMerge,
            Diff,
            RevertPaths,
            RevertRevision,
        }

        /// <summary>
        /// Prefixes the given message with "Error: ", so a message x becomes "Error: x".
        /// </summary>
        public class SourceControlActionException : Exception
        {
            public SourceControlActionException(string _message)
                : base(string.Format("Error: {0}", _message, ""))
            {
            }
        }
        /// <summary>
        /// One queued step: the operation kind, its arguments packed by position into Args, and an
        /// optional OnComplete. ProcessRequests casts the Args entries back by position, so the
        /// order each queueing method stores them in must match the casts in the dispatch switch.
        /// </summary>
        private class SourceControlRequest
        {
            public delegate void RequestComplete();

            /// <summary>
            /// Called only from success callbacks, and before Finished removes the request. Error
            /// callbacks never call it, so a failed step triggers no follow-up.
            /// </summary>
            public RequestComplete OnComplete;

            public eSourceControlAction Action = eSourceControlAction.Invalid;
            public object[] Args;
        }

        /// <summary>
        /// Both events receive a two-element array holding m_description and m_userData.
        /// OnCompleted fires when the batch drains with no error recorded, or straight from End
        /// when nothing was queued. OnError fires when the batch drains after any call to Error.
        /// </summary>
        public WeakEvent<SourceControlActionComplete> OnCompleted = new WeakEvent<SourceControlActionComplete>();
        public WeakEvent<SourceControlActionError> OnError = new WeakEvent<SourceControlActionError>();

        private bool m_ended = false;
        private bool m_completed = false;
        /// <summary>
        /// Reads true only when both flags are set. The setter stores true only once End has set
        /// m_ended, so assigning true before End leaves m_completed false. Assigning false always
        /// clears it.
        /// </summary>
        public bool Completed
        {
            get { return m_completed && m_ended; }
            set { m_completed = m_ended && value; }
        }

        private bool m_success = true;
        /// <summary>
        /// m_success starts true and only Error clears it. A single failed request anywhere in the
        /// batch therefore makes this false for good.
        /// </summary>
        public bool Succeeded
        {
            get { return Completed && m_success == true; }
        }

        /// <summary>
        /// Set when ProcessRequests reaches a WaitForPrevious barrier while requests or encodes are
        /// still outstanding. Finished clears it once both counts reach zero, then resumes the
        /// queue. QueueNext also reads it to decide whether a follow-up must sit behind a new
        /// barrier.
        /// </summary>
        private bool m_waiting = false;

        /// <summary>
        /// Number of image encodes started but not yet handed to their write request.
        /// </summary>
        private int m_pendingEncodes = 0;

        /// <summary>
        /// Counts only steps not yet dispatched. Requests already started and still in m_requests
        /// are not included, so this can be false while work is running.
        /// </summary>
        public bool HasRequests
        {
            get
            {
                return m_actionrequests.Count > 0;
            }
        }


        /// <summary>
        /// The description and optional user data are kept unchanged for the lifetime of the batch
        /// and are handed to whichever completion event fires.
        /// </summary>
        public SourceControlAction(string _description, object _userdata = null)
        {
            m_description = _description;
            m_userData = _userdata;
        }


        /// <summary>
        /// Non-blocking form: returns once dispatch has started, and the outcome is reported later
        /// through OnCompleted or OnError.
        /// </summary>
        public void End() { End(false); }
        /// <summary>
        /// Closes the batch and starts dispatch. With an empty queue it raises OnCompleted directly
        /// and returns, without passing through Finished, which is where Completed is set on the
        /// normal path.
        /// </summary>
        public void End(bool _block)
        {
            // Set before dispatch so that the Completed assignment in Finished takes effect
            // whenever the last callback arrives, and so that any later queueing call throws.
            m_ended = true;

            if (m_actionrequests.Count == 0)
            {
                if (OnCompleted != null)
                {
                    OnCompleted.Throw(new object[] {this.m_description,this.m_userData});
                }
                return;
            }

            ProcessRequests();

            // When blocking, the loop waits on the head of m_requests until the list is empty.
            // Non-null entries leave only through Finished, so progress depends on the success and
            // error callbacks running. Requests started meanwhile, such as AddToRepository
            // follow-ups or steps released by a barrier, join the same list and are waited on too.
            if (_block)
            {
                while (m_requests.Count > 0)
                {
                    IFileRequest req = m_requests[0];
                    // Finished skips removal when handed null, so a null entry would never leave
                    // the list. It is dropped here to keep the loop from spinning on it.
                    if (req == null)
                    {
                        lock (m_requests)
                        {
                            m_requests.Remove(req);
                        }
                        continue;
                    }
                    req.wait();
                }
            }
        }

        /// <summary>
        /// Puts a follow-up request at the front of the pending queue and dispatches at once. The
        /// queue is emptied into a temporary one and rebuilt so the new request goes first. If a
        /// barrier is in effect, a fresh WaitForPrevious goes ahead of the request, because
        /// ProcessRequests already consumed the original one. Example: pending [C, D] with
        /// m_waiting true and new request R becomes [Wait, R, C, D]. ProcessRequests stops at Wait
        /// again, and R runs before C once Finished lifts the barrier.
        /// </summary>
        private void QueueNext(SourceControlRequest _request)
        {
            // With source control inactive, an AddToRepository follow-up is dropped: the write
            // still completes, but nothing is added. Other actions pass through.
            if (!SourceControl.IsActive() && _request.Action == eSourceControlAction.AddToRepository)
            {
                return;
            }

            Queue<SourceControlRequest> newactionrequests = new Queue<SourceControlRequest>();

            while (m_actionrequests.Count > 0)
            {
                newactionrequests.Enqueue(m_actionrequests.Dequeue());
            }

            if (m_waiting)
            {
                m_actionrequests.Enqueue(new SourceControlRequest() { Action = eSourceControlAction.WaitForPrevious });
            }
            m_actionrequests.Enqueue(_request);

            while (newactionrequests.Count > 0)
            {
                m_actionrequests.Enqueue(newactionrequests.Dequeue());
            }

            // This runs inside the completing request's success callback, before Finished removes
            // that request. The new request therefore joins m_requests while the old one still
            // counts, and the batch cannot be reported complete in between.
            ProcessRequests();
        }

        /// <summary>
        /// The path is macro-expanded and passed through FileSystem.PlatformSafePath before being
        /// stored. The OnComplete delegate reads the same variable afterwards, so the write and the
        /// follow-up AddToRepository use the same converted path. The follow-up is queued only if
        /// both the directory creation and the write succeed.
        /// </summary>
        public void AddNewTextFile(string _filepath, string _contents)
        {
            // Every queueing method rejects calls once End has run, with a localized message built
            // from the batch description.
            if(m_ended)
            {
                throw new SourceControlActionException( Language.GetString("SourceControl_ActionEnded", m_description));
            }

            _filepath = FileSystem.PlatformSafePath(MacroExpansion.Expand(_filepath));

            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                OnComplete = delegate()
                {
                    QueueNext(new SourceControlRequest() { Action = eSourceControlAction.AddToRepository, Args = new object[] { new List<string>() { _filepath } } });
                },
                Action = eSourceControlAction.AddNewTextFile,
                Args = new object[] { _filepath, _contents }
            });
        }
        /// <summary>
        /// Creates the directory itself rather than a parent directory. On success it queues
        /// AddToRepository for that same directory path.
        /// </summary>
        public void AddDirectory(string _directorypath)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }

            _directorypath = FileSystem.PlatformSafePath(MacroExpansion.Expand(_directorypath));

            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                OnComplete = delegate()
                {
                    QueueNext(new SourceControlRequest() { Action = eSourceControlAction.AddToRepository, Args = new object[] { new List<string>() { _directorypath } } });
                    return;
                },
                Action = eSourceControlAction.AddDirectory,
                Args = new object[] { _directorypath }
            });
        }
        /// <summary>
        /// Same flow as AddNewTextFile, but Action_SaveTextFile passes eFileMode.Create to the
        /// write instead of eFileMode.CreateNew.
        /// </summary>
        public void SaveTextFile(string _filepath, string _contents)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }

            _filepath = FileSystem.PlatformSafePath(MacroExpansion.Expand(_filepath));

            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                OnComplete = delegate()
                {
                    QueueNext(new SourceControlRequest() { Action = eSourceControlAction.AddToRepository, Args = new object[] { new List<string>() { _filepath } } });
                    return;
                },
                Action = eSourceControlAction.SaveTextFile,
                Args = new object[] { _filepath, _contents }
            });
        }
        /// <summary>
        /// Byte counterpart of AddNewTextFile. The array is stored by reference in Args and only
        /// handed to FileSystem.WriteBinary after End dispatches it, so changes the caller makes to
        /// it before then are what gets written.
        /// </summary>
        public void AddNewBinaryFile(string _filepath, byte[] _contents)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }

            _filepath = FileSystem.PlatformSafePath(MacroExpansion.Expand(_filepath));

            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                OnComplete = delegate()
                {
                    QueueNext(new SourceControlRequest() { Action = eSourceControlAction.AddToRepository, Args = new object[] { new List<string>() { _filepath } } });
                    return;
                },
                Action = eSourceControlAction.AddNewBinaryFile,
                Args = new object[] { _filepath, _contents }
            });
        }
        /// <summary>
        /// Byte counterpart of SaveTextFile, writing with eFileMode.Create.
        /// </summary>
        public void SaveBinaryFile(string _filepath, byte[] _contents)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }

            _filepath = FileSystem.PlatformSafePath(MacroExpansion.Expand(_filepath));

            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                OnComplete = delegate()
                {
                    QueueNext(new SourceControlRequest() { Action = eSourceControlAction.AddToRepository, Args = new object[] { new List<string>() { _filepath } } });
                    return;
                },
                Action = eSourceControlAction.SaveBinaryFile,
                Args = new object[] { _filepath, _contents }
            });
        }
        /// <summary>
        /// Queues the encode-and-write step followed by its own WaitForPrevious. Every step queued
        /// after this one therefore waits until the image has been encoded and written, along with
        /// anything else in flight. Without that barrier, ProcessRequests would dispatch the later
        /// steps while the encode is still running.
        /// </summary>
        public void SaveImageFile(string _filepath, TelvoTia _image, ImageFormat _format)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }

            _filepath = FileSystem.PlatformSafePath(MacroExpansion.Expand(_filepath));

            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                OnComplete = delegate()
                {
                    QueueNext(new SourceControlRequest() { Action = eSourceControlAction.AddToRepository, Args = new object[] { new List<string>() { _filepath } } });
                    return;
                },
                Action = eSourceControlAction.SaveImageFile,
                Args = new object[] { _filepath, _image, _format }
            });
            m_actionrequests.Enqueue(new SourceControlRequest() { Action = eSourceControlAction.WaitForPrevious });
        }


        /// <summary>
        /// Move, copy and delete steps carry no OnComplete, so unlike the write methods they queue
        /// no source-control follow-up. Both paths are expanded and converted the same way as the
        /// write paths.
        /// </summary>
        public void MoveDirectory(string _originalpath, string _newpath)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }

            _originalpath = FileSystem.PlatformSafePath(MacroExpansion.Expand(_originalpath));
            _newpath = FileSystem.PlatformSafePath(MacroExpansion.Expand(_newpath));

            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                Action = eSourceControlAction.MoveDirectory,
                Args = new object[] { _originalpath, _newpath }
            });
        }
        public void MoveFile(string _originalpath, string _newpath)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }

            _originalpath = FileSystem.PlatformSafePath(MacroExpansion.Expand(_originalpath));
            _newpath = FileSystem.PlatformSafePath(MacroExpansion.Expand(_newpath));

            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                Action = eSourceControlAction.MoveFile,
                Args = new object[] { _originalpath, _newpath }
            });
        }
        /// <summary>
        /// Both source and destination go through the same expansion and conversion before being
        /// stored. The copy is a single request with no follow-up.
        /// </summary>
        public void CopyFile(string _copyFrom, string _copyTo)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }
            _copyFrom = FileSystem.PlatformSafePath(MacroExpansion.Expand(_copyFrom));
            _copyTo = FileSystem.PlatformSafePath(MacroExpansion.Expand(_copyTo));

            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                Action = eSourceControlAction.CopyFile,
                Args = new object[] { _copyFrom, _copyTo }
            });
        }
        public void CopyDirectory(string _copyFrom, string _copyTo)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }
            _copyFrom = FileSystem.PlatformSafePath(MacroExpansion.Expand(_copyFrom));
            _copyTo = FileSystem.PlatformSafePath(MacroExpansion.Expand(_copyTo));

            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                Action = eSourceControlAction.CopyDirectory,
                Args = new object[] { _copyFrom, _copyTo }
            });
        }
        /// <summary>
        /// Only the single path is converted. As with the other delete and move steps, nothing is
        /// removed from or added to the repository afterwards.
        /// </summary>
        public void DeleteDirectory(string _path)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }
            _path = FileSystem.PlatformSafePath(MacroExpansion.Expand(_path));

            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                Action = eSourceControlAction.DeleteDirectory,
                Args = new object[] { _path }
            });
        }
        public void DeleteFile(string _filename)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }

            _filename = FileSystem.PlatformSafePath(MacroExpansion.Expand(_filename));

            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                Action = eSourceControlAction.DeleteFile,
                Args = new object[] { _filename }
            });
        }
        /// <summary>
        /// Inserts a barrier. When ProcessRequests reaches it with any request or image encode
        /// still in flight, it stops there, and Finished resumes from the next step once everything
        /// has drained. With nothing in flight, the barrier is passed over immediately.
        /// </summary>
        public void WaitForPrevious()
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }
            m_actionrequests.Enqueue(new SourceControlRequest() { Action = eSourceControlAction.WaitForPrevious });
        }
        /// <summary>
        /// Creation and destruction expand and convert the path like the file methods. The step
        /// runs whenever it is dispatched, regardless of SourceControl.IsActive, which only
        /// QueueNext checks.
        /// </summary>
        public void CreateRepository(string _path)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }
            _path = FileSystem.PlatformSafePath(MacroExpansion.Expand(_path));

            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                Action = eSourceControlAction.CreateRepository,
                Args = new object[] { _path }
            });
        }
        public void DestroyRepository(string _path)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }
            _path = FileSystem.PlatformSafePath(MacroExpansion.Expand(_path));

            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                Action = eSourceControlAction.DestroyRepository,
                Args = new object[] { _path }
            });
        }
        /// <summary>
        /// Only the local path is expanded and converted; the URL is stored exactly as given.
        /// </summary>
        public void CloneRepository(string _url, string _path)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }
            _path = FileSystem.PlatformSafePath(MacroExpansion.Expand(_path));

            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                Action = eSourceControlAction.CloneRepository,
                Args = new object[] { _url, _path }
            });
        }
        /// <summary>
        /// Status and every repository method below it store their paths and strings as given,
        /// without the macro expansion and PlatformSafePath conversion the file methods apply. List
        /// arguments are kept by reference until dispatch.
        /// </summary>
        public void Status(List<string> _paths)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }
            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                Action = eSourceControlAction.Status,
                Args = new object[] { _paths }
            });
        }
        public void ShowLog(string _rev)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }

            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                Action = eSourceControlAction.ShowLog,
                Args = new object[] { _rev }
            });
        }
        /// <summary>
        /// The message is passed to SourceControl.Commit unchanged. ProcessRequests does not wait
        /// between steps, so a Commit queued right after file writes is dispatched as soon as those
        /// writes are started unless a WaitForPrevious sits between them.
        /// </summary>
        public void Commit(string _message)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }
            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                Action = eSourceControlAction.Commit,
                Args = new object[] { _message }
            });
        }
        public void UseTheirs(string filename)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }
            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                Action = eSourceControlAction.UseTheirs,
                Args = new object[] { filename }
            });
        }
        public void UseOurs(string filename)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }
            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                Action = eSourceControlAction.UseOurs,
                Args = new object[] { filename }
            });
        }
        public void Merge(string filename)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }
            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                Action = eSourceControlAction.Merge,
                Args = new object[] { filename }
            });
        }
        /// <summary>
        /// Args is an empty array; the dispatch case for this action reads no arguments.
        /// </summary>
        public void FinaliseMerge()
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }
            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                Action = eSourceControlAction.FinaliseMerge,
                Args = new object[] {}
            });
        }
        /// <summary>
        /// currentCommit defaults to null and is passed through unchanged to SourceControl.Diff as
        /// the second argument.
        /// </summary>
        public void Diff(string filename, string currentCommit = null)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }
            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                Action = eSourceControlAction.Diff,
                Args = new object[] { filename, currentCommit }
            });
        }
        public void RemoveFromRepository(List<string> paths)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }
            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                Action = eSourceControlAction.RemoveFromRepository,
                Args = new object[] { paths }
            });
        }
        public void RevertPaths(List<string> _paths)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }
            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                Action = eSourceControlAction.RevertPaths,
                Args = new object[] { _paths }
            });
        }
        /// <summary>
        /// Args holds the revision first and the path list second, matching the casts in the
        /// RevertRevision case of the dispatch switch.
        /// </summary>
        public void RevertRevision(string _revision, List<string> _paths)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }
            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                Action = eSourceControlAction.RevertRevision,
                Args = new object[] { _revision, _paths }
            });
        }
        /// <summary>
        /// Public form of the step the write methods queue automatically. Unlike those follow-ups,
        /// it does not pass through QueueNext: it is queued even when source control is inactive,
        /// and it keeps its place in call order.
        /// </summary>
        public void AddToRepository(List<string> _paths)
        {
            if (m_ended)
            {
                throw new SourceControlActionException(Language.GetString("SourceControl_ActionEnded", m_description));
            }
            m_actionrequests.Enqueue(new SourceControlRequest()
            {
                Action = eSourceControlAction.AddToRepository,
                Args = new object[] { _paths }
            });
        }

        /// <summary>
        /// Drains the pending queue in order. Each Action_ method starts its request and returns
        /// without waiting on it, so consecutive steps can overlap. Apart from throwing on an
        /// unknown action, this method stops early only at a barrier that finds work outstanding;
        /// the rest of the queue stays pending until Finished calls it again.
        /// </summary>
        private void ProcessRequests()
        {
            while (m_actionrequests.Count > 0)
            {
                SourceControlRequest request = m_actionrequests.Dequeue();
                switch (request.Action)
                {
                    case eSourceControlAction.WaitForPrevious:
                        // The barrier entry has already been dequeued, so it is consumed here. An
                        // image encode counts as outstanding work even though it has no entry in
                        // m_requests. Example: one write still in flight gives Count 1, so
                        // m_waiting becomes true and the following steps wait.
                        if (m_requests.Count > 0 || m_pendingEncodes > 0)
                        {
                            m_waiting = true;
                        }
                        // This also stops if m_waiting was already set, which happens when
                        // QueueNext places a fresh barrier while an earlier one is still in
                        // effect.
                        if (m_waiting)
                        {
                            return;
                        }
                        break;
                    case eSourceControlAction.MoveDirectory:
                        Action_MoveDirectory(request.OnComplete, (string)request.Args[0], (string)request.Args[1]);
                        break;
                    case eSourceControlAction.MoveFile:
                        Action_MoveFile(request.OnComplete, (string)request.Args[0], (string)request.Args[1]);
                        break;
                    case eSourceControlAction.CopyFile:
                        Action_CopyFile(request.OnComplete, (string)request.Args[0], (string)request.Args[1]);
                        break;
                    case eSourceControlAction.CopyDirectory:
                        Action_CopyDir(request.OnComplete, (string)request.Args[0], (string)request.Args[1]);
                        break;
                    case eSourceControlAction.DeleteDirectory:
                        Action_DeleteDirectory(request.OnComplete, (string)request.Args[0]);
                        break;
                    case eSourceControlAction.DeleteFile:
                        Action_DeleteFile(request.OnComplete, (string)request.Args[0]);
                        break;
                    case eSourceControlAction.AddNewTextFile:
                        Action_AddNewTextFile(request.OnComplete, (string)request.Args[0], (string)request.Args[1]);
                        break;
                    case eSourceControlAction.AddDirectory:
                        Action_AddDirectory(request.OnComplete, (string)request.Args[0]);
                        break;
                    case eSourceControlAction.SaveTextFile:
                        Action_SaveTextFile(request.OnComplete, (string)request.Args[0], (string)request.Args[1]);
                        break;
                    case eSourceControlAction.AddNewBinaryFile:
                        Action_AddNewBinaryFile(request.OnComplete, (string)request.Args[0], (byte[])request.Args[1]);
                        break;
                    case eSourceControlAction.SaveBinaryFile:
                        Action_SaveBinaryFile(request.OnComplete, (string)request.Args[0], (byte[])request.Args[1]);
                        break;
                    case eSourceControlAction.SaveImageFile:
                        Action_SaveImageFile(request.OnComplete, (string)request.Args[0], (TelvoTia)request.Args[1], (ImageFormat)request.Args[2]);
                        break;
                    case eSourceControlAction.AddToRepository:
                        Action_AddToRepository(request.OnComplete, (List<string>)request.Args[0]);
                        break;
                    case eSourceControlAction.CreateRepository:
                        Action_CreateRepository(request.OnComplete, (string)request.Args[0]);
                        break;
                    case eSourceControlAction.DestroyRepository:
                        Action_DestroyRepository(request.OnComplete, (string)request.Args[0]);
                        break;
                    case eSourceControlAction.CloneRepository:
                        Action_CloneRepository(request.OnComplete, (string)request.Args[0], (string)request.Args[1]);
                        break;
                    case eSourceControlAction.RemoveFromRepository:
                        Action_RemoveFromRepository(request.OnComplete, (List<string>)request.Args[0]);
                        break;
                    case eSourceControlAction.Status:
                        Action_Status(request.OnComplete, (List<string>)request.Args[0]);
                        break;
                    case eSourceControlAction.ShowLog:
                        Action_ShowLog(request.OnComplete, (string)request.Args[0]);
                        break;
                    case eSourceControlAction.Commit:
                        Action_Commit(request.OnComplete, (string)request.Args[0]);
                        break;
                    case eSourceControlAction.UseTheirs:
                        Action_UseTheirs(request.OnComplete, (string)request.Args[0]);
                        break;
                    case eSourceControlAction.UseOurs:
                        Action_UseOurs(request.OnComplete, (string)request.Args[0]);
                        break;
                    case eSourceControlAction.Merge:
                        Action_Merge(request.OnComplete, (string)request.Args[0]);
                        break;
                    case eSourceControlAction.FinaliseMerge:
                        Action_FinaliseMerge(request.OnComplete);
                        break;
                    case eSourceControlAction.Diff:
                        Action_Diff(request.OnComplete, (string)request.Args[0], (string)request.Args[1]);
                        break;
                    case eSourceControlAction.RevertPaths:
                        Action_RevertPaths(request.OnComplete, (List<string>)request.Args[0]);
                        break;
                    case eSourceControlAction.RevertRevision:
                        Action_RevertRevision(request.OnComplete, (string)request.Args[0], (List<string>)request.Args[1]);
                        break;
                    default:
                        throw new SourceControlActionException(Language.GetString("SourceControl_InvalidAction", m_description));
                }
                continue;
            }
        }

        /// <summary>
        /// Two chained requests: creating the parent directory, then, from its success callback,
        /// writing the file. OnComplete runs only after the write succeeds, so a failure in either
        /// request queues no AddToRepository and is reported through Error instead.
        /// </summary>
        private void Action_AddNewTextFile(SourceControlRequest.RequestComplete _onComplete, string _filepath, string _contents)
        {
            IFileRequest getDirName = null;

            // The handle variable is declared first and captured by the callbacks, so each
            // callback can pass its own request to Finished or Error for removal from m_requests.
            getDirName = FileSystem.CreateDirectory(MacroPath.GetDirectoryName(_filepath),
                delegate(object _res, object _userData)
                {
                    IFileRequest writeText = null;

                    writeText = FileSystem.WriteText(_filepath, _contents,
                        delegate(object _res2, object _userData2)
                        {
                            if (_onComplete != null)
                            {
                                _onComplete();
                            }

                            Finished(_res2, writeText);
                        },
                        delegate(FileError _err2, string _msg2, object _userData2)
                        {
                            Error(_err2, _msg2, writeText);
                        },
                        eFileMode.CreateNew);
                    // The write is registered before Finished removes the directory request, so
                    // m_requests never drops to zero between the two steps. If the order were
                    // reversed, Finished could see an empty list and release a barrier or report
                    // the batch complete while the write is still running.
                    m_requests.Add(writeText);

                    Finished(_res, getDirName);
                },
                delegate(FileError _err, string _msg, object _userData)
                {
                    Error(_err, _msg, getDirName);
                });
            // Adding the handle to m_requests is what makes a later WaitForPrevious, and End's
            // blocking loop, wait for this request.
            m_requests.Add(getDirName);
        }
        /// <summary>
        /// Single request. OnComplete runs before Finished, so the AddToRepository follow-up is
        /// already in m_requests when this request is removed.
        /// </summary>
        private void Action_AddDirectory(SourceControlRequest.RequestComplete _onComplete, string _directorypath)
        {
            IFileRequest createDir = null;

            createDir = FileSystem.CreateDirectory(_directorypath,
                delegate(object _res, object _userData)
                {
                    if (_onComplete != null)
                    {
                        _onComplete();
                    }

                    Finished(_res, createDir);
                },
                delegate(FileError _err, string _msg, object _userData)
                {
                    Error(_err, _msg, createDir);
                });
            m_requests.Add(createDir);
        }
        /// <summary>
        /// Same two-step chain as Action_AddNewTextFile, including registering the write before
        /// finishing the directory request; only the write mode differs.
        /// </summary>
        private void Action_SaveTextFile(SourceControlRequest.RequestComplete _onComplete, string _filepath, string _contents)
        {
            IFileRequest createDir = null;

            createDir = FileSystem.CreateDirectory(MacroPath.GetDirectoryName(_filepath),
                delegate(object _res, object _userData)
                {
                    IFileRequest writeText = null;

                    writeText = FileSystem.WriteText(_filepath, _contents,
                        delegate(object _res2, object _userData2)
                        {
                            if (_onComplete != null)
                            {
                                _onComplete();
                            }

                            Finished(_res2, writeText);
                        },
                        delegate(FileError _err2, string _msg2, object _userData2)
                        {
                            Error(_err2, _msg2, writeText);
                        },
                        eFileMode.Create);
                    m_requests.Add(writeText);

                    Finished(_res, createDir);
                },
                delegate(FileError _err, string _msg, object _userData)
                {
                    Error(_err, _msg, createDir);
                });
            m_requests.Add(createDir);
        }
        /// <summary>
        /// Binary counterpart of Action_AddNewTextFile, using FileSystem.WriteBinary with
        /// eFileMode.CreateNew.
        /// </summary>
        private void Action_AddNewBinaryFile(SourceControlRequest.RequestComplete _onComplete, string _filepath, byte[] _contents)
        {
            IFileRequest createDir = null;

            createDir = FileSystem.CreateDirectory(MacroPath.GetDirectoryName(_filepath),
                delegate(object _res, object _userData)
                {
                    IFileRequest writeBinary = null;

                    writeBinary = FileSystem.WriteBinary(_filepath, _contents,
                        delegate(object _res2, object _userData2)
                        {
                            if (_onComplete != null)
                            {
                                _onComplete();
                            }

                            Finished(_res2, writeBinary);
                        },
                        delegate(FileError _err2, string _msg2, object _userData2)
                        {
                            Error(_err2, _msg2, writeBinary);
                        },
                        eFileMode.CreateNew);
                    m_requests.Add(writeBinary);

                    Finished(_res, createDir);
                },
                delegate(FileError _err, string _msg, object _userData)
                {
                    Error(_err, _msg, createDir);
                });
            m_requests.Add(createDir);
        }
        /// <summary>
        /// Binary counterpart of Action_SaveTextFile. Action_SaveImageFile also routes its encoded
        /// bytes through here, passing its own OnComplete along.
        /// </summary>
        private void Action_SaveBinaryFile(SourceControlRequest.RequestComplete _onComplete, string _filepath, byte[] _contents)
        {
            IFileRequest createDir = null;

            createDir = FileSystem.CreateDirectory(MacroPath.GetDirectoryName(_filepath),
                delegate(object _res, object _userData)
                {
                    IFileRequest writeBinary = null;

                    writeBinary = FileSystem.WriteBinary(_filepath, _contents,
                        delegate(object _res2, object _userData2)
                        {
                            if (_onComplete != null)
                            {
                                _onComplete();
                            }

                            Finished(_res2, writeBinary);
                        },
                        delegate(FileError _err2, string _msg2, object _userData2)
                        {
                            Error(_err2, _msg2, writeBinary);
                        },
                        eFileMode.Create);
                    m_requests.Add(writeBinary);

                    Finished(_res, createDir);
                },
                delegate(FileError _err, string _msg, object _userData)
                {
                    Error(_err, _msg, createDir);
                });
            m_requests.Add(createDir);
        }
        /// <summary>
        /// The encode is asynchronous and is not tracked in m_requests; it is counted in
        /// m_pendingEncodes instead, so the wait SaveImageFile queues after it holds.
        /// </summary>
        private void Action_SaveImageFile(SourceControlRequest.RequestComplete _onComplete, string _filePath, TelvoTia _image, ImageFormat _format)
        {
            // The encoded bytes go through the Action_SaveBinaryFile chain, so the caller's
            // OnComplete, and with it the AddToRepository follow-up, runs only once that write
            // succeeds.
            TelvoTiaUtils.ConvertImageResult convertCallback =
                delegate(byte[] _bytesResult)
                {
                    Action_SaveBinaryFile(_onComplete, _filePath, _bytesResult);
                    // Action_SaveBinaryFile registers its directory request before this decrement,
                    // so m_requests and m_pendingEncodes never both read zero while this image's
                    // save is pending. The callback never calls Finished itself; the barrier is
                    // re-checked when the write chain started above reports back.
                    m_pendingEncodes--;
                }
                ;
            // Counted before the encode starts, so the WaitForPrevious that SaveImageFile queues
            // right after this step already sees the encode as pending.
            m_pendingEncodes++;
            _image.GetBinaryFileAsync(_format, convertCallback);
        }

        /// <summary>
        /// Single request whose callbacks run OnComplete if one was given, then route into
        /// Finished, or into Error on failure. The remaining move, copy, delete and repository
        /// actions follow this same shape.
        /// </summary>
        private void Action_MoveDirectory(SourceControlRequest.RequestComplete _onComplete, string _originalpath, string _newpath)
        {
            IFileRequest moveDir = null;

            moveDir = FileSystem.MoveDirectory(_originalpath, _newpath,
                delegate(object _res, object _userData)
                {
                    if (_onComplete != null)
                    {
                        _onComplete();
                    }

                    Finished(_res, moveDir);
                },
                delegate(FileError _err, string _msg, object _userData)
                {
                    Error(_err, _msg, moveDir);
                });
            m_requests.Add(moveDir);
        }
        private void Action_MoveFile(SourceControlRequest.RequestComplete _onComplete, string _originalpath, string _newpath)
        {
            IFileRequest moveFile = null;

            moveFile = FileSystem.MoveFile(_originalpath, _newpath,
                delegate(object _res, object _userData)
                {
                    if (_onComplete != null)
                    {
                        _onComplete();
                    }

                    Finished(_res, moveFile);
                },
                delegate(FileError _err, string _msg, object _userData)
                {
                    Error(_err, _msg, moveFile);
                });
            m_requests.Add(moveFile);
        }


        private void Action_CopyFile(SourceControlRequest.RequestComplete _onComplete, string _copyFrom, string _copyTo)
        {
            IFileRequest copyFile = null;
            copyFile = FileSystem.CopyFile(_copyFrom, _copyTo,
                delegate(object _res, object _userData)
                {
                    if (_onComplete != null)
                    {
                        _onComplete();
                    }

                    Finished(_res, copyFile);
                },
                delegate(FileError _err, string _msg, object _userData)
                {
                    Error(_err, _msg, copyFile);
                });
            m_requests.Add(copyFile);
        }
        private void Action_CopyDir(SourceControlRequest.RequestComplete _onComplete, string _copyFrom, string _copyTo)
        {
            IFileRequest copyDir = null;
            copyDir = FileSystem.CopyDirectory(_copyFrom, _copyTo,
                delegate(object _res, object _userData)
                {
                    if (_onComplete != null)
                    {
                        _onComplete();
                    }
                    Finished(_res, copyDir);
                },
                delegate(FileError _err, string _msg, object _userData)
                {
                    Error(_err, _msg, copyDir);
                });
            m_requests.Add(copyDir);
        }
        private void Action_DeleteDirectory(SourceControlRequest.RequestComplete _onComplete, string _path)
        {
            IFileRequest deleteDir = null;
            deleteDir = FileSystem.DeleteDirectory(_path,
                delegate(object _res, object _userData)
                {
                    if (_onComplete != null)
                    {
                        _onComplete();
                    }

                    Finished(_res, deleteDir);
                },
                delegate(FileError _err, string _msg, object _userData)
                {
                    Error(_err, _msg, deleteDir);
                });
            m_requests.Add(deleteDir);
        }
        /// <summary>
        /// No public queueing method gives a delete step an OnComplete, so the null check here
        /// always skips the call.
        /// </summary>
        private void Action_DeleteFile(SourceControlRequest.RequestComplete _onComplete, string _filename)
        {
            IFileRequest deleteFile = null;
            deleteFile = FileSystem.DeleteFile(_filename,
                delegate(object _res, object _userData)
                {
                    if (_onComplete != null)
                    {
                        _onComplete();
                    }

                    Finished(_res, deleteFile);
                },
                delegate(FileError _err, string _msg, object _userData)
                {
                    Error(_err, _msg, deleteFile);
                },
                0,
                deleteFile);
            m_requests.Add(deleteFile);
        }

        /// <summary>
        /// The whole path list goes to SourceControl.Add as one request. Follow-ups created by
        /// QueueNext always carry a single-element list, and no AddToRepository request queued in
        /// this class sets OnComplete.
        /// </summary>
        private void Action_AddToRepository(SourceControlRequest.RequestComplete _onComplete, List<string> _paths)
        {
            IFileRequest scmRequest = null;

            scmRequest = SourceControl.Add(_paths,
                delegate(object _res, object _userData)
                {
                    if (_onComplete != null)
                    {
                        _onComplete();
                    }

                    Finished(_res, scmRequest);
                },
                delegate(FileError _err, string _msg, object _userData)
                {
                    Error(_err, _msg, scmRequest);
                },
                0,
                scmRequest);
            m_requests.Add(scmRequest);
        }

        /// <summary>
        /// Repository actions pass their arguments straight to the matching SourceControl call.
        /// Each one is tracked in m_requests like the file actions, so barriers and the blocking
        /// End also wait for it.
        /// </summary>
        private void Action_CreateRepository(SourceControlRequest.RequestComplete _onComplete, string _path)
        {
            IFileRequest scmRequest = null;
            scmRequest = SourceControl.CreateRepository(_path,
                delegate(object _res, object _userData)
                {
                    if (_onComplete != null)
                    {
                        _onComplete();
                    }

                    Finished(_res, scmRequest);
                },
                delegate(FileError _err, string _msg, object _userData)
                {
                    Error(_err, _msg, scmRequest);
                },
                0,
                scmRequest);
            m_requests.Add(scmRequest);
        }

        private void Action_DestroyRepository(SourceControlRequest.RequestComplete _onComplete, string _path)
        {
            IFileRequest scmRequest = null;
            scmRequest = SourceControl.DestroyRepository(_path,
                delegate(object _res, object _userData)
                {
                    if (_onComplete != null)
                    {
                        _onComplete();
                    }

                    Finished(_res, scmRequest);
                },
                delegate(FileError _err, string _msg, object _userData)
                {
                    Error(_err, _msg, scmRequest);
                },
                0,
                scmRequest);
            m_requests.Add(scmRequest);
        }
        private void Action_CloneRepository(SourceControlRequest.RequestComplete _onComplete, string _url, string _path)
        {
            IFileRequest scmRequest = null;
            scmRequest = SourceControl.CloneRepository(_url, _path,
                delegate(object _res, object _userData)
                {
                    if (_onComplete != null)
                    {
                        _onComplete();
                    }

                    Finished(_res, scmRequest);
                },
                delegate(FileError _err, string _msg, object _userData)
                {
                    Error(_err, _msg, scmRequest);
                },
                0,
                scmRequest);
            m_requests.Add(scmRequest);
        }
        private void Action_RemoveFromRepository(SourceControlRequest.RequestComplete _onComplete, List<string> _paths)
        {
            IFileRequest scmRequest = null;
            scmRequest = SourceControl.Remove(_paths,
                delegate(object _res, object _userData)
                {
                    if (_onComplete != null)
                    {
                        _onComplete();
                    }

                    Finished(_res, scmRequest);
                },
                delegate(FileError _err, string _msg, object _userData)
                {
                    Error(_err, _msg, scmRequest);
                },
                0,
                scmRequest);
            m_requests.Add(scmRequest);
        }
        private void Action_Status(SourceControlRequest.RequestComplete _onComplete, List<string> _paths)
        {
            IFileRequest scmRequest = null;
            scmRequest = SourceControl.Status(_paths,
                delegate(object _res, object _userData)
                {
                    if (_onComplete != null)
                    {
                        _onComplete();
                    }

                    Finished(_res, scmRequest);
                },
                delegate(FileError _err, string _msg, object _userData)
                {
                    Error(_err, _msg, scmRequest);
                },
                0,
                scmRequest);
            m_requests.Add(scmRequest);
        }
        private void Action_ShowLog(SourceControlRequest.RequestComplete _onComplete, string _rev)
        {
            IFileRequest scmRequest = null;
            scmRequest = SourceControl.Log(_rev,
                delegate(object _res, object _userData)
                {
                    if (_onComplete != null)
                    {
                        _onComplete();
                    }

                    Finished(_res, scmRequest);
                },
                delegate(FileError _err, string _msg, object _userData)
                {
                    Error(_err, _msg, scmRequest);
                },
                0,
                scmRequest);
            m_requests.Add(scmRequest);
        }
        private void Action_Commit(SourceControlRequest.RequestComplete _onComplete, string _message)
        {
            IFileRequest scmRequest = null;
            scmRequest = SourceControl.Commit(_message,
                delegate(object _res, object _userData)
                {
                    if (_onComplete != null)
                    {
                        _onComplete();
                    }

                    Finished(_res, scmRequest);
                },
                delegate(FileError _err, string _msg, object _userData)
                {
                    Error(_err, _msg, scmRequest);
                },
                0,
                scmRequest);
            m_requests.Add(scmRequest);
        }
        /// <summary>
        /// Lambda form of the same pattern; onComplete?.Invoke() is the null-checked call that the
        /// older actions spell out with an if.
        /// </summary>
        private void Action_UseTheirs(SourceControlRequest.RequestComplete onComplete, string filename)
        {
            IFileRequest scmRequest = null;
            scmRequest = SourceControl.UseTheirs(filename,
                (result, userData) =>
                {
                    onComplete?.Invoke();
                    Finished(result, scmRequest);
                },
                (error, message, userData) =>
                {
                    Error(error, message, scmRequest);
                },
                0,
                scmRequest);
            m_requests.Add(scmRequest);
        }
        private void Action_UseOurs(SourceControlRequest.RequestComplete onComplete, string filename)
        {
            IFileRequest scmRequest = null;
            scmRequest = SourceControl.UseOurs(filename,
                (result, userData) =>
                {
                    onComplete?.Invoke();
                    Finished(result, scmRequest);
                },
                (error, message, userData) =>
                {
                    Error(error, message, scmRequest);
                },
                0,
                scmRequest);
            m_requests.Add(scmRequest);
        }
        private void Action_Merge(SourceControlRequest.RequestComplete onComplete, string filename)
        {
            IFileRequest scmRequest = null;
            scmRequest = SourceControl.Merge(filename,
                (result, userData) =>
                {
                    onComplete?.Invoke();
                    Finished(result, scmRequest);
                },
                (error, message, userData) =>
                {
                    Error(error, message, scmRequest);
                },
                0,
                scmRequest);
            m_requests.Add(scmRequest);
        }
        private void Action_FinaliseMerge(SourceControlRequest.RequestComplete onComplete)
        {
            IFileRequest scmRequest = null;
            scmRequest = SourceControl.FinaliseMerge(
                (result, userData) =>
                {
                    onComplete?.Invoke();
                    Finished(result, scmRequest);
                },
                (error, message, userData) =>
                {
                    Error(error, message, scmRequest);
                },
                0,
                scmRequest);
            m_requests.Add(scmRequest);
        }
        private void Action_Diff(SourceControlRequest.RequestComplete onComplete, string filename, string currentCommit)
        {
            IFileRequest scmRequest = null;
            scmRequest = SourceControl.Diff(filename, currentCommit,
                (result, userData) =>
                {
                    onComplete?.Invoke();
                    Finished(result, scmRequest);
                },
                (error, message, userData) =>
                {
                    Error(error, message, scmRequest);
                },
                0,
                scmRequest);
            m_requests.Add(scmRequest);
        }
        private void Action_RevertPaths(SourceControlRequest.RequestComplete _onComplete, List<string> _paths)
        {
            IFileRequest scmRequest = null;
            scmRequest = SourceControl.RevertPaths(_paths,
                delegate(object _res, object _userData)
                {
                    if (_onComplete != null)
                    {
                        _onComplete();
                    }
                    Finished(_res, scmRequest);
                },
                delegate(FileError _err, string _msg, object _userData)
                {
                    Error(_err, _msg, scmRequest);
                },
                0,
                scmRequest);
            m_requests.Add(scmRequest);
        }
        private void Action_RevertRevision(SourceControlRequest.RequestComplete _onComplete, string _revision, List<string> _paths)
        {
            IFileRequest scmRequest = null;
            scmRequest = SourceControl.RevertRevision(_revision, _paths,
                delegate(object _res, object _userData)
                {
                    if (_onComplete != null)
                    {
                        _onComplete();
                    }
                    Finished(_res, scmRequest);
                },
                delegate(FileError _err, string _msg, object _userData)
                {
                    Error(_err, _msg, scmRequest);
                },
                0,
                scmRequest);
            m_requests.Add(scmRequest);
        }

        /// <summary>
        /// Completion path for every request, also reached through Error. It removes the finished
        /// handle. Only when nothing is in flight (no requests and no pending encodes) does it
        /// either lift a barrier and resume dispatch, or, with the queue empty, mark the batch
        /// complete and raise OnCompleted or OnError depending on whether any request failed.
        /// </summary>
        protected void Finished(Object _result, IFileRequest _completedRequest)
        {
            // A null handle means there is nothing to remove, but the drain checks below still
            // run.
            if (_completedRequest != null)
            {
                lock (m_requests)
                {
                    m_requests.Remove(_completedRequest);
                }
            }

            if (m_requests.Count == 0 && m_pendingEncodes == 0)
            {
                // The flag is cleared before resuming, so ProcessRequests passes the next steps
                // instead of stopping at once. If they start new work, completion is left to the
                // Finished call their own callbacks make later.
                if (m_waiting)
                {
                    m_waiting = false;
                    ProcessRequests();
                    // Example: a barrier followed by a Commit step. Resuming starts the commit,
                    // Count becomes 1, and this call returns, so OnCompleted waits for the
                    // commit's own Finished.
                    if (m_requests.Count > 0 || m_pendingEncodes > 0)
                    {
                        return;
                    }
                }

                if (m_actionrequests.Count == 0)
                {
                    // Setting Completed here takes effect because End set m_ended before dispatch.
                    // Succeeded then also reads m_success, which any earlier Error cleared.
                    Completed = true;
                    if (Succeeded)
                    {

                        if (OnCompleted != null)
                        {
                            OnCompleted.Throw(new object[]{this.m_description,this.m_userData});
                        }
                    }
                    else
                    {
                        if (OnError != null)
                        {
                            OnError.Throw(new object[]{this.m_description,this.m_userData});
                        }
                    }
                }
                return;
            }

        }

        /// <summary>
        /// Logs the failure, prefixed with the batch description, to both Log and StudioConsole,
        /// records that the batch failed, and then treats the request as finished. Example:
        /// description "Save" and message "denied" log "Save: denied". Remaining queued steps still
        /// run; the failure only changes which event fires at the end, and the failed step's
        /// OnComplete is never called.
        /// </summary>
        protected void Error(FileError _error, string _message, IFileRequest _failedRequest)
        {
            string errorMessage = m_description + ": " + _message;

            Log.WriteLine(eLog.Userlevel, errorMessage);
            StudioConsole.WriteLine(errorMessage);

            m_success = false;
            Finished(null, _failedRequest);
        }
    }
}
