/*
 * Holds per-character and per-run working state for bidirectional text ordering: embedding levels,
 * directional classes and positions. Characters start as CharacterInformation at level 0 with
 * Unknown direction. They are grouped into LevelRun lists, which can be merged, and into
 * IsolatingRunSequence lists with Unknown start and end markers. Index ranges are recorded with a
 * level in Reversal. DirectionalStatus records a level, an isolate flag and an override class.
 */
using System.Collections.Generic;

namespace SolbeTec.Core.Utils
{
	internal class PairedBracketData
	{
		/// <summary>
		/// The partner character's code is kept as an int rather than a char.
		/// </summary>
		internal int PairedChar;
		internal char OpenClosed; // 'o'pen or 'c'lose.

		internal PairedBracketData(int _pairedChr, char _openClosed)
		{
			PairedChar = _pairedChr;
			OpenClosed = _openClosed;
		}
	}

	internal class CharacterInformation
	{
		internal int EmbeddingLevel;
		internal char Character;
		internal eBidirectionalData DirectionalData;
		internal int OriginalIndex;
		internal int StringIndex;

		/// <summary>
		/// StringIndex starts equal to OriginalIndex, so both hold the character's first position
		/// until one is changed.
		/// </summary>
		internal CharacterInformation(char _chr, int _originalIndex)
		{
			Character = _chr;
			OriginalIndex = _originalIndex;
			StringIndex = _originalIndex;

			EmbeddingLevel = 0;
			DirectionalData = eBidirectionalData.Unknown;
		}
	}

	internal class DirectionalStatus
	{
		internal int EmbeddingLevel;
		internal bool DirectionalIsolate;
		/// <summary>
		/// Unknown, set in the constructor, stands for no override in effect.
		/// </summary>
		internal eBidirectionalData DirectionalOverride;

		internal DirectionalStatus(int _embeddingLevel)
		{
			EmbeddingLevel = _embeddingLevel;
			DirectionalIsolate = false;
			DirectionalOverride = eBidirectionalData.Unknown;
		}
	}

	internal class LevelRun
	{
		internal int EmbeddingLevel;
		internal List<CharacterInformation> CharacterInfos;

		internal LevelRun(int _embeddingLevel)
		{
			EmbeddingLevel = _embeddingLevel;
			CharacterInfos = new List<CharacterInformation>();
		}

		/// <summary>
		/// Appends the other run's characters after this run's and keeps this run's EmbeddingLevel.
		/// The other run's list is left as it was.
		/// </summary>
		internal void Merge(LevelRun _other)
		{
			CharacterInfos.AddRange(_other.CharacterInfos);
		}
	}

	internal class IsolatingRunSequence
	{
		internal List<CharacterInformation> CharacterInfos;
		internal eBidirectionalData StartOfSequence;
		internal eBidirectionalData EndOfSequence;

		internal IsolatingRunSequence()
		{
			CharacterInfos		= new List<CharacterInformation>();
			StartOfSequence		= eBidirectionalData.Unknown;
			EndOfSequence		= eBidirectionalData.Unknown;
		}
	}

	internal class Reversal
	{
		/// <summary>
		/// StartIndex and EndIndex bound the range, and EmbeddingLevel is stored with it.
		/// </summary>
		internal int StartIndex;
		internal int EndIndex;
		internal int EmbeddingLevel;

		internal Reversal(int _start, int _end, int _embeddingLevel)
		{
			StartIndex = _start;
			EndIndex = _end;
			EmbeddingLevel = _embeddingLevel;
		}
	}
}
