using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using GMSCJsonLibrary;
using GMSCJsonLibrary.Versioning;
using GMSCJsonLibrary.Versioning.Converting;
using GMSCJsonTree;
using SolbeTec.Resources;
using SolbeTecResources.Example;
using Xunit;

namespace SolbeTecResources.Tests
{
	[Collection("003")]
	public class RuleTests
	{
		static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s);

		[Fact]
		public void Reader_ReadsEscapesUnicodeAndTrailingCommas()
		{
			// The input starts with a byte-order mark, has both an escaped and a literal é, and
			// leaves trailing commas in the array and the object; all of these must parse.
			var tree = GMSCJsonReader.ParseToDynamicTree(Utf8("\uFEFF{\"a\":\"x\\\"\\n\\u00e9é\",\"b\":[1,-2.5e1,true,null,],}"), "t").Record;

			Assert.Equal("x\"\néé", tree.ValueOf("a").String.Value);
			// -2.5e1 reads as -25.0, and numbers come back as doubles even when they are whole.
			Assert.Equal(new[] { 1.0, -25.0 }, tree.ValueOf("b").Array.Take(2).Select(n => n.Number));
			// Index 3 is the null literal, after 1, -25 and true.
			Assert.True(tree.ValueOf("b").Array[3].IsNull);
		}

		[Theory]
		[InlineData("{\"a\":1 \"b\":2}", "(1,8): ',' or '}' expected")]
		[InlineData("{\"a\":1,\"a\":2}", "(1,8): Field 'a' appears twice")]
		[InlineData("[1,\n  tru]", "(2,3): 'true' expected")]
		[InlineData("{\"a\":1}x", "(1,8): Unexpected text")]
		public void Reader_ReportsWhereTheInputIsWrong(string json, string expected)
		{
			var ex = Assert.Throws<GMSCJsonReaderException>(() => GMSCJsonReader.ParseToDynamicTree(Utf8(json), "f.yy"));
			Assert.Contains("f.yy" + expected, ex.Message);
		}

		[Fact]
		public void Tidier_SortsKeysAndWritesOneFieldALine()
		{
			byte[] tidied = GMSCJsonTidier.Format(Utf8("{\"b\":[1,2],\"$T\":\"v1\",\"a\":{\"y\":true,\"x\":[]}}"), "t", true);

			// Keys are sorted, and '$' sorts before letters. Each field goes on its own indented
			// line with a trailing comma, an empty array stays [], and a short number array stays
			// on one line.
			Assert.Equal("{\n  \"$T\":\"v1\",\n  \"a\":{\n    \"x\":[],\n    \"y\":true,\n  },\n  \"b\":[1,2,],\n}\n", Encoding.UTF8.GetString(tidied));
		}

		[Fact]
		public void VersionStep_UpThenDown()
		{
			var functions = FileConversionFunctionDictionary.FromTypes(new[] { typeof(GMMainOptions) });
			byte[] v4 = Utf8("{\"$GMMainOptions\":\"v4\",\"name\":\"Main\"}");
			var v5List = new TypeVersionList(ImmutableList.Create(new TypeAndVersion("GMMainOptions", 5)));
			var v4List = new TypeVersionList(ImmutableList.Create(new TypeAndVersion("GMMainOptions", 4)));

			// Stepping the v4 image up to v5 adds option_legacy_primitive_drawing set to true, and
			// stepping that result back to v4 must remove the field again.
			var (_, upChanged, up) = DynamicFileConversion.ConvertFileImageWithVersioningHelper(v4, "t", v5List, functions, null, VersionChangeApplyMode.InMemoryOnly);
			var upTree = GMSCJsonReader.ParseToDynamicTree(up, "t").Record;
			var (_, downChanged, down) = DynamicFileConversion.ConvertFileImageWithVersioningHelper(up, "t", v4List, functions, null, VersionChangeApplyMode.InMemoryOnly);
			var downTree = GMSCJsonReader.ParseToDynamicTree(down, "t").Record;

			Assert.True(upChanged && downChanged);
			Assert.Equal("v5", upTree.ValueOf("$GMMainOptions").String.Value);
			Assert.True(upTree.ValueOf("option_legacy_primitive_drawing").Bool);
			Assert.Equal("v4", downTree.ValueOf("$GMMainOptions").String.Value);
			Assert.False(downTree.ContainsFieldName("option_legacy_primitive_drawing"));

			// An integer written by a step stays an integer, and the step back reads it.
			functions = FileConversionFunctionDictionary.FromTypes(new[] { typeof(GMSound) });
			byte[] sound = Utf8("{\"$GMSound\":\"v1\",\"type\":0,\"bitRate\":192}");
			// The GMSound step is checked on the text itself: compressionQuality must be written
			// as 6 with no decimal part, and bitRate 192 must survive the round trip.
			var (_, _, soundUp) = DynamicFileConversion.ConvertFileImageWithVersioningHelper(sound, "t", new TypeVersionList(ImmutableList.Create(new TypeAndVersion("GMSound", 2))), functions, null, VersionChangeApplyMode.InMemoryOnly);
			var (_, _, soundDown) = DynamicFileConversion.ConvertFileImageWithVersioningHelper(soundUp, "t", new TypeVersionList(ImmutableList.Create(new TypeAndVersion("GMSound", 1))), functions, null, VersionChangeApplyMode.InMemoryOnly);
			Assert.Contains("\"compressionQuality\":6,", Encoding.UTF8.GetString(soundUp));
			Assert.Contains("\"bitRate\":192,", Encoding.UTF8.GetString(soundDown));
		}

		[Fact]
		public void FreshResource_IsCreatedWithEventsSuppressedUntilItJoinsAProject()
		{
			Host.SetUp();
			var script = new GMScript();
			// Created is the enum's default value, so a resource whose state was never assigned
			// reads as Created.
			Assert.Equal(ResourceState.Created, default(ResourceState));
			Assert.Equal(ResourceState.Created, script.State);
			Assert.True(script.EventsSuppressed);

			// Assigning a project is what makes the resource active and lifts its event
			// suppression.
			script.project = new GMProject();

			Assert.True(script.IsActive);
			Assert.False(script.EventsSuppressed);
		}

		/// <summary>
		/// Undo and Redo both append the command's name to a shared log, so the log records the
		/// order of the calls.
		/// </summary>
		class RecordingCommand : IUndoRedoCommand
		{
			public string Name; public System.Collections.Generic.List<string> Log;
			public object Undo() { Log.Add(Name); return null; }
			public object Redo() { Log.Add(Name); return null; }
			public ResourceLocator PropertyLocator => null;
			public string Description => Name;
			public ResourceBase Context => null;
		}

		[Fact]
		public void MultiUndo_UndoesInReverseOrder()
		{
			var log = new System.Collections.Generic.List<string>();
			var group = new MultiUndoRedoCommand(new IUndoRedoCommand[] { new RecordingCommand { Name = "create", Log = log }, new RecordingCommand { Name = "move", Log = log } }, "g");

			group.Undo();

			// The group was given create and then move, so undo must run them back to front.
			Assert.Equal(new[] { "move", "create" }, log);
		}

		[Fact]
		public void MomentsKeyframe_ClonesAsMomentsKeyframe()
		{
			var source = new MomentsEventKeyframe { Events = new ResourceList<string> { "a", "b" } };

			var clone = Assert.IsType<MomentsEventKeyframe>(source.Clone());

			Assert.Equal(new[] { "a", "b" }, clone.Events);
			Assert.NotSame(source.Events, clone.Events);
			// The cloned list must be a new list owned by the clone, not the source's list.
			Assert.Same(clone, clone.Events.Owner);
			// Cloning a channel collection must also keep the keyframe's runtime type rather than
			// fall back to the base keyframe type.
			Assert.IsType<MomentsEventKeyframe>(new ChannelValueCollection<MomentsEventKeyframe>(0, source).Clone()[0]);
		}

		[Fact]
		public void ExtendedParsers_EachStartWhereTheRecordStarts()
		{
			long seen = -1;
			// The first parser consumes the value and declines by returning null; the second
			// records where the reader stands when it is called.
			SerialisationCompiledCode.ExtensionsForReader.ExtendedParserFunction declines = (h, r, t) => { r.ParseValue(); return null; };
			SerialisationCompiledCode.ExtensionsForReader.ExtendedParserFunction takes = (h, r, t) => { seen = r.Position; return "taken"; };
			var parsers = SerialisationCompiledCode.ExtensionsForReader.ExtendedParserFunctions;
			parsers.Add(declines); parsers.Add(takes);
			try
			{
				var rdr = new GMSCJsonReader("t", Utf8("{\"a\":1}"), null, "t");
				Assert.Equal("taken", SerialisationCompiledCode.ExtensionsForReader.ExtendedParseBodyFields(null, new GMSCLibrary.RecordHeader("X", 0, 0), rdr, typeof(object)));
				// Position 0 shows the reader was put back at the start of the record after the
				// first parser moved it, before the second parser was tried.
				Assert.Equal(0, seen);
			}
			finally { parsers.Remove(declines); parsers.Remove(takes); }
		}
	}
}
