/*
 * Keeps collapsed fold positions for every document in one static dictionary keyed by a
 * project-relative path with forward slashes, and converts it to and from the serializable
 * RegionStateList. LoadState replaces the dictionary from saved data, StoreFoldState and
 * DocumentRenamed update it as documents change, and GetState builds the list to save.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FendaRen.CodeFolding {
	[DataContract]
	public class DocumentRegionStates {
		public DocumentRegionStates() { }

		public DocumentRegionStates(string _docFilePath, List<int> _regions) {
			DocumentFilePath = _docFilePath;
			Regions = _regions;
		}

		/// <summary>
		/// Joins the positions with commas: 1, 4 and 7 give "1,4,7".
		/// </summary>
		public string RegionsString() {
			return String.Join(",", Regions);
		}

		[DataMember] public string DocumentFilePath { get; set; }
		[DataMember] public List<int> Regions { get; set; }
	}

	[DataContract]
	public class RegionStateList {
		public RegionStateList() {
			RegionStates = new List<DocumentRegionStates>();
		}

		[DataMember] public List<DocumentRegionStates> RegionStates { get; set; }
	}

	internal class StoredRegionState {
		# region Static Accessors
		/// <summary>
		/// A null argument or null list leaves the store null, entries with null Regions are
		/// dropped, and a path listed twice keeps the later entry. Keys are used as stored, without
		/// going through FileReferencePath.
		/// </summary>
		public static void LoadState(RegionStateList _state) {
			ms_regionStates = null;

			if (_state != null && _state.RegionStates != null) {
				ms_regionStates = new Dictionary<string, DocumentRegionStates>();

				foreach (DocumentRegionStates state in _state.RegionStates) {
					if (state.Regions != null) {
						ms_regionStates[state.DocumentFilePath] = state;
					}
				}
			}
		}

		/// <summary>
		/// Null until something has been loaded or stored; documents with empty lists are left out
		/// of the result.
		/// </summary>
		public static RegionStateList GetState() {
			if (ms_regionStates == null) {
				return null;
			}

			RegionStateList ret = new RegionStateList();

			foreach (DocumentRegionStates state in ms_regionStates.Values) {
				if (state.Regions.Count > 0) {        // ignore empty sets
					ret.RegionStates.Add(state);
				}
			}

			return ret;
		}

		/// <summary>
		/// An empty list removes the document's entry instead of storing it; a non-empty list is
		/// kept as the same list object, not copied.
		/// </summary>
		public static void StoreFoldState(string _docFilePath, List<int> _foldedRegions) {
			if (String.IsNullOrEmpty(_docFilePath)) {
				return;
			}

			if (ms_regionStates == null) {
				ms_regionStates = new Dictionary<string, DocumentRegionStates>();
			}

			string docFilePath = FileReferencePath(_docFilePath);

			// update the data, and clear it out if there're no folded regions
			if (_foldedRegions.Count > 0) {
                ms_regionStates[docFilePath] = new DocumentRegionStates(docFilePath, _foldedRegions);
            } else {
				ms_regionStates.Remove(docFilePath);
			}
		}

		public static DocumentRegionStates GetFoldState(string _docFilePath) {
			DocumentRegionStates state = null;

			if (ms_regionStates != null && !String.IsNullOrEmpty(_docFilePath)) {
				string docFilePath = FileReferencePath(_docFilePath);
				ms_regionStates.TryGetValue(docFilePath, out state);
			}

			return state;
		}

		/// <summary>
		/// Does nothing when the old path has no entry; otherwise moves the entry to the new key
		/// and updates its DocumentFilePath to match.
		/// </summary>
		public static void DocumentRenamed(string _oldPath, string _newPath) {
			DocumentRegionStates state;
			string oldDocFilePath = FileReferencePath(_oldPath);

			if (ms_regionStates != null && ms_regionStates.TryGetValue(oldDocFilePath, out state)) {
				ms_regionStates.Remove(oldDocFilePath);
				string newDocFilePath = FileReferencePath(_newPath);

				state.DocumentFilePath = newDocFilePath;
				ms_regionStates[newDocFilePath] = state;
			}
		}
		#endregion

		# region Private Methods
		private static string FileReferencePath(string _filePath) {
			string ret = SolbeTec.Core.Utils.MacroExpansion.Collapse("project_dir", _filePath);

			// strip the project directory prefix so the path is stored relative to it
			if (ret.StartsWith("${project_dir}")) {
				// Example: "${project_dir}/scripts/main.txt" becomes "scripts/main.txt"; a
				// backslash separator is dropped the same way before the replacement below.
				ret = ret.Substring("${project_dir}".Length + 1);       //  + 1 for the '/' separator
			}

			// convert from Windows-style '\' path separators to '/', for consistency on Mac
			ret = ret.Replace("\\", "/");

			return ret;
		}
		#endregion

		# region Private Properties
		static Dictionary<string, DocumentRegionStates> ms_regionStates;
		#endregion
	}
}
