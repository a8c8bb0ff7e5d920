/*
 * Builds a track view resource from a parsed JSON dictionary and maps its moment events to script
 * file paths. The constructor records the source file and the folder name, then SetFromJson fills
 * the GUID, name, clock and track count. GetEventFilename later combines the source folder, that
 * folder and the name.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GMAssetCompiler
{
	public sealed class GMTrackView : GMResource
	{
		private string sourceFileName;
		public GMTrackViewFrameClock Clock;
		private int trackCount;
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
		public int TrackCount
		{
			get
			{
				return trackCount;
			}
			set
			{
				trackCount = value;
			}
		}
		public string ResourceTreePath;
	
		public GMTrackView(GMAssets _a, string _filename, Dictionary<string, object> _timeline)
		{
			// Set before SetFromJson; a JSON "ResourceTreePath" key is skipped, so this value
			// stays as the folder GetEventFilename uses.
			ResourceTreePath = "trackviews";
			SourceFileName = _filename;
			SetFromJson(_a, _timeline);
		}
	
		public void SetFromJson(GMAssets _a, Dictionary<string, object> _timeline)
		{
			using (Dictionary<string, object>.Enumerator enumerator = _timeline.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					KeyValuePair<string, object> current = enumerator.Current;
					string key;
					switch (key = current.Key)
					{
					case "id":
						// The Guid constructor throws FormatException when the text is not a valid
						// GUID.
						GUID = new Guid(Convert.ToString(current.Value));
						break;
					case "modelName":
					case "mvc":
					case "resourceType":
					case "ResourceTreeIndex":
						break;
					case "name":
						// A non-string value gives a null name instead of an exception.
						Name = (current.Value as string);
						break;
					case "clock":
						Clock = new GMTrackViewFrameClock();
						// A value that is not a dictionary reaches the clock as null.
						Clock.SetFromJson(current.Value as Dictionary<string, object>);
						break;
					case "tracks":
						break;
					case "trackCount":
						TrackCount = Convert.ToInt32(current.Value);
						break;
					default:
						if (key == "ResourceTreePath" || key == "resourcePath")
						{
							break;
						}
						// Any unrecognised key stops the whole program with exit code 1.
						Program.Out.WriteLine("GMTrackView - Unable to parse json entry - {0} - text - {1}", current.Key, current.Value);
						Environment.Exit(1);
						break;
					}
				}
			}
		}
	
		/// <summary>
		/// Builds the script path for one moment under the source file's folder, the "trackviews"
		/// folder and the view name, e.g. moment 3 of "intro" in a Zeus GML project gives
		/// ".../trackviews/intro/moment_3.gml".
		/// </summary>
		internal string GetEventFilename(GMAssets _a, GMEvent _evnt)
		{
			string text = Path.Combine(_a.CorrectFileSlashes(Path.GetDirectoryName(SourceFileName)), ResourceTreePath);
			// GML gives ".gml"; every other default code kind gives ".js".
			string str = (Program.DefaultCodeKind == eScriptKind.GML) ? ".gml" : ".js";
			text = Path.Combine(text, Name);
			// Outside Zeus projects, event 3 of "intro" in GML becomes "gml_Timeline_3_intro.gml".
			text = ((!Program.ZeusProject) ? Path.Combine(text, "gml_Timeline_" + _evnt.EventNum + "_" + Name + str) : Path.Combine(text, "moment_" + _evnt.EventNum + str));
			return _a.CorrectFileSlashes(text);
		}
	}
}
