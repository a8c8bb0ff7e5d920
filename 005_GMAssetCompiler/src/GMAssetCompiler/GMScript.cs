/*
 * Holds one script's source text and metadata as an asset, filled from a file path, raw text, a
 * project id reference, a parsed JSON dictionary or a versioned binary stream. The id-reference
 * and JSON routes first set SourceFileName and Name, then getScriptPath joins the directory of
 * SourceFileName with Name and a .gml or .js extension, depending on Program.DefaultCodeKind, and
 * resolves tokens through GMAssets. The text is then read from that path if the file exists.
 * UseScriptConfigReplacement relies on the same path to swap in a per-config copy of the script.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Nintendo3DSAndUapTargets;
using App.Json;
using SolbeTec.Resources;

namespace GMAssetCompiler
{
    /// <summary>
    /// GMAssets/GMScript - responsible of holding the information about game maker scripts
    /// </summary>

    public sealed class GMScript : GMResource
    {
        private string m_Script;

        public string Script
        {
            get
            {
                return this.m_Script;
            }
            set
            {
                this.m_Script = value;
            }
        }


        private string m_SourceFileName;
        public string SourceFileName
        {
            get
            {
                return this.m_SourceFileName;
            }
            set
            {
                this.m_SourceFileName = value;
            }
        }

        private eScriptKind m_Kind;

        public eScriptKind Kind
        {
            get
            {
                return this.m_Kind;
            }
            set
            {
                this.m_Kind = value;
            }
        }

        /// <summary>
        /// Set to -1 by the file, text, id-reference and JSON constructors; the binary and string
        /// constructors leave it at the default 0.
        /// </summary>
        private int m_CompiledIndex;
        public int CompiledIndex
        {
            get
            {
                return this.m_CompiledIndex;
            }
            set
            {
                this.m_CompiledIndex = value;
            }
        }

        private bool m_IsCompatibility;
        public bool IsCompatibility
        {
            get
            {
                return this.m_IsCompatibility;
            }
            set
            {
                this.m_IsCompatibility = value;
            }
        }

        private CompiledScript m_Code;

        public CompiledScript Code
        {
            get
            {
                return this.m_Code;
            }
            set
            {
                this.m_Code = value;
            }
        }

        private bool m_FromGMLExtension;

        public bool FromGMLExtension
        {
            get
            {
                return this.m_FromGMLExtension;
            }
            set
            {
                this.m_FromGMLExtension = value;
            }
        }

        public string resourcePathToken = "scripts";
        public GMScript(GMAssets _a, string _gmlName)
        {
                this.Kind = Program.DefaultCodeKind;
                this.CompiledIndex = -1;
                this.SourceFileName = _gmlName;
                this.Script = File.ReadAllText(_gmlName);
        }
        /// <summary>
        /// Unlike the previous overload, _gmlName holds the source text itself, and _filename only
        /// becomes SourceFileName.
        /// </summary>
        public GMScript(GMAssets _a, string _gmlName, string _filename)
        {
                this.Kind = Program.DefaultCodeKind;
                this.CompiledIndex = -1;
                this.SourceFileName = _filename;
                this.Script = _gmlName;
        }

        public GMScript(GMAssets _a, IdReference _id)
        {
            this.IdRef = _id;
            this.Kind = Program.DefaultCodeKind;
			// getScriptPath takes only the directory of this .yy path, so the script text is
			// looked up beside it in the scripts/name folder.
			this.SourceFileName = Path.Combine(Path.GetDirectoryName(ProjectInfo.GetProjectPath(_id.project)), "scripts", _id.name, _id.name+".yy");
			CompiledIndex = -1;
            // Must follow the SourceFileName assignment, because FromIdRef builds the script path
            // from it.
            FromIdRef(_a, _id);
        }
        public GMScript(GMAssets _a, string _filename, Dictionary<string, object> _script)
        {
            this.Kind = Program.DefaultCodeKind;
            this.CompiledIndex = -1;
            this.SourceFileName = _filename;
            FromJSON(_a, _filename, _script);
        }

        /// <summary>
        /// Keys are applied in dictionary order, and Name must come from the "name" key before
        /// getScriptPath runs below. Unknown keys are logged and skipped rather than rejected.
        /// </summary>
        void FromJSON(GMAssets _a, string filename, Dictionary<string, object> _script)
        {
            resourcePathToken = String.Empty;
            foreach (KeyValuePair<string, Object> kvp2 in _script)
            {
                switch (kvp2.Key)
                {
                    // The Guid constructor throws if the string is not a valid GUID format.
                    case "id": GUID = new Guid(Convert.ToString(kvp2.Value)); break;
                    case "name": Name = kvp2.Value as String; break;
                    case "resourceType": break;
                    case "resourcePath": break;
                    case "mvc": break;
                    case "ResourceTreeIndex": break;
                    case "ResourceTreePath": break;
                    case "modelName": break;
                    case "IsDnD": break;
                    case "IsCompatibility": IsCompatibility = GMAssets.IsTrue(kvp2.Value.ToString()); break;

                    default:
                        Program.Out.WriteLine("GMScript - Unable to parse json entry - {0} - text - {1}",
                            kvp2.Key, kvp2.Value);
                        break;
                }
            }

            string scriptpath = getScriptPath(_a);
            // If no file exists at the resolved path, Script keeps its previous value, null for a
            // new instance, and no error is raised.
            if (File.Exists(scriptpath))
            {
                this.Script = File.ReadAllText(scriptpath);
                // Only for GML, the text is also passed to GMLCompile.Compile_count_locals,
                // labelled with "gml_Script_" plus the script name.
                if (Program.DefaultCodeKind == eScriptKind.GML) GMLCompile.Compile_count_locals(this.Script, "gml_Script_" + this.Name, scriptpath);
            }
        }
        void FromIdRef(GMAssets _a, IdReference _id)
        {
            // The as-cast yields null when the resource is another type, and the next lines would
            // then fail on id.
            SolbeTec.Resources.GMScript id = _id.resource as SolbeTec.Resources.GMScript;
            resourcePathToken = String.Empty;
            this.IsCompatibility = id.isCompatibility;
            this.Name = id.name;
            string sourceCodeFilename = getScriptPath(_a);
            if (File.Exists(sourceCodeFilename))
            {
                this.Script = File.ReadAllText(sourceCodeFilename);
                if (Program.DefaultCodeKind == eScriptKind.GML) GMLCompile.Compile_count_locals(this.Script, "gml_Script_" + this.Name, sourceCodeFilename);
            }
        }
        /// <summary>
        /// Each replacement whose file name matches the script's own file name causes a reload. For
        /// example, "foo.gml" matches ".../foo/foo.gml"; the source token part of the path is
        /// swapped for config, and the text is read from that directory joined with the replacement
        /// entry.
        /// </summary>
        public void UseScriptConfigReplacement(GMAssets _a, string config, List<string> _replacements)
        {
            string filename = getScriptPath(_a);
            foreach (string file in _replacements)
            {
                if (Path.GetFileName(file).Equals(Path.GetFileName(filename)))
                {
                    string src = _a.GetSourceTokenPath(filename);
                    // filename is reassigned inside the loop, so a later matching entry works from
                    // the already-rewritten path.
                    filename = filename.Replace(src, config);
                    string matchedFilename = Path.Combine(Path.GetDirectoryName(filename), file);
                    if (File.Exists(matchedFilename))
                    {
                        this.Script = File.ReadAllText(matchedFilename);
                    }
                    else
                    {
                        // A matching replacement with no file behind it is a hard failure, not a
                        // silent fallback to the original text.
                        throw new NotSupportedException("Config replacement script '" + matchedFilename + "' must exist");
                    }
                }
            }
        }

        private string getScriptPath(GMAssets _a)
        {
            // Only the directory of SourceFileName is used, so for "dir/foo/foo.yy" with Name
            // "foo" in GML mode this gives "dir/foo/foo.gml" before token resolution.
            string filename = Path.Combine(Path.GetDirectoryName(SourceFileName), Name + (Program.DefaultCodeKind == eScriptKind.GML ? ".gml" : ".js"));
            filename = _a.ResolveTokenPath(filename);
            return filename;
        }

        /// <summary>
        /// Only Kind and Script are set here. A version other than 400 or 800 leaves Script null.
        /// </summary>
        public GMScript(GMAssets _a, Stream _s)
        {
            this.Kind = Program.DefaultCodeKind;
            int version = BinaryIO.ReadPreVer(_s);
            if (version == 400)
            {
                // Version 400 stores the string inside a byte block that is transformed in place
                // before being read through a memory stream.
                byte[] bytes = BinaryIO.ReadBytes(_s);
                GMAssets.DeobfuscateData(12345, bytes, 0L);
                MemoryStream s = new MemoryStream(bytes);
                this.Script = BinaryIO.ReadStr(s);
            }
            else if (version == 800)
            {
                this.Script = BinaryIO.ReadStr(_s);
            }
        }

        /// <summary>
        /// Builds a script directly from text, with no source file, so getScriptPath and config
        /// replacement have no path to work from.
        /// </summary>
        public GMScript(string _s, eScriptKind _kind)
        {
            this.Script = _s;
            this.Kind = _kind;
        }
        public GMScript(string _s) : this(_s, eScriptKind.GML)
        {
        }
    }
}
