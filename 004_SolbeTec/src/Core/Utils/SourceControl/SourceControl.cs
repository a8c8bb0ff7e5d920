/*
 * Provides a static asynchronous front end over one pluggable ISourceControl back end held in
 * ms_SCM. Initialise must run first to build the request queue and status list, a plugin is then
 * installed with InitialiseSourceControlPlugin, and Quit drops all three. Each operation method
 * wraps one plugin call in a FileRequest, queues it and returns the request at once. When the
 * queued work runs, it performs the plugin call inside Task.Run, records a FileError in
 * request.Result and stores the matching Complete or Error call in request.OnResult. Tick asks the
 * queue to dispatch finished requests, and the pause flag and plugin presence are checked only
 * when each queued operation actually executes, not when it is queued.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SolbeTec.FileAPI;
using Core.CoreOS.FileAPI;

namespace SolbeTec.Core.Utils.SourceControl
{
    /// <summary>
    /// Main module for source control layer.
    /// Do not physically include/reference anything specifically source control.
    /// No Perforce API or GIT headers.
    /// </summary>
    public static class SourceControl
    {
        /// <summary>
        /// Status values for a tracked file; the alias line adds a second name for each of the
        /// three underlying values.
        /// </summary>
        public enum FileStatus : int
        {
            Clean = 0,
            Dirty = 1,
            NotReady = 2,
            /// <summary>
            /// Each alias shares a value with an earlier name, so a switch cannot list both names
            /// of a pair as separate cases, and ToString on such a value may return either name.
            /// </summary>
            Unknown = NotReady, Modified = Dirty, UnModified = Clean,
        };

        /// <summary>
        /// The installed back end; null means no plugin, which IsAvailable reports and every queued
        /// operation checks at run time before calling into it.
        /// </summary>
        private static ISourceControl ms_SCM = null;
        /// <summary>
        /// Passed as the only argument when Initialise constructs FileQueue.
        /// </summary>
        private const int MAX_CONCURRENT_REQUESTS = 1;
        /// <summary>
        /// Set by Pause and cleared by UnPause. IsActive, HasConflicts and IsConflicted return
        /// false while it is set, but IsAvailable ignores it, so operations gated only on
        /// IsAvailable still reach the plugin. Quit does not reset it, so a pause carries over into
        /// a later Initialise.
        /// </summary>
        private static bool ms_Pause = false;
        /// <summary>
        /// Null until Initialise and again after Quit; Tick and every operation method dereference
        /// it, so calling them outside that window throws NullReferenceException.
        /// </summary>
        private static SolbeTec.FileAPI.AsyncQueue FileQueue;


        /// <summary>
        /// A public mutable list rebuilt on every Initialise; a caller that adds to it changes the
        /// shared instance that every other caller sees, and it is null after Quit.
        /// </summary>
        public static List<string> STATUS_ALL { get; private set; }
        public static string DEFAULT_OUTPUT_TEXT { get; internal set; }


        /// <summary>
        /// Set up the asynchronous module
        /// </summary>
        public static void Initialise()
        {
            STATUS_ALL = new List<string>();
            // The list starts with the single entry ".".
            STATUS_ALL.Add(".");

            // Unlike STATUS_ALL, this value is not cleared by Quit, and code in the same assembly
            // may overwrite it through the internal setter.
            DEFAULT_OUTPUT_TEXT = "SourceControl_Default";

            // A fresh queue replaces any earlier one, so requests still held by a previous queue
            // are no longer reached by Tick.
            FileQueue = new AsyncQueue(MAX_CONCURRENT_REQUESTS);
        }

        /// <summary>
        /// Clean up everything
        /// </summary>
        public static void Quit()
        {
            // Only the references are dropped; the plugin is not told to shut down, and any queued
            // work that still runs afterwards finds ms_SCM null and takes its AccessDenied branch.
            FileQueue = null;
            ms_SCM = null;
            STATUS_ALL = null;
        }

        /// <summary>
        /// Runs the completion callbacks.
        /// </summary>
        public static void Tick()
        {
            // Must be called regularly after Initialise; the operation methods never invoke
            // callbacks themselves, they only store them in OnResult for the queue to dispatch.
            FileQueue.DispatchCompletedRequests(-1);
        }

        /// <summary>
        /// CanSourceControl
        /// Is the SCM available, initialised and functional
        /// </summary>
        public static bool IsActive()
        {
            // The pause check comes first, so a paused system reports inactive without touching
            // the plugin.
            if (ms_Pause)
            {
                return false;
            }

            if (!IsAvailable())
            {
                return false;
            }

            // With no pause and a plugin installed, the plugin decides; for example, a plugin that
            // is set but reports isActive false makes every IsActive-gated operation finish with
            // AccessDenied.
            return ms_SCM.isActive();
        }

        /// <summary>
        /// images/assetscompiler/globalcache etc are all binary files.
        /// If you try and commit these in a 3WAY scm you may get conflicts
        /// generated per file. We need a way to count if ALL files are 
        /// conflicted for a specific commit request. add()
        /// 
        /// </summary>
        public static bool HasConflicts()
        {
            // Returns false, meaning no conflicts, in each case where the plugin cannot be asked:
            // paused, no plugin, or plugin inactive.
            if (ms_Pause)
            {
                return false;
            }

            if (!IsAvailable())
            {
                return false;
            }

            // IsActive repeats the pause and null checks and also requires the plugin's own
            // isActive, so conflicts are only reported by an active plugin.
            if (!IsActive())
            {
                return false;
            }

            return ms_SCM.hasConflicts();
        }

        /// <summary>
        /// Unlike HasConflicts, this requires only that the system is unpaused and a plugin exists,
        /// so an inactive plugin is still asked about the path.
        /// </summary>
        public static bool IsConflicted ( string _path )
        {
            if ( ms_Pause )
            {
                return false;
            }

            if ( !IsAvailable() )
            {
                return false;
            }

            // A false result can mean not conflicted, paused or no plugin; callers cannot tell
            // these apart from the return value alone.
            return ms_SCM.isConflicted( _path );
        }

        /// <summary>
        /// Determine if a SCM Adapter is open and available to use i.e. uncommitted work files can't be added to a queue yet.
        /// </summary>
        public static bool IsAvailable()
        {
            // Checks only that a plugin is installed; pause state and the plugin's own activity
            // are not considered.
            return ms_SCM != null;
        }

        /// <summary>
        /// All SCM calls to be paused
        /// </summary>
        public static void Pause()
        {
            ms_Pause = true;
        }

        /// <summary>
        /// Resume all SCM calls
        /// </summary>
        public static void UnPause()
        {
            ms_Pause = false;
        }

        /// <summary>
        /// Switch SCM to this one
        /// </summary>
        public static void InitialiseSourceControlPlugin(ISourceControl _plugin, int _priority = 0)
        {
            // Replaces the current plugin immediately, including for requests already queued,
            // because each queued operation reads ms_SCM when it runs rather than when it was
            // queued.
            ms_SCM = _plugin;
        }

        /// <summary>
        /// Perform callback upon task complete.
        /// </summary>
        public static IFileRequest CreateRepository(string _path, FileOpCompleteCallback _onComplete, FileOpErrorCallback _onError, int _priority, object _userData)
        {
            // The priority is handed to the request; how it orders work is decided by FileRequest
            // and the queue.
            SolbeTec.FileAPI.FileRequest request = new SolbeTec.FileAPI.FileRequest(_priority);
            // Callbacks are attached before the request is queued, so they are in place however
            // quickly the work finishes.
            request.done(_onComplete, _onError);

            // The async lambda only holds the work; nothing runs until the queue invokes
            // request.FileOperation.
            FileOperation del = new FileOperation(async () =>
            {
                // Task.Run moves the blocking plugin call to a thread-pool thread, and
                // ConfigureAwait(false) lets the continuation resume there instead of returning to
                // the caller's synchronization context.
                await Task.Run(() =>
                {
                // A missing plugin at execution time is reported through Complete, not Error, with
                // Result set to AccessDenied, so completion callbacks must check Result before
                // treating the request as successful.
                if ( !IsAvailable() )
                {
                    request.Result = FileError.AccessDenied;
                    request.OnResult = new RequestResult(() => { request.Complete(request, _userData); });
                    return;
                }

                // The plugin returns a plain bool; true maps to FileError.OK and the Complete
                // path.
                if(ms_SCM.create(_path))
                {
                    request.Result = FileError.OK;
                    request.OnResult = new RequestResult(() => { request.Complete(request, _userData); });
                    return;
                }
                    // Any false from the plugin is reported as ZeroBytes through the Error path
                    // with a fixed message; no finer cause from the plugin is passed on.
                    request.Result =FileError.ZeroBytes;
                    request.OnResult = new RequestResult(() => { request.Error(request.Result, "Source Control Create Repository Failed", _userData); });
                   
            } ).ConfigureAwait( false );
            } );
            // The queue receives a lambda that calls del, so each invocation starts a new run of
            // the async work.
            request.FileOperation = new FileOperation( () => { return del(); } );
            // The request is queued and returned straight away; its Result and OnResult are only
            // set once the queued work has run.
            FileQueue.QueueRequest( request );
            return request;
        }

        /// <summary>
        /// Perform callback upon task complete.
        /// </summary>
        public static IFileRequest DestroyRepository(string _path, FileOpCompleteCallback _onComplete, FileOpErrorCallback _onError, int _priority, object _userData)
        {
            // Follows the same request, queue and outcome pattern as CreateRepository, differing
            // only in the plugin call and the error message.
            SolbeTec.FileAPI.FileRequest request = new SolbeTec.FileAPI.FileRequest(_priority);
            request.done(_onComplete, _onError);

            FileOperation del = new FileOperation(async () =>
            {
                await Task.Run(() =>
                {
                if ( !IsAvailable() )
                {
                        request.Result = FileError.AccessDenied;
                    request.OnResult = new RequestResult(() => { request.Complete(request, _userData); });
                    return;
                }

                // A true from destroy gives OK through Complete; false gives ZeroBytes through
                // Error with the destroy-specific message.
                if(ms_SCM.destroy(_path))
                {
                        request.Result = FileError.OK;
                    request.OnResult = new RequestResult(() => { request.Complete(request, _userData); });
                    return;
                }
                    request.Result = FileError.ZeroBytes;
                    request.OnResult = new RequestResult(() => { request.Error(request.Result, "Source Control Destroy Repository Failed", _userData); });

            } ).ConfigureAwait( false );
            } );
            request.FileOperation = new FileOperation(() => { return del(); } );
            FileQueue.QueueRequest( request );
            return request;
        }
        
        /// <summary>
        /// Perform callback upon task complete.
        /// </summary>
        public static IFileRequest Add(List<string> _targets, FileOpCompleteCallback _onComplete, FileOpErrorCallback _onError, int _priority, object _userData)
        {
            SolbeTec.FileAPI.FileRequest request = new SolbeTec.FileAPI.FileRequest(_priority);
            request.done(_onComplete, _onError);

            FileOperation del = new FileOperation(async () =>
            {
                await Task.Run(() =>
                {
                // This gate requires an unpaused system, an installed plugin and a plugin
                // reporting active; any failure ends in Complete with AccessDenied. Every
                // operation after CloneRepository uses the same gate.
                if(!IsActive())
                {
                        request.Result = FileError.AccessDenied;
                    request.OnResult = new RequestResult(() => { request.Complete(request, _userData); });
                    return;
                }

                // The whole list goes to the plugin in one call, so a single false fails the
                // request for every target and per-file outcomes are not reported.
                if(ms_SCM.add(_targets))
                {
                        request.Result = FileError.OK;
                    request.OnResult = new RequestResult(() => { request.Complete(request, _userData); });
                    return;
                }
                    request.Result = FileError.ZeroBytes;
                    request.OnResult = new RequestResult(() => { request.Error(request.Result, "Source Control Add Failed", _userData); });

            } ).ConfigureAwait( false );
            } );
            request.FileOperation = new FileOperation(() => { return del(); } );
            FileQueue.QueueRequest( request );
            return request;
        }

        /// <summary>
        /// Perform callback upon task complete.
        /// </summary>
        public static IFileRequest CloneRepository(string _url, string _path, FileOpCompleteCallback _onComplete, FileOpErrorCallback _onError, int _priority, object _userData)
        {
            SolbeTec.FileAPI.FileRequest request = new SolbeTec.FileAPI.FileRequest(_priority);
            request.done(_onComplete, _onError);

            FileOperation del = new FileOperation(async () =>
            {
                await Task.Run(() =>
                {
                    // Like creating and destroying, cloning checks IsAvailable but not IsActive,
                    // so it runs while paused.
                    if ( !IsAvailable() )
                    {
                        request.Result = FileError.AccessDenied;
                        request.OnResult = new RequestResult(() => { request.Complete(request, _userData); });
                        return;
                    }

                    // Both the URL and the local path go to the plugin unchanged; a false result
                    // takes the clone-specific error message.
                    if (ms_SCM.clone(_url, _path))
                    {
                        request.Result = FileError.OK;
                        request.OnResult = new RequestResult(() => { request.Complete(request, _userData); });
                        return;
                    }
                    request.Result = FileError.ZeroBytes;
                    request.OnResult = new RequestResult(() => { request.Error(request.Result, "Source Control Clone Failed", _userData); });

                } ).ConfigureAwait( false );
            } );
            request.FileOperation = new FileOperation(() => { return del(); } );
            FileQueue.QueueRequest( request );
            return request;
        }

        /// <summary>
        /// Perform callback upon task complete.
        /// </summary>
        public static IFileRequest Remove(List<string> _paths, FileOpCompleteCallback _onComplete, FileOpErrorCallback _onError, int _priority, object _userData)
        {
            SolbeTec.FileAPI.FileRequest request = new SolbeTec.FileAPI.FileRequest(_priority);
            request.done(_onComplete, _onError);
           
            FileOperation del = new FileOperation(async () =>
            {
                await Task.Run(() =>
                {
                // Remove needs the same active, unpaused plugin as Add, even though it only
                // changes which paths are tracked.
                if(!IsActive())
                {
                        request.Result = FileError.AccessDenied;
                    request.OnResult = new RequestResult(() => { request.Complete(request, _userData); });
                    return;
                }

                // As with Add, the list is passed whole and one bool covers all paths.
                if(ms_SCM.remove(_paths))
                {
                        request.Result = FileError.OK;
                    request.OnResult = new RequestResult(() => { request.Complete(request, _userData); });
                    return;
                }
                    request.Result = FileError.ZeroBytes;
                    request.OnResult = new RequestResult(() => { request.Error(request.Result, "Source Control Remove Failed", _userData); });

            } ).ConfigureAwait( false );
            } );
            request.FileOperation = new FileOperation(() => { return del(); } );
            FileQueue.QueueRequest( request );
            return request;
        }

        /// <summary>
        /// Perform callback upon task complete.
        /// </summary>
        public static IFileRequest Status(List<string> _paths, FileOpCompleteCallback _onComplete, FileOpErrorCallback _onError, int _priority, object _userData)
        {
            SolbeTec.FileAPI.FileRequest request = new SolbeTec.FileAPI.FileRequest(_priority);
            request.done(_onComplete, _onError);

           
            FileOperation del = new FileOperation(async () =>
            {
                await Task.Run(() =>
                {
                if(!IsActive())
                {
                        request.Result = FileError.AccessDenied;
                    request.OnResult = new RequestResult(() => { request.Complete(request, _userData); });
                    return;
                }

                // Only success or failure comes back through the request; no per-path status is
                // stored on it here.
                if(ms_SCM.status(_paths))
                {
                        request.Result = FileError.OK;
                    request.OnResult = new RequestResult(() => { request.Complete(request, _userData); });
                    return;
                }
                    request.Result = FileError.ZeroBytes;
                    request.OnResult = new RequestResult(() => { request.Error(request.Result, "Source Control Status Failed", _userData); });

            } ).ConfigureAwait( false );
            } );
            request.FileOperation = new FileOperation(() => { return del(); } );
            FileQueue.QueueRequest( request );
            return request;
        }

        /// <summary>
        /// Perform callback upon task complete.
        /// </summary>
        public static IFileRequest Log(string _rev, FileOpCompleteCallback _onComplete, FileOpErrorCallback _onError, int _priority, object _userData)
        {
            SolbeTec.FileAPI.FileRequest request = new SolbeTec.FileAPI.FileRequest(_priority);
            request.done(_onComplete, _onError);

            FileOperation del = new FileOperation(async () =>
            {
                await Task.Run(() =>
                {
                if(!IsActive())
                {
                        request.Result = FileError.AccessDenied;
                    request.OnResult = new RequestResult(() => { request.Complete(request, _userData); });
                    return;
                }

                // The revision string is passed straight to the plugin; as with Status, only the
                // bool outcome reaches the request.
                if(ms_SCM.log(_rev))
                {
                        request.Result = FileError.OK;
                    request.OnResult = new RequestResult(() => { request.Complete(request, _userData); });
                    return;
                }
                    request.Result = FileError.ZeroBytes;
                    request.OnResult = new RequestResult(() => { request.Error(request.Result, "Source Control Log Failed", _userData); });

            } ).ConfigureAwait( false );
            } );
            request.FileOperation = new FileOperation(() => { return del(); } );
            FileQueue.QueueRequest( request );
            return request;
        }

        /// <summary>
        /// Perform callback upon task complete.
        /// </summary>
        public static IFileRequest Commit(string _message, FileOpCompleteCallback _onComplete, FileOpErrorCallback _onError, int _priority, object _userData)
        {
           SolbeTec.FileAPI.FileRequest request = new SolbeTec.FileAPI.FileRequest(_priority);
            request.done(_onComplete, _onError);

            FileOperation del = new FileOperation(async () =>
            {
                await Task.Run(() =>
                {
                if(!IsActive())
                {
                        request.Result = FileError.AccessDenied;
                    request.OnResult = new RequestResult(() => { request.Complete(request, _userData); });
                    return;
                }

                // No path list is passed, so which files are committed is left entirely to the
                // plugin's current state.
                if(ms_SCM.commit(_message))
                {
                        request.Result = FileError.OK;
                    request.OnResult = new RequestResult(() => { request.Complete(request, _userData); });
                    return;
                }
                    request.Result = FileError.ZeroBytes;
                    request.OnResult = new RequestResult(() => { request.Error(request.Result, "Source Control Commit Failed", _userData); });

            } ).ConfigureAwait( false );
            } );
            request.FileOperation = new FileOperation(() => { return del(); } );
            FileQueue.QueueRequest( request );
            return request;
        }

        /// <summary>
        /// Queues a useTheirs call for one file under the IsActive gate, with the same OK,
        /// AccessDenied and ZeroBytes outcomes as the other operations.
        /// </summary>
        public static IFileRequest UseTheirs(string filename, FileOpCompleteCallback onComplete, FileOpErrorCallback onError, int priority, object userData)
        {
            SolbeTec.FileAPI.FileRequest request = new SolbeTec.FileAPI.FileRequest(priority);
            request.done( onComplete, onError );
            FileOperation del = new FileOperation(async () =>
            {
                await Task.Run(() =>
                {
                if ( !IsActive() )
                {
                        request.Result = FileError.AccessDenied;
                        request.OnResult = new RequestResult(() => { request.Complete(request, userData); });
                    return;
                }

                if(ms_SCM.useTheirs(filename))
                {
                        request.Result = FileError.OK;
                        request.OnResult = new RequestResult(() => { request.Complete(request, userData); });
                    return;
                }
                    request.Result = FileError.ZeroBytes;
                    request.OnResult = new RequestResult(() => { request.Error(request.Result, "Source Control Use Theirs Failed", userData); });

            } ).ConfigureAwait( false );
            } );
            // The work is attached before the request is queued, so the queue never sees a request
            // without an operation.
            request.FileOperation = new FileOperation(() => { return del(); } );
            FileQueue.QueueRequest( request );
            return request;
        }

        /// <summary>
        /// Queues a useOurs call for one file under the IsActive gate; only the plugin call and
        /// error message differ from UseTheirs.
        /// </summary>
        public static IFileRequest UseOurs(string filename, FileOpCompleteCallback onComplete, FileOpErrorCallback onError, int priority, object userData)
        {
            SolbeTec.FileAPI.FileRequest request = new SolbeTec.FileAPI.FileRequest(priority);
            request.done( onComplete, onError );

            FileOperation del = new FileOperation(async () =>
            {
                await Task.Run(() =>
                {
                if (!IsActive())
                {
                        request.Result = FileError.AccessDenied;
                        request.OnResult = new RequestResult(() => { request.Complete(request, userData); });
                    return;
                }

                if(ms_SCM.useOurs(filename))
                {
                        request.Result = FileError.OK;
                        request.OnResult = new RequestResult(() => { request.Complete(request, userData); });
                    return;
                }
                    request.Result = FileError.ZeroBytes;
                    request.OnResult = new RequestResult(() => { request.Error(request.Result, "Source Control Use Ours Failed", userData); });

            } ).ConfigureAwait( false );
            } );
            request.FileOperation = new FileOperation(() => { return del(); } );
            FileQueue.QueueRequest( request );
            return request;
        }

        /// <summary>
        /// Queues a merge call for one file under the IsActive gate, reporting failure with the
        /// merge-specific message.
        /// </summary>
        public static IFileRequest Merge(string filename, FileOpCompleteCallback onComplete, FileOpErrorCallback onError, int priority, object userData)
        {
            SolbeTec.FileAPI.FileRequest request = new SolbeTec.FileAPI.FileRequest(priority);
            request.done( onComplete, onError );

            FileOperation del = new FileOperation(async () =>
            {
                await Task.Run(() =>
                {
                if (!IsActive())
                {
                        request.Result = FileError.AccessDenied;
                        request.OnResult = new RequestResult(() => { request.Complete(request, userData); });
                    return;
                }

                if(ms_SCM.merge(filename))
                {
                        request.Result = FileError.OK;
                        request.OnResult = new RequestResult(() => { request.Complete(request, userData); });
                    return;
                }
                    request.Result = FileError.ZeroBytes;
                    request.OnResult = new RequestResult(() => { request.Error(request.Result, "Source Control Merge Failed", userData); });

            } ).ConfigureAwait( false );
            } );
            request.FileOperation = new FileOperation(() => { return del(); } );
            FileQueue.QueueRequest( request );
            return request;
        }

        /// <summary>
        /// Takes no file or revision; the plugin's finalise_merge works on whatever merge state it
        /// already holds.
        /// </summary>
        public static IFileRequest FinaliseMerge(FileOpCompleteCallback onComplete, FileOpErrorCallback onError, int priority, object userData)
        {
            SolbeTec.FileAPI.FileRequest request = new SolbeTec.FileAPI.FileRequest(priority);
            request.done( onComplete, onError );

            FileOperation del = new FileOperation(async () =>
            {
                await Task.Run(() =>
                {
                if (!IsActive())
                {
                        request.Result = FileError.AccessDenied;
                        request.OnResult = new RequestResult(() => { request.Complete(request, userData); });
                    return;
                }

                if(ms_SCM.finalise_merge())
                {
                        request.Result = FileError.OK;
                        request.OnResult = new RequestResult(() => { request.Complete(request, userData); });
                    return;
                }
                    request.Result = FileError.ZeroBytes;
                    request.OnResult = new RequestResult(() => { request.Error(request.Result, "Source Control Finalise Merge Failed", userData); });

            } ).ConfigureAwait( false );
            } );
            request.FileOperation = new FileOperation(() => { return del(); } );
            FileQueue.QueueRequest( request );
            return request;
        }

        /// <summary>
        /// Both the file name and the commit string are passed unchanged to the plugin; as with
        /// Status and Log, only the bool outcome reaches the request.
        /// </summary>
        public static IFileRequest Diff(string filename, string currentCommit, FileOpCompleteCallback onComplete, FileOpErrorCallback onError, int priority, object userData)
        {
            SolbeTec.FileAPI.FileRequest request = new SolbeTec.FileAPI.FileRequest(priority);
            request.done( onComplete, onError );

            FileOperation del = new FileOperation(async () =>
            {
                await Task.Run(() =>
                {
                if (!IsActive())
                {
                        request.Result = FileError.AccessDenied;
                        request.OnResult = new RequestResult(() => { request.Complete(request, userData); });
                    return;
                }

                if(ms_SCM.diff(filename, currentCommit))
                {
                        request.Result = FileError.OK;
                        request.OnResult = new RequestResult(() => { request.Complete(request, userData); });
                    return;
                }
                    request.Result = FileError.ZeroBytes;
                    request.OnResult = new RequestResult(() => { request.Error(request.Result, "Source Control Diff Failed", userData); });

            } ).ConfigureAwait( false );
            } );
            request.FileOperation = new FileOperation(() => { return del(); } );
            FileQueue.QueueRequest( request );
            return request;
        }

        /// <summary>
        /// Queues a revert_paths call for the whole list under the IsActive gate; one false fails
        /// the request for every path.
        /// </summary>
        public static IFileRequest RevertPaths(List<string> _paths, FileOpCompleteCallback _onComplete, FileOpErrorCallback _onError, int _priority, object _userData)
        {
            SolbeTec.FileAPI.FileRequest request = new SolbeTec.FileAPI.FileRequest(_priority);
            request.done(_onComplete, _onError);
           
            FileOperation del = new FileOperation(async () =>
            {
                await Task.Run(() =>
                {
                if (!IsActive())
                {
                        request.Result = FileError.AccessDenied;
                        request.OnResult = new RequestResult(() => { request.Complete(request, _userData); });
                    return;
                }

                if(ms_SCM.revert_paths(_paths))
                {
                        request.Result = FileError.OK;
                        request.OnResult = new RequestResult(() => { request.Complete(request, _userData); });
                    return;
                }
                    request.Result = FileError.ZeroBytes;
                    request.OnResult = new RequestResult(() => { request.Error(request.Result, "Source Control Revert Paths Failed", _userData); });
            } ).ConfigureAwait( false );
            } );
            request.FileOperation = new FileOperation(() => { return del(); } );
            FileQueue.QueueRequest( request );
            return request;
        }

        /// <summary>
        /// Passes the revision and the path list together in a single plugin call, so the outcome
        /// covers the whole set; failure uses the revert-revision message.
        /// </summary>
        public static IFileRequest RevertRevision(string _rev, List<string> _paths, FileOpCompleteCallback _onComplete, FileOpErrorCallback _onError, int _priority, object _userData)
        {
            SolbeTec.FileAPI.FileRequest request = new SolbeTec.FileAPI.FileRequest(_priority);
            request.done(_onComplete, _onError);
           
            FileOperation del = new FileOperation(async () =>
            {
                await Task.Run(() =>
                {
                if (!IsActive())
                {
                        request.Result = FileError.AccessDenied;
                        request.OnResult = new RequestResult(() => { request.Complete(request, _userData); });
                    return;
                }

                if(ms_SCM.revert_revision(_rev, _paths))
                {
                        request.Result = FileError.OK;
                        request.OnResult = new RequestResult(() => { request.Complete(request, _userData); });
                    return;
                }
                    request.Result = FileError.ZeroBytes;
                    request.OnResult = new RequestResult(() => { request.Error(request.Result, "Source Control Revert Revision Failed", _userData); });
            } ).ConfigureAwait( false );
            } );
            request.FileOperation = new FileOperation(() => { return del(); } );
            FileQueue.QueueRequest( request );
            return request;
        }
    }
}
