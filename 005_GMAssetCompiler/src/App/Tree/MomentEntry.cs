/*
 * Holds one timeline moment's name, condition, moment number and constant name. The stream
 * constructor reads a version integer and fills these fields only when it is 800. The XmlNode
 * constructor leaves every field at its default. CompiledIndex and SourceFileName can be set from
 * outside after construction.
 */
using System.IO;
using System.Xml;
using GMAssetCompiler;
using Nintendo3DSAndUapTargets;

namespace App.Tree
{
	public sealed class MomentEntry
	{
		private string name;
		private string condition;
		private string constName;
		private int momentNum;
		private int compiledIndex;
		private string sourceFileName;
		public string Name
		{
			get
			{
				return name;
			}
			private set
			{
				name = value;
			}
		}
		public string Condition
		{
			get
			{
				return condition;
			}
			private set
			{
				condition = value;
			}
		}
		public string ConstName
		{
			get
			{
				return constName;
			}
			private set
			{
				constName = value;
			}
		}
		public int Moment
		{
			get
			{
				return momentNum;
			}
			private set
			{
				momentNum = value;
			}
		}
		public int CompiledIndex
		{
			get
			{
				return compiledIndex;
			}
			set
			{
				compiledIndex = value;
			}
		}
		public string SourceFileName
		{
			get
			{
				return sourceFileName;
			}
			set
			{
				sourceFileName = value;
			}
		}

		public MomentEntry(GMAssets assets, XmlNode node)
		{
		}

		public MomentEntry(GMAssets assets, Stream stream)
		{
			int version = BinaryIO.ReadInteger(stream);
			// Any other version throws nothing and leaves the strings null and Moment zero.
			if (version == 800)
			{
				// The read order (name, condition, moment, const name) must match the stored
				// layout.
				Name = BinaryIO.ReadString(stream);
				Condition = BinaryIO.ReadString(stream);
				Moment = BinaryIO.ReadInteger(stream);
				ConstName = BinaryIO.ReadString(stream);
			}
		}
	}
}
