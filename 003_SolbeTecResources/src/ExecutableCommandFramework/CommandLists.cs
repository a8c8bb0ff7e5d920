// The command-running half of SequentialCommands and ParallelCommands (their other half is in
// ExecutableCommandFramework/). Runner walks these lists itself; ApplyCommand serves callers
// that run a list as one command.
namespace SolbeTec.Resources.ExecutableCommandFramework;

public partial class SequentialCommands
{
	public bool IsUnwindable => m_commands.All(c => c.IsUnwindable);

	/// <summary>Applies the commands in order; on a failure the applied ones are undone in reverse.</summary>
	public (bool, Action) ApplyCommand() => CommandListApplier.ApplyInOrder(m_commands);
}

public partial class ParallelCommands
{
	public bool IsUnwindable => m_commands.All(c => c.IsUnwindable);

	/// <summary>Applies the commands (one after another: the order among them does not matter).</summary>
	public (bool, Action) ApplyCommand() => CommandListApplier.ApplyInOrder(m_commands);
}

static class CommandListApplier
{
	internal static (bool, Action) ApplyInOrder(IEnumerable<IExecutableCommand> commands)
	{
		var undos = new List<Action>();
		foreach (var command in commands)
		{
			var (ok, action) = command.ApplyCommand();
			if (!ok)
			{
				for (int i = undos.Count - 1; i >= 0; i--) undos[i]?.Invoke();
				return (false, action);
			}
			undos.Add(action);
		}
		return (true, () => { for (int i = undos.Count - 1; i >= 0; i--) undos[i]?.Invoke(); });
	}
}
