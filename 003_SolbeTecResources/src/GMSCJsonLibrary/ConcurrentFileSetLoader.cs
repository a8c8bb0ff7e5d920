using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace GMSCJsonLibrary;

/// <summary>
/// Asked before a file that another links to is loaded; an exception (not thrown) refuses it.
/// </summary>
public delegate Exception AccessCheckDelegate<TFileId>(TFileId referrer, TFileId referee);

/// <summary>
/// A link found while a file was parsed, applied by the linker once every file is loaded.
/// ParseIndex is the byte offset of the link in the file, for error messages.
/// </summary>
public class DeferredLinkAction
{
	public readonly Action<object> LinkAction;
	public readonly long ParseIndex;

	public DeferredLinkAction(Action<object> linkAction, long parseIndex)
	{
		LinkAction = linkAction;
		ParseIndex = parseIndex;
	}
}

public static class ConcurrentFileSetLoader<TParseResult, TFileId>
	where TParseResult : class
{
	public delegate Task<TParseResult> FileLoadFuncDelegate(TFileId fileId);
}

/// <summary>
/// Loads the root files and every file they link to, transitively, each file once, with the
/// given number of workers. Failures are collected, not thrown.
/// </summary>
public static class ConcurrentFileSetLoader
{
	public static LoadedFileSet<TParseResult, TFileId> Load<TParseResult, TFileId>(
		IEnumerable<TFileId> rootFiles,
		int workerConcurrency,
		Func<TFileId, bool> loadAfreshDecisionFunc,
		ConcurrentFileSetLoader<TParseResult, TFileId>.FileLoadFuncDelegate loadFile,
		Action<TParseResult, Action<TFileId>> outwardLinksVisitor,
		AccessCheckDelegate<TFileId> isAccessAllowed,
		Func<TFileId, string> pathForMessages)
		where TParseResult : class
	{
		var set = new LoadedFileSet<TParseResult, TFileId>();
		var seen = new ConcurrentDictionary<TFileId, bool>();
		var pending = new List<Task>();
		var gate = new SemaphoreSlim(Math.Max(1, workerConcurrency));
		object pendingLock = new();

		void Queue(TFileId fileId)
		{
			if (!seen.TryAdd(fileId, true)) return;
			if (!loadAfreshDecisionFunc(fileId)) return;
			var task = Task.Run(async () =>
			{
				await gate.WaitAsync().ConfigureAwait(false);
				TParseResult result;
				try
				{
					result = await loadFile(fileId).ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					set.AddException(ex);
					return;
				}
				finally
				{
					gate.Release();
				}
				set.AddSuccess(fileId, result);
				try
				{
					outwardLinksVisitor(result, linked =>
					{
						var refusal = isAccessAllowed?.Invoke(fileId, linked);
						if (refusal != null) set.AddException(refusal);
						else Queue(linked);
					});
				}
				catch (Exception ex)
				{
					set.AddException(new Exception($"{pathForMessages(fileId)}: {ex.Message}", ex));
				}
			});
			lock (pendingLock) pending.Add(task);
		}

		var roots = rootFiles.ToArray();
		set.Roots = roots;
		foreach (var root in roots) Queue(root);

		// Wait until no task is left that could queue more.
		while (true)
		{
			Task[] now;
			lock (pendingLock) now = pending.ToArray();
			Task.WaitAll(now);
			lock (pendingLock) if (pending.Count == now.Length) break;
		}
		return set;
	}
}

public class LoadedFileSet<TParseResult, TFileId>
	where TParseResult : class
{
	readonly ConcurrentDictionary<TFileId, TParseResult> mSuccesses = new();
	readonly ConcurrentQueue<TFileId> mOrder = new();
	readonly ConcurrentQueue<Exception> mExceptions = new();

	internal TFileId[] Roots = [];

	internal void AddSuccess(TFileId id, TParseResult result)
	{
		mSuccesses[id] = result;
		mOrder.Enqueue(id);
	}

	internal void AddException(Exception ex) => mExceptions.Enqueue(ex);

	public IReadOnlyList<Exception> Exceptions => mExceptions.ToArray();

	ImmutableDictionary<TFileId, TParseResult> mSuccessSnapshot;

	/// <summary>The files that loaded (taken once loading is over).</summary>
	public ImmutableDictionary<TFileId, TParseResult> Successes => mSuccessSnapshot ??= mSuccesses.ToImmutableDictionary();

	public TParseResult GetObjectForFile(TFileId fileId) => mSuccesses.TryGetValue(fileId, out var r) ? r : null;

	/// <summary>The given files first (those that loaded), then every other loaded file in load order.</summary>
	public IEnumerable<(TFileId FileId, TParseResult TParseResult)> GetAllObjects(IEnumerable<TFileId> firstFiles)
	{
		var first = firstFiles.ToArray();
		foreach (var id in first)
			if (mSuccesses.TryGetValue(id, out var r)) yield return (id, r);
		foreach (var id in mOrder)
			if (!first.Contains(id)) yield return (id, mSuccesses[id]);
	}

	public IEnumerable<(TFileId FileId, TParseResult TParseResult)> ParseResultsOfAllSuccesses => GetAllObjects(Roots).ToArray();

	public IEnumerable<(TFileId FileId, TParseResult TParseResult)> ParseResultsOfAllLoadedFiles => ParseResultsOfAllSuccesses;

	public ImmutableDictionary<TFileId, TParseResult> DictionaryOfParseResults => Successes;
}
