using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Resources.ExecutableCommandFramework;

public partial class SequentialCommands : IExecutableCommand {
	/// <summary>
	/// The description is fixed and does not list the contained commands.
	/// </summary>
	public string Description => "Sequence of commands";

	/// <summary>
	/// The enumerable is stored lazily and not copied; ProgressWeight re-enumerates it on every
	/// read.
	/// </summary>
	internal IEnumerable<IExecutableCommand> m_commands;

	/// <remarks>Progress weight for a sequence of commands is just the overall sum.</remarks>
	public int ProgressWeight => m_commands.Sum(x => x.ProgressWeight);

	internal SequentialCommands(IEnumerable<IExecutableCommand> commands)
	{
		m_commands = commands;
	}
}
