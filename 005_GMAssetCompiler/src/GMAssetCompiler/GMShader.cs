/*
 * Takes shader source that holds a vertex part and a fragment part, split by a marker line, and
 * turns it into one variant per backend. GLSL ES and GLSL variants are text built on demand from
 * setup strings, shared preambles and the raw parts. HLSL9 is text, and HLSL11 and PSSL are byte
 * blobs made by running external compiler executables. Constructors either read a combined file or
 * only work out the .fsh/.vsh paths, in which case LoadShaders must run first. PrepareShader
 * compares the shader's own type with the target machine's shader type to pick the compile step
 * and set the enabled flags that GetShader checks. Static preambles and the cache directory are
 * loaded once and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;
using SolbeTec.Resources;

namespace GMAssetCompiler
{
    public sealed class GMShader : GMResource
    {
        /// <summary>
        /// Setup text goes first in each GLSL variant, ahead of the shared preamble. The desktop
        /// GLSL versions add a version directive and define the precision words to nothing, so
        /// lowp, mediump, highp and precision vanish from ES-style source. LOWPREC becomes lowp
        /// only in the ES versions.
        /// </summary>
        const string Setup_GLSL_ES_Fragment         = "precision mediump float;\n#define LOWPREC lowp\n";
        const string Setup_GLSL_Fragment            = "#version 120\n#define LOWPREC \n#define lowp\n#define mediump\n#define highp\n#define precision\n";
        const string Setup_GLSL_ES_Vertex           = "#define LOWPREC lowp\n";
        const string Setup_GLSL_Vertex              = "#version 120\n#define LOWPREC \n#define lowp\n#define mediump\n#define highp\n#define precision\n";
        /// <summary>
        /// Separates the vertex part from the fragment part inside Shader. LoadShaders writes it on
        /// its own line, and GetVertexShader and GetFragmentShader split on its first occurrence.
        /// </summary>
        const string split_marker = "//######################_==_EVDAREN_SHADER_MARKER_==_######################@~";
        /// <summary>
        /// Backend define lines. GetShader puts the GLSL ES and GLSL ones on the line just before
        /// the raw source. The others go to the external converter through its -typedefine
        /// argument.
        /// </summary>
        const string GLSLES_define = "#define _YY_GLSLES_ 1";
        const string GLSL_define = "#define _YY_GLSL_ 1";
        const string HLSL9_define = "#define _YY_HLSL9_ 1";
        const string HLSL11_define = "#define _YY_HLSL11_ 1";
        const string PSSL_define = "#define _YY_PSSL_ 1";
        /// <summary>
        /// Process-wide preamble text, null until LoadShaderPreambles first runs. After that, each
        /// field holds its file's text, or "" when that file could not be read.
        /// </summary>
        public static string VShaderPreamble = null;
        public static string FShaderPreamble = null;
        public static string VShaderPreamble_GLSL = null;
        public static string FShaderPreamble_GLSL = null;
        public static string VShaderPreamble_HLSL9 = null;
        public static string PShaderPreamble_HLSL9 = null;
        public static string VShaderPreamble_HLSL11 = null;
        public static string PShaderPreamble_HLSL11 = null;
        public static string VShaderPreamble_PSSL = null;
        public static string PShaderPreamble_PSSL = null;
        public static string HLSLtoPSSL_preamble = null;
        /// <summary>
        /// Folder for compiled HLSL11/PSSL blobs, shared by all shaders. It is set once, and only
        /// after Program.ProjectCacheDir becomes non-null.
        /// </summary>
        public static string ShaderCacheDirName = null;

        /// <summary>
        /// Selects a variant for GetShader. Only the six GLSL ES, GLSL and HLSL9 entries have a
        /// case there; the HLSL11 and PSSL entries, and NumShaderTypes, all return "".
        /// </summary>
        public enum eWhichShader
        {
            GLSLES_Fragment,
            GLSLES_Vertex,
            GLSL_Fragment,
            GLSL_Vertex,
            HLSL9_Pixel,
            HLSL9_Vertex,
            HLSL11_Pixel,
            HLSL11_Vertex,
            PSSL_Pixel,
            PSSL_Vertex,

            NumShaderTypes
        }

        /// <summary>
        /// Base name of SourceFileName. It forms part of every cache file name, for example
        /// "&lt;config&gt;_&lt;base&gt;_vout.shdata".
        /// </summary>
        public string ShaderBaseName;
        /// <summary>
        /// Source paths whose timestamps the cache check compares against. The file constructor
        /// points both at the combined file; the other two point them at the separate .vsh and .fsh
        /// files.
        /// </summary>
        public string VertexFilename;
        public string FragmentFilename;

        /// <summary>
        /// Language the source is written in, not the target's language. PrepareShader compares it
        /// with Program.MachineType.ShaderType.
        /// </summary>
        public eShaderType ShaderType {get;set;}
        /// <summary>
        /// Set to -1 by every constructor except the bare one.
        /// </summary>
        public int CompiledIndex {get;set;}
		public string SourceFileName {get;set;}
		/// <summary>
		/// Combined source text: the vertex part, the marker line, then the fragment part. A text
		/// with no marker serves as both parts.
		/// </summary>
		public string Shader {get;set;}
		public string ShaderPrefix {get;set;} // optional prefix for the shader

        /// <summary>
        /// Set from a split of Shader in the file constructor, or replaced by preprocessed
        /// .vsh/.fsh text in LoadShaders. It stays null until one of these runs.
        /// </summary>
        public string Raw_Vertex_Shader { get; set; }       // these are the raw shaders loaded from the GLSL file
        public string Raw_Fragment_Shader { get; set; }     // these are the raw shaders loaded from the GLSL file

        /// <summary>
        /// These getters rebuild their text on every read, so later changes to the raw parts, the
        /// enabled flags or the preambles show up at once.
        /// </summary>
        public string VertexShader_ES { get { return GetShader(eWhichShader.GLSLES_Vertex); } }
        public string FragmentShader_ES { get { return GetShader(eWhichShader.GLSLES_Fragment); } }
        public string VertexShader { get { return GetShader(eWhichShader.GLSL_Vertex); } }
        public string FragmentShader { get { return GetShader(eWhichShader.GLSL_Fragment); } }
        /// <summary>
        /// The internal setter writes only the backing field. The getter adds the HLSL9 preamble
        /// and returns "" while HLSL9_Enabled is false.
        /// </summary>
        public string HLSL9_VertexShader { get { return GetShader(eWhichShader.HLSL9_Vertex); } internal set { m_HLSL9_VShader = value; } }
        public string HLSL9_PixelShader { get { return GetShader(eWhichShader.HLSL9_Pixel); } internal set { m_HLSL9_PShader = value; } }
        /// <summary>
        /// Compiled blobs, left null when not built for the target. After a failed PSSL compile, a
        /// blob can instead hold the compiler's output text as ASCII bytes.
        /// </summary>
        public byte[] HLSL11_VertexShader { get; set; }
        public byte[] HLSL11_PixelShader { get; set; }
        public byte[] PSSL_VertexShader { get; set; }
        public byte[] PSSL_PixelShader { get; set; }
        /// <summary>
        /// Parsed again on each read from the vertex part of Shader, not from Raw_Vertex_Shader.
        /// After LoadShaders, these two differ only in the newline that follows each part in the
        /// combined text.
        /// </summary>
        public List<string> VSAttributes { get { return GetVSAttributeList(); } }

        // used for searching through shader code for attributes
        private int m_pos = 0;
        /// <summary>
        /// State shared by FindString, WhiteSpace, FindPreviousID and TryAddAttribute.
        /// SetSearchText resets the cursor to 0. The scan helpers move m_pos, so they must run in
        /// order on one text.
        /// </summary>
        string m_SearchText;
        private void SetSearchText(string _txt) { m_pos = 0; m_SearchText = _txt; }
        private int FindString(string _txt)
        {
            int idx = m_pos;
            // Sentinel meaning "not found". It is never a real index, because the loop breaks as
            // soon as a match is recorded.
            int best = 10000000;
            while (idx+_txt.Length < m_SearchText.Length)
            {
                if (m_SearchText[idx] == _txt[0])
                {
                    // The count argument equals the pattern length, so IndexOf only tests a match
                    // starting exactly at idx, not anywhere further on.
                    int best2 = m_SearchText.IndexOf(_txt, idx, _txt.Length);
                    if (best2 >= 0)                                             // found it, so return pos
                    {
                        best = best2;
                        break;
                    }
                    // The first character matched but the rest did not, so step one character and
                    // try again.
                    idx++;
                    continue;
                }
                // Checking two characters ahead needs idx+1 to be in range.
                if (idx < m_SearchText.Length - 2)
                {
                    if (m_SearchText[idx] == '/' && m_SearchText[idx + 1] == '/')       // line comment, ignore everything till the end of the line
                    {
                        // Stops on the newline without consuming it, so a pattern that starts with
                        // "\n", such as "\nattribute", can still match on the next line.
                        while ((idx < m_SearchText.Length) && (m_SearchText[idx] != '\n'))
                            idx++;
                        continue;
                    }
                    if (m_SearchText[idx] == '/' && m_SearchText[idx + 1] == '*')       // block comment, skip to its end
                    {
                        while (idx < m_SearchText.Length - 2)
                        {
                            if (m_SearchText[idx] == '*' && m_SearchText[idx + 1] == '/')
                            {
                                idx += 2;
                                break;
                            }
                            idx++;
                        }
                        continue;
                    }
                }
                idx++;
            }
            // Default result is the no-match state, overwritten below on success.
            m_pos = m_SearchText.Length;
            if (best >= 10000000)
                return -1;
            m_pos = best + _txt.Length;
            return m_pos;
        }
        /// <summary>
        /// Tests only the character at m_pos against space, tab, newline and carriage return. The
        /// callers must keep m_pos inside the text.
        /// </summary>
        private bool WhiteSpace()
        {
            if (m_SearchText[m_pos] == ' ' || m_SearchText[m_pos] == '\t' || m_SearchText[m_pos] == '\n' || m_SearchText[m_pos] == '\r')
                return true;
            return false;
        }
        /// <summary>
        /// Walks back from m_pos over whitespace, then back over the word before it, and returns
        /// that word. m_pos ends on the word's first character. Example: "vec2 uv;" with m_pos on
        /// the final 'v' returns "uv".
        /// </summary>
        private string FindPreviousID()
        {
            // skip backwards through whitespace
            while (WhiteSpace())
                m_pos--;
            int end = m_pos;
            while (!WhiteSpace())
                m_pos--;
            m_pos++;
            return (m_SearchText.Substring(m_pos, end - m_pos + 1));
        }
        /// <summary>
        /// Expects m_pos just past the word "attribute". It finds the next ';', steps back two to
        /// the last character before it, and takes the word ending there. With "attribute vec2
        /// uv[2];" the name added is "uv[2]".
        /// </summary>
        private void TryAddAttribute(List<string> _list)
        {
            FindString(";");                                        // should end in semicolon (allow for arrays after name)
            m_pos -= 2;
            string name = FindPreviousID();                         // then name
            _list.Add(name);
        }
        /// <summary>
        /// Collects the names from every "attribute" declaration that starts a line outside a
        /// comment. The first line is checked on its own, because the loop's pattern needs a
        /// preceding newline.
        /// </summary>
        private List<string> GetAttributeList(string _shader)
        {
            List<string> retlist = new List<string>();
            string tosearch = _shader;
            SetSearchText(tosearch);
            // Compares only the first nine characters. If the text is shorter than that, the
            // comparison cannot be equal.
            if (String.Compare(m_SearchText, 0, "attribute", 0, 9) == 0)
                TryAddAttribute(retlist);  // at start of shader? 
            // A successful FindString returns a position past the ten-character pattern, so it is
            // always positive. -1 ends the loop.
            while (FindString("\nattribute") > 0)
                TryAddAttribute(retlist);
            return retlist;
        }
        private List<string> GetVSAttributeList()
        { 
            return GetAttributeList(GetVertexShader());
        }

        /// <summary>
        /// Reads each preamble file on its own: a file that is missing or unreadable leaves "" for
        /// just that entry. The PSSL files come from a sibling folder of Program.ShaderPreamble,
        /// picked from the machine type name, and are joined with backslashes rather than
        /// Path.Combine.
        /// </summary>
        private static void LoadShaderPreambles()
        {
            string platformPrefix = "\\..\\PS4";
            if (Program.MachineType.Name.Contains("PS5"))
                platformPrefix = "\\..\\PS5";

            // Every branch below assigns non-null, so this single check makes all eleven reads
            // happen once per process.
            if (VShaderPreamble == null)
            {
                try
                {
                    VShaderPreamble = File.ReadAllText(Path.Combine(Program.ShaderPreamble, "Shaders", "VShaderCommon.shader"));
                }
                catch (Exception)
                {
                    VShaderPreamble = "";
                }
                try
                {
                    FShaderPreamble = File.ReadAllText(Path.Combine(Program.ShaderPreamble, "Shaders", "FShaderCommon.shader"));
                }
                catch (Exception)
                {
                    FShaderPreamble = "";
                }
                try
                {
                    VShaderPreamble_GLSL    = File.ReadAllText(Path.Combine(Program.ShaderPreamble, "Shaders", "GLSL_VShaderCommon.shader"));
                }
                catch (Exception)
                {
                    VShaderPreamble_GLSL = "";
                }
                try
                {
                    FShaderPreamble_GLSL    = File.ReadAllText(Path.Combine(Program.ShaderPreamble, "Shaders", "GLSL_FShaderCommon.shader"));
                }
                catch (Exception)
                {
                    FShaderPreamble_GLSL = "";
                }
                try
                {
                    VShaderPreamble_HLSL9   = File.ReadAllText(Path.Combine(Program.ShaderPreamble, "Shaders", "HLSL9_VShaderCommon.shader"));
                }
                catch (Exception)
                {
                    VShaderPreamble_HLSL9 = "";
                }
                try
                {
                    PShaderPreamble_HLSL9   = File.ReadAllText(Path.Combine(Program.ShaderPreamble, "Shaders", "HLSL9_PShaderCommon.shader"));
                }
                catch (Exception)
                {
                    PShaderPreamble_HLSL9 = "";
                }
                try
                {
                    VShaderPreamble_HLSL11    = File.ReadAllText(Path.Combine(Program.ShaderPreamble, "Shaders", "HLSL11_VShaderCommon.shader"));
                }
                catch (Exception)
                {
                    VShaderPreamble_HLSL11 = "";
                }
                try
                {
                    PShaderPreamble_HLSL11    = File.ReadAllText(Path.Combine(Program.ShaderPreamble, "Shaders", "HLSL11_PShaderCommon.shader"));
                }
                catch (Exception)
                {
                    PShaderPreamble_HLSL11 = "";
                }
                try
                {
                    VShaderPreamble_PSSL    = File.ReadAllText(Program.ShaderPreamble + platformPrefix + "\\PSSL_VShaderCommon.shader");
                }
                catch (Exception)
                {
                    VShaderPreamble_PSSL = "";
                }
                try
                {
                    PShaderPreamble_PSSL    = File.ReadAllText(Program.ShaderPreamble + platformPrefix + "\\PSSL_PShaderCommon.shader");
                }
                catch (Exception)
                {
                    PShaderPreamble_PSSL = "";
                }
                try
                {
                    HLSLtoPSSL_preamble = File.ReadAllText(Program.ShaderPreamble + platformPrefix + "\\HLSL_to_PSSL.h");
                }
                catch (Exception)
                {
                    HLSLtoPSSL_preamble = "";
                }
            }

            // If Program.ProjectCacheDir is still null, the name stays null and this block runs
            // again on the next call.
            if (ShaderCacheDirName == null)
            {
                if (Program.ProjectCacheDir != null)
                {
                    ShaderCacheDirName = Path.Combine(Program.ProjectCacheDir, "Shader");

                    // make sub dirs for exotic shader types
                    switch (Program.MachineType.ShaderType)
                    {
                        case eShaderType.HLSL11:
                            ShaderCacheDirName = Path.Combine(ShaderCacheDirName, "HLSL11");
                            break;
                        case eShaderType.PSSL:
                            ShaderCacheDirName = Path.Combine(ShaderCacheDirName, "PSSL");
                            break;
                    }
                    // CreateDirectory does nothing when the folder already exists, so running it
                    // again is harmless.
                    Directory.CreateDirectory(ShaderCacheDirName);
                }
            }
        }

        /// <summary>
        /// Resource name. It is used to build the shaders/&lt;name&gt;/&lt;name&gt;.fsh and .vsh
        /// paths here and in UpdateShaderFiles.
        /// </summary>
        public string name = "";

        private string m_HLSL9_VShader =  null;
        private string m_HLSL9_PShader =  null;
        /// <summary>
        /// Gates for GetShader, all true by default. PrepareShader clears the ones that do not
        /// apply to the source type; a bare or export-mode object keeps them all true.
        /// </summary>
        private bool HLSL9_Enabled = true;
        private bool GLSLES_Enabled = true;
        private bool GLSL_Enabled = true;


        /// <summary>
        /// Builds from one combined file. The file is read whole, split into raw parts and prepared
        /// straight away. Any _type string not listed, such as "HLSL", leaves the GLSLES default in
        /// place.
        /// </summary>
        public GMShader(GMAssets _a, string _ShaderFileName, string _type)
        {
            ShaderType = eShaderType.GLSLES;	// default
            switch (_type)
            {
                case "CG":            ShaderType = eShaderType.CG; break;      // dx9 with cg
                case "CG_PS3":        ShaderType = eShaderType.CG_PS3; break;          // dx9 with cg and PS3 extras
                case "GLSLES":          ShaderType = eShaderType.GLSLES; break;
                case "GLSL":            ShaderType = eShaderType.GLSL; break;
                case "HLSL9":            ShaderType = eShaderType.HLSL9; break;
                case "HLSL11":            ShaderType = eShaderType.HLSL11; break;
                case "PSSL":        ShaderType = eShaderType.PSSL; break;
                default:
                    break;
            }
            CompiledIndex = -1;
            SourceFileName = _ShaderFileName;
            // Not guarded, so a missing file throws out of the constructor.
            Shader = System.IO.File.ReadAllText(_ShaderFileName);
            VertexFilename = SourceFileName;
            FragmentFilename = SourceFileName;
            ShaderBaseName = Path.GetFileNameWithoutExtension(SourceFileName);

            // Must run after Shader is set, because both split helpers read it.
            Raw_Vertex_Shader = GetVertexShader();
            Raw_Fragment_Shader = GetFragmentShader();

            PrepareShader();
        }

        /// <summary>
        /// Maps the resource's enum onto this assembly's one. Any value not listed falls back to
        /// GLSL.
        /// </summary>
        private eShaderType GetShaderTypeFromResource(SolbeTec.Resources.GMShader _shader)
        {
            switch (_shader.type)
            {
                case SolbeTec.Resources.eShaderType.GLSLES: return eShaderType.GLSLES;
                case SolbeTec.Resources.eShaderType.GLSL: return eShaderType.GLSL;
                case SolbeTec.Resources.eShaderType.HLSL11: return eShaderType.HLSL11;
                case SolbeTec.Resources.eShaderType.PSSL: return eShaderType.PSSL;
            }
            return eShaderType.GLSL;
        }

        /// <summary>
        /// Builds from a project resource reference but only works out paths. Shader and the raw
        /// parts stay null until LoadShaders reads the .vsh/.fsh files, so until then the split
        /// helpers return "".
        /// </summary>
        public GMShader(GMAssets _a, IdReference _id)
        {
            IdRef = _id;
            SolbeTec.Resources.GMShader shader = _id.resource as SolbeTec.Resources.GMShader;
            name = shader.name;

            ShaderType = GetShaderTypeFromResource(shader);
            CompiledIndex = -1;
            // Temp-directory file into which LoadShaders writes the combined text. The external
            // compilers read this file, not the separate sources.
            SourceFileName = System.IO.Path.Combine(Program.TempBaseDir, Path.ChangeExtension(shader.name, ".shader"));

            ShaderBaseName = Path.GetFileNameWithoutExtension(SourceFileName);
            // Builds <project dir>/shaders/<name> and then passes it through _a.PrependDir. For
            // example, project dir P and name "wave" give P/shaders/wave/wave.fsh and wave.vsh.
            ShaderPrefix = Path.Combine(Path.GetDirectoryName(ProjectInfo.GetProjectPath(shader.project)), "shaders");
            ShaderPrefix = Path.Combine(ShaderPrefix, name);
            ShaderPrefix = _a.PrependDir(ShaderPrefix);
            string fragfilename = Path.Combine(ShaderPrefix, name + ".fsh");    // .fsh for GLSL  .hlsl for DX for FragmentFilename
            string vertfilename = Path.Combine(ShaderPrefix, name + ".vsh");    // .fsh for GLSL  .hlsl for DX for VertFilename
            FragmentFilename = fragfilename;
            VertexFilename = vertfilename;
        }


        /// <summary>
        /// Builds from a parsed dictionary. "id", "name" and "type" must be present, and "type" is
        /// converted to an integer and cast straight to eShaderType. Like the reference
        /// constructor, it only sets paths.
        /// </summary>
        public GMShader(GMAssets _a, string _filename, Dictionary<string, Object> _shader)
        {
            GUID = new System.Guid((string)_shader["id"]);
            name = (string)_shader["name"];

            ShaderType = (eShaderType) Convert.ToInt32(_shader["type"]);
            CompiledIndex = -1;
            // The temp file name comes from _filename's base name, not from the "name" entry.
            SourceFileName = Path.Combine(Program.TempBaseDir, Path.ChangeExtension(Path.GetFileNameWithoutExtension(_filename), ".shader"));

            ShaderBaseName = Path.GetFileNameWithoutExtension(SourceFileName);
            ShaderPrefix = Path.Combine(_a.GetProjectPath(_filename), "shaders");
            ShaderPrefix = Path.Combine(ShaderPrefix, name);
            ShaderPrefix = _a.PrependDir(ShaderPrefix);
            string fragfilename = Path.Combine(ShaderPrefix, name + ".fsh");    // .fsh for GLSL  .hlsl for DX for FragmentFilename
            string vertfilename = Path.Combine(ShaderPrefix, name + ".vsh");    // .fsh for GLSL  .hlsl for DX for VertFilename
            FragmentFilename = fragfilename;
            VertexFilename = vertfilename;
        }

        /// <summary>
        /// Loads from the current FragmentFilename and VertexFilename, which UpdateShaderFiles may
        /// already have replaced.
        /// </summary>
        public void LoadShaders()
        {
            LoadShaders(FragmentFilename, VertexFilename);
        }

        /// <summary>
        /// If a file is missing, the previous raw text stays. String concatenation treats a null
        /// part as empty, so a shader with neither file still gets a combined file that holds only
        /// the marker. Writing SourceFileName before PrepareShader matters, because the compile
        /// steps read that file.
        /// </summary>
        private void LoadShaders(string fragmentShaderFilename, string vertexShaderFilename)
        {
            if (File.Exists(fragmentShaderFilename))
            {
                string[] lines = File.ReadAllLines(fragmentShaderFilename);
                Raw_Fragment_Shader = PreProcess(lines);
            }
            if (File.Exists(vertexShaderFilename))
            {
                string[] lines = File.ReadAllLines(vertexShaderFilename);
                Raw_Vertex_Shader = PreProcess(lines);
            }
            // Combined layout: vertex text, newline, marker, newline, fragment text, newline. The
            // fragment part taken back out of it therefore starts with the newline that follows
            // the marker.
            Shader = Raw_Vertex_Shader + Environment.NewLine + split_marker + Environment.NewLine + Raw_Fragment_Shader + Environment.NewLine;
            File.WriteAllText(SourceFileName, Shader);

            PrepareShader();
        }

        /// <summary>
        /// Tests whether _matchStr appears at _pos. It returns false rather than throwing when the
        /// match would run past the end of _text.
        /// </summary>
        private bool MatchStringAt(string _text, int _pos, string _matchStr)
        {
            for (int i = 0; i < _matchStr.Length; i++)
            {
                int _head = _pos + i;
                if (_head >= _text.Length)
                    return false;
                if (_text[_head] != _matchStr[i])
                    return false;
            }
            return true;
        }
        private string PreProcess(IEnumerable<string> _lines)
        {
            StringBuilder _sb = new StringBuilder();
            bool closeComment = false;
            foreach (var _line in _lines)
            {
                string _processed = _line;
                for (int i = 0; i < _processed.Length; i++)
                {
                    if (closeComment)
                    {
                        int _close = _processed.IndexOf("*/", i);
                        if (_close < 0) break;
                        closeComment = false;
                        i = _close + 1;
                    }
                    else
                    {
                        // Reading _line rather than _processed is fine, because _processed only
                        // changes just before the loop breaks.
                        if (MatchStringAt(_line, i, "//")) break;
                        if (MatchStringAt(_line, i, "/*")) { closeComment = true; ++i; }
                        else if (MatchStringAt(_line, i, "#region") || MatchStringAt(_line, i, "#endregion"))
                        {
                            _processed = _processed.Substring(0, i);
                            break;
                        }
                    }
                }
                _sb.AppendLine(_processed);
            }
            return _sb.ToString();
        }

        /// <summary>
        /// Each config file whose name matches the default .fsh or .vsh name replaces that source.
        /// Its path is rebuilt under _baseDir, and the file must exist or NotSupportedException is
        /// thrown. Example: P/shaders/wave/wave.fsh with project path P and base B becomes
        /// B/shaders/wave/wave.fsh. If no name matches, the defaults are loaded.
        /// </summary>
        public void UpdateShaderFiles(GMAssets _a, string _baseDir, List<string> _configFiles)
        {
            string fragfilename = Path.Combine(ShaderPrefix, name + ".fsh");    // .fsh for GLSL  .hlsl for DX for FragmentFilename
            string vertfilename = Path.Combine(ShaderPrefix, name + ".vsh");    // .fsh for GLSL  .hlsl for DX for VertFilename

            foreach (string _filename in _configFiles)
            {
                if (Path.GetFileName(_filename).Equals(Path.GetFileName(fragfilename)))
                {
                    string gdir = _a.GetProjectPath(fragfilename);
                    // Replace swaps every occurrence of the project path text, not only a leading
                    // one.
                    fragfilename = fragfilename.Replace(gdir, _baseDir);
                    // Path.Combine returns _filename unchanged when _filename is rooted, so an
                    // absolute config path is used as given.
                    fragfilename = Path.Combine(Path.GetDirectoryName(fragfilename), _filename);
                    if (File.Exists(fragfilename))
                        FragmentFilename = fragfilename;
                    else
                    {
                        throw new NotSupportedException("Config replacement script '" + fragfilename + "' must exist");
                    }
                }
                else if (Path.GetFileName(_filename).Equals(Path.GetFileName(vertfilename)))
                {
                    string gdir = _a.GetProjectPath(vertfilename);
                    vertfilename = vertfilename.Replace(gdir, _baseDir);
                    vertfilename = Path.Combine(Path.GetDirectoryName(vertfilename), _filename);
                    if (File.Exists(vertfilename))
                        VertexFilename = vertfilename;
                    else
                    {
                        throw new NotSupportedException("Config replacement script '" + vertfilename + "' must exist");
                    }
                }
            }

            // Passes the local paths. When replaced, they equal the updated properties; otherwise
            // they are the defaults under ShaderPrefix.
            LoadShaders(fragfilename, vertfilename);
        }

        /// <summary>
        /// Does nothing in export mode, so compile steps and flag changes only happen in a normal
        /// build. It needs SourceFileName written and the raw parts set, and the preambles and
        /// cache directory must be loaded before any compile step runs.
        /// </summary>
        private void PrepareShader()
        {
            if ((Program.ExportMode == true))
                return;

            LoadShaderPreambles();

            switch (ShaderType)
            {
                // GLSL ES source is converted only into the one backend the target uses; the other
                // backend outputs are cleared. A GLSL ES target also disables the desktop GLSL
                // variant. GLSLES_Enabled keeps its value here.
                case eShaderType.GLSLES:
                    {
                        if (Program.MachineType.ShaderType == eShaderType.HLSL9)
                            CompileHLSLfromGLSLES();
                        else
                        {
                            // These go through the internal setters, which clear the backing
                            // fields that GetShader would otherwise return.
                            HLSL9_VertexShader = "";
                            HLSL9_PixelShader = "";
                        }

                        if (Program.MachineType.ShaderType == eShaderType.HLSL11)
                            CompileHLSL11fromGLSLES();
                        else
                        {
                            HLSL11_VertexShader = null;
                            HLSL11_PixelShader = null;
                        }

                        if (Program.MachineType.ShaderType == eShaderType.PSSL)
                            CompilePSSLfromGLSLES();
                        else
                        {
                            PSSL_VertexShader = null;
                            PSSL_PixelShader = null;
                        }

                        if (Program.MachineType.ShaderType == eShaderType.GLSLES)
                            GLSL_Enabled = false;

                        break;
                    }
                // HLSL9 source needs no conversion: the raw parts become the HLSL9 text, and only
                // the HLSL9 getters stay enabled.
                case eShaderType.HLSL9:
                    {
                        m_HLSL9_VShader = Raw_Vertex_Shader;
                        m_HLSL9_PShader = Raw_Fragment_Shader;
                        HLSL9_Enabled = true;
                        GLSLES_Enabled = false;
                        GLSL_Enabled = false;
                        break;
                    }
                case eShaderType.HLSL11:
                    {
                        // Compiled only for the listed machine names. && binds tighter than ||, so
                        // Program.ZeusProject gates only the last two names. Any other target gets
                        // null blobs.
                        if ((Program.MachineType.Name == "Windows 8 Native") || 
                            (Program.MachineType.Name == "Windows 8 LLVM") ||
                            (Program.MachineType.Name == "Windows UAP") ||
                            (Program.MachineType.Name == "Windows UAP LLVM") ||
                            (Program.MachineType.Name == "Windows Phone 8") ||
                            (Program.MachineType.Name == "Windows Phone 8 LLVM") ||
                            (Program.MachineType.Name == "XBox One") ||
                            (Program.MachineType.Name == "XBox One LLVM") ||
                            (Program.MachineType.Name == "Xbox Series XS") ||
                            (Program.MachineType.Name == "Xbox Series XS LLVM") ||
                            Program.ZeusProject == true && (Program.MachineType.Name == "Windows" ||
                                                            Program.MachineType.Name == "Windows LLVM"))
                            CompileHLSL11();
                        else
                        {
                            HLSL11_VertexShader = null;
                            HLSL11_PixelShader = null;
                        }
                        HLSL9_Enabled = false;
                        GLSLES_Enabled = false;
                        GLSL_Enabled = false;
                        break;
                    }
                // GLSL source is only exposed through the desktop GLSL getters, with no compile
                // step.
                case eShaderType.GLSL:
                    {
                        HLSL9_Enabled = false;
                        GLSLES_Enabled = false;
                        GLSL_Enabled = true;
                        break;
                    }
                case eShaderType.PSSL:
                    {
                        // Compiled only when the machine name equals one of these two exact
                        // strings. Any other name leaves both blobs null.
                        if (Program.MachineType.Name == "PS4" || Program.MachineType.Name == "PS4 LLVM")
                            CompilePSSL();
                        else
                        {
                            PSSL_VertexShader = null;
                            PSSL_PixelShader = null;
                        }
                        HLSL9_Enabled = false;
                        GLSLES_Enabled = false;
                        GLSL_Enabled = false;
                        break;
                    }
            }
        }

        /// <summary>
        /// Sets only Shader. No paths, type or preparation, the enabled flags stay true, and the
        /// raw parts stay null until something sets them.
        /// </summary>
        public GMShader(
            string _s
            )
        {
            Shader = _s;
        }

        /// <summary>
        /// Builds text for the chosen variant, or "" when its flag is off. GLSL layout is setup
        /// text + shared preamble + define line + newline + raw part. HLSL9 layout is its preamble
        /// + the stored HLSL9 text. A preamble that has not been loaded is null and adds nothing to
        /// the result.
        /// </summary>
        public string GetShader(eWhichShader _which)
        {
            switch (_which)
            {
                case eWhichShader.GLSLES_Fragment: return GLSLES_Enabled ? Setup_GLSL_ES_Fragment + FShaderPreamble + GLSLES_define + "\n" + Raw_Fragment_Shader : "";
                case eWhichShader.GLSLES_Vertex: return GLSLES_Enabled ? Setup_GLSL_ES_Vertex + VShaderPreamble + GLSLES_define + "\n" + Raw_Vertex_Shader : "";
                case eWhichShader.GLSL_Fragment: return GLSL_Enabled ? Setup_GLSL_Fragment + FShaderPreamble + GLSL_define + "\n" + Raw_Fragment_Shader : "";
                case eWhichShader.GLSL_Vertex: return GLSL_Enabled ? Setup_GLSL_Vertex + VShaderPreamble + GLSL_define + "\n" + Raw_Vertex_Shader : "";
                case eWhichShader.HLSL9_Pixel: return HLSL9_Enabled ? PShaderPreamble_HLSL9 + m_HLSL9_PShader : "";
                case eWhichShader.HLSL9_Vertex: return HLSL9_Enabled ? VShaderPreamble_HLSL9 + m_HLSL9_VShader : "";
                default: return "";
            }
        }

        /// <summary>
        /// Returns the text before the first marker. With no marker, the whole text is returned; a
        /// null or empty Shader gives "".
        /// </summary>
        public string GetVertexShader()
        {
            if (Shader != null && Shader != "")
            {
                int split_idx = Shader.IndexOf(split_marker);
                if (split_idx < 0) return Shader;
                else return Shader.Substring(0, split_idx);
            }
            return "";
        }

        /// <summary>
        /// Returns the text after the first marker. With no marker, the whole text is returned, so
        /// a single-part source feeds both stages.
        /// </summary>
        public string GetFragmentShader()
        {
            if (Shader != null && Shader != "")
            {
                int split_idx = Shader.IndexOf(split_marker);
                if (split_idx < 0) return Shader;
                else return Shader.Substring(split_idx + split_marker.Length);
            }
            return "";
        }



        /// <summary>
        /// Runs the converter on the combined SourceFileName and expects vout.shader and
        /// fout.shader in the temp folder. The old outputs are deleted first so that stale files
        /// from another shader are never read. File.Delete does not throw when a file is simply
        /// absent.
        /// </summary>
        public void CompileHLSLfromGLSLES()
        {
            string tempdir = Program.TempBaseDir;
            if (tempdir == null || tempdir == "") tempdir=".";

            System.IO.File.Delete(Path.Combine(tempdir, "vout.shader"));
            System.IO.File.Delete(Path.Combine(tempdir, "fout.shader"));

            string exe = Path.Combine(Program.ShaderPreamble, "Shaders", "HLSLCompiler.exe");
            string cmd = "-shader \"" + SourceFileName + "\" -name \"Shader_" + Path.GetFileNameWithoutExtension(SourceFileName) +
                    "\" -out \"" + tempdir + "\" -preamble \"" + Path.Combine(Program.ShaderPreamble, "Shaders") + 
                        "\" -typedefine \"" + HLSL9_define + "\"";
            // A nonzero exit clears both texts and sets Program.ExitCode to 1, but lets the build
            // go on.
            int res = ExecuteCMD(exe, cmd);
            if (res != 0)
            {
                HLSL9_VertexShader = "";
                HLSL9_PixelShader = "";
                Program.ExitCode = 1;
                return;
            }
            // A stage whose output file cannot be read ends up as "", independently of the other
            // stage.
            try
            {
                HLSL9_VertexShader = System.IO.File.ReadAllText(Path.Combine(tempdir, "vout.shader"));
            }
            catch (Exception)
            {
                HLSL9_VertexShader = "";
            }
            try
            {
                HLSL9_PixelShader = System.IO.File.ReadAllText(Path.Combine(tempdir, "fout.shader"));
            }
            catch (Exception)
            {
                HLSL9_PixelShader = "";
            }
            // Removes the fixed-name outputs so that the next shader's conversion starts clean.
            System.IO.File.Delete(Path.Combine(tempdir, "vout.shader"));
            System.IO.File.Delete(Path.Combine(tempdir, "fout.shader"));
        }

        /// <summary>
        /// Uses the cached blobs when Program.CacheAllows accepts both against their source files
        /// and both files can be read. Otherwise it converts in two stages: the converter writes
        /// HLSL text to the temp folder, then a parser executable compiles each stage into the
        /// cache paths. Example: config "Default" and base "wave" give Default_wave_vout.shdata.
        /// </summary>
        public void CompileHLSL11fromGLSLES()
        {
            string _vout = Path.Combine(ShaderCacheDirName, string.Format("{0}_{1}_vout.shdata",Program.Config, ShaderBaseName));
            string _fout = Path.Combine(ShaderCacheDirName, string.Format("{0}_{1}_fout.shdata", Program.Config, ShaderBaseName));
            if (Program.CacheAllows(Program.IgnoreCache, _vout, VertexFilename) && Program.CacheAllows(Program.IgnoreCache, _fout, FragmentFilename))
            {
                // valid cache files
                try
                {
                    HLSL11_VertexShader = System.IO.File.ReadAllBytes(_vout);
                }
                catch (Exception)
                {
                    HLSL11_VertexShader = null;
                }
                try
                {
                    HLSL11_PixelShader = System.IO.File.ReadAllBytes(_fout);
                }
                catch (Exception)
                {
                    HLSL11_PixelShader = null;
                }
                // A cache hit for only one stage falls through to a full rebuild of both.
                if (HLSL11_VertexShader != null && HLSL11_PixelShader != null)
                    return;
            }

            string tempdir = Program.TempBaseDir;
            if (tempdir == null || tempdir == "") tempdir=".";

            System.IO.File.Delete(Path.Combine(tempdir, "vout.shader"));
            System.IO.File.Delete(Path.Combine(tempdir, "fout.shader"));

            string exe = Path.Combine(Program.ShaderPreamble, "Shaders", "HLSLCompiler.exe");
            string cmd = "-hlsl11 -shader \"" + SourceFileName + "\" -name \"Shader_" + Path.GetFileNameWithoutExtension(SourceFileName) +
                "\" -out \"" + tempdir + "\" -preamble \"" + Path.Combine(Program.ShaderPreamble, "Shaders" ) + 
                    "\" -typedefine \"" + HLSL11_define + "\"";
            int res = ExecuteCMD(exe, cmd);

            // A failed conversion sets Program.ExitCode to 1 and leaves the blob properties as
            // they are.
            if (res != 0) {
                Program.ExitCode = 1;
                return;
            }

            string dxexe = Path.Combine(Program.ShaderPreamble, "Shaders", "D3D11ShaderParser.exe");
            string cmdextra = "";

            // For these two machine names, a different parser is used and it is given a compiler
            // DLL path. The base folder comes from the options ini file, with a built-in default.
            if (Program.MachineType.Name == "Xbox Series XS" || Program.MachineType.Name == "Xbox Series XS LLVM") {
                dxexe = Path.Combine(Program.ShaderPreamble, "Shaders", "D3D12ShaderParser.exe");
                var f = Program.OptionsIniFile;
                var s = f.GetValue("XboxSeriesXSBuild", "GDKDir", "C:/Program Files (x86)/Microsoft GDK/210202");
                // Quotes are removed so that the path can be wrapped in quotes once when added to
                // the command line.
                s = s.Replace("\"", "");
                cmdextra += "-compilerdll \"" + Path.Combine(s, "GXDK", "bin", "Scarlett", "dxcompiler_xs.dll") + "\" ";
            }

            {
                // Vertex pass first. It compiles the temp vout.shader straight into the cache path
                // _vout.
                var profile = "vs_auto";
                var extra = (Program.Verbose ? "-verbose " : "") + cmdextra;
                cmd = extra + "-quiet -profile " + profile + " -shader \"" + Path.Combine(tempdir, "vout.shader") + "\" -out \"" + _vout + "\" -name \"Shader_" + Path.GetFileNameWithoutExtension(SourceFileName) + "\"";
                res = ExecuteCMD(dxexe, cmd);
                // On vertex failure, the vertex blob takes whatever _vout holds, or null, the
                // pixel blob is null, and the temp files are removed. The pixel pass never runs.
                if (res != 0)
                {
                    try
                    {
                        HLSL11_VertexShader = System.IO.File.ReadAllBytes(_vout);
                    }
                    catch (Exception)
                    {
                        HLSL11_VertexShader = null;
                    }
                    HLSL11_PixelShader = null;
                    System.IO.File.Delete(Path.Combine(tempdir, "vout.shdata"));
                    System.IO.File.Delete(Path.Combine(tempdir, "fout.shdata"));
                    System.IO.File.Delete(Path.Combine(tempdir, "vout.shader"));
                    System.IO.File.Delete(Path.Combine(tempdir, "fout.shader"));
                    return;
                }
                // Pixel pass. It runs only after the vertex pass returns exit code 0.
                profile = "ps_auto";
                extra = (Program.Verbose ? "-verbose " : "") + cmdextra;
                cmd = extra + "-quiet -profile " + profile + " -shader \"" + Path.Combine(tempdir, "fout.shader") + "\" -out \"" + _fout + "\" -name \"Shader_" + Path.GetFileNameWithoutExtension(SourceFileName) + "\"";
                res = ExecuteCMD(dxexe, cmd);
                // On pixel failure, the vertex blob is cleared and the pixel blob takes whatever
                // _fout holds, or null.
                if (res != 0)
                {
                    HLSL11_VertexShader = null;
                    try
                    {
                        HLSL11_PixelShader = System.IO.File.ReadAllBytes(_fout);
                    }
                    catch (Exception)
                    {
                        HLSL11_PixelShader = null;
                    }
                    System.IO.File.Delete(Path.Combine(tempdir, "vout.shdata"));
                    System.IO.File.Delete(Path.Combine(tempdir, "fout.shdata"));
                    System.IO.File.Delete(Path.Combine(tempdir, "vout.shader"));
                    System.IO.File.Delete(Path.Combine(tempdir, "fout.shader"));
                    return;
                }
                // On success, both blobs are read back from the cache paths. These files then act
                // as the cache on the next run.
                try
                {
                    HLSL11_VertexShader = System.IO.File.ReadAllBytes(_vout);
                }
                catch (Exception)
                {
                    HLSL11_VertexShader = null;
                }
                try
                {
                    HLSL11_PixelShader = System.IO.File.ReadAllBytes(_fout);
                }
                catch (Exception)
                {
                    HLSL11_PixelShader = null;
                }
                System.IO.File.Delete(Path.Combine(tempdir, "vout.shader"));
                System.IO.File.Delete(Path.Combine(tempdir, "fout.shader"));
            }
        }

        /// <summary>
        /// For source already written in HLSL. It has the same cache check, then one parser run
        /// with -combinedshader builds both stages from SourceFileName. The exit code is not
        /// checked, so the outcome depends only on whether each output file can be read; one that
        /// cannot gives null.
        /// </summary>
        public void CompileHLSL11()
        {

            string _vout = Path.Combine(ShaderCacheDirName, string.Format("{0}_{1}_vout.shdata", Program.Config, ShaderBaseName));
            string _fout = Path.Combine(ShaderCacheDirName, string.Format("{0}_{1}_fout.shdata", Program.Config, ShaderBaseName));
            if (Program.CacheAllows(Program.IgnoreCache, _vout, VertexFilename) && Program.CacheAllows(Program.IgnoreCache, _fout, FragmentFilename))
            {
                // valid cache files
                try
                {
                    HLSL11_VertexShader = System.IO.File.ReadAllBytes(_vout);
                }
                catch (Exception)
                {
                    HLSL11_VertexShader = null;
                }
                try
                {
                    HLSL11_PixelShader = System.IO.File.ReadAllBytes(_fout);
                }
                catch (Exception)
                {
                    HLSL11_PixelShader = null;
                }
                if (HLSL11_VertexShader != null && HLSL11_PixelShader != null)
                    return;
            }

            string tempdir = Program.TempBaseDir;
            if (tempdir == null || tempdir == "") tempdir=".";

            string dxexe = Path.Combine(Program.ShaderPreamble, "Shaders", "D3D11ShaderParser.exe");
            string cmdextra = "";

            if (Program.MachineType.Name == "Xbox Series XS" || Program.MachineType.Name == "Xbox Series XS LLVM") {
                dxexe = Path.Combine(Program.ShaderPreamble, "Shaders", "D3D12ShaderParser.exe");
                var f = Program.OptionsIniFile;
                var s = f.GetValue("XboxSeriesXSBuild", "GDKDir", "C:/Program Files (x86)/Microsoft GDK/210202");
                s = s.Replace("\"", "");
                cmdextra += "-compilerdll \"" + Path.Combine(s, "GXDK", "bin", "Scarlett", "dxcompiler_xs.dll") + "\" ";
            }

            var vprofile = "vs_auto";
            var pprofile = "ps_auto";
            var extra = cmdextra;
            var cmd = extra + "-quiet -combinedshader -profilev " + vprofile + " -profilep " + pprofile + " -preamble \"" + Path.Combine(Program.ShaderPreamble, "Shaders") + "\" -shader \"" + SourceFileName + "\" -outv \"" + _vout + "\" -outp \"" + _fout + "\" -name \"Shader_" + Path.GetFileNameWithoutExtension(SourceFileName) + "\"";
            ExecuteCMD(dxexe, cmd);
            try
            {
                HLSL11_VertexShader = System.IO.File.ReadAllBytes(_vout);
            }
            catch (Exception)
            {
                HLSL11_VertexShader = null;
            }
            try
            {
                HLSL11_PixelShader = System.IO.File.ReadAllBytes(_fout);
            }
            catch (Exception)
            {
                HLSL11_PixelShader = null;
            }
        }

        /// <summary>
        /// For source already written in PSSL. It has the same cache check, then writes the PSSL
        /// preamble plus each raw part to temp .pssl files and compiles each stage with the SDK
        /// compiler. On failure, the failing stage's blob holds the compiler's output text and the
        /// other blob is null.
        /// </summary>
        public void CompilePSSL()
        {
            string _vout = Path.Combine(ShaderCacheDirName, string.Format("{0}_{1}_vout.shdata", Program.Config, ShaderBaseName));
            string _fout = Path.Combine(ShaderCacheDirName, string.Format("{0}_{1}_fout.shdata", Program.Config, ShaderBaseName));
            if (Program.CacheAllows(Program.IgnoreCache, _vout, VertexFilename) && Program.CacheAllows(Program.IgnoreCache, _fout, FragmentFilename))
            {
                // valid cache files
                try
                {
                    PSSL_VertexShader = System.IO.File.ReadAllBytes(_vout);
                }
                catch (Exception)
                {
                    PSSL_VertexShader = null;
                }
                try
                {
                    PSSL_PixelShader = System.IO.File.ReadAllBytes(_fout);
                }
                catch (Exception)
                {
                    PSSL_PixelShader = null;
                }
                if (PSSL_VertexShader != null && PSSL_PixelShader != null)
                    return;
            }

            string tempdir = Program.TempBaseDir;
            if (tempdir == null || tempdir == "") tempdir=".";

            // Clears any leftover temp sources before writing, so the compiler never sees another
            // shader's text.
            System.IO.File.Delete(Path.Combine(tempdir, "vtempshad.pssl"));
            System.IO.File.Delete(Path.Combine(tempdir, "ptempshad.pssl"));

            System.IO.File.WriteAllText(Path.Combine(tempdir, "vtempshad.pssl"), VShaderPreamble_PSSL + Raw_Vertex_Shader);
            System.IO.File.WriteAllText(Path.Combine(tempdir, "ptempshad.pssl"), PShaderPreamble_PSSL + Raw_Fragment_Shader);

            // The compiler path and the profile names below both depend on whether the machine
            // name contains the second platform's name.
            string exe = Path.Combine(Program.PS4SDKDir, "host_tools", "bin", "orbis-wave-psslc.exe");
            if (Program.MachineType.Name.Contains("PS5"))
                exe = Program.PS5SDKDir + "\\host_tools\\bin\\prospero-wave-psslc.exe";
            string cmdv = "-profile sce_vs_vs_orbis -o \"" + _vout + "\" \"" + Path.Combine(tempdir, "vtempshad.pssl") + "\"";
            string cmdp = "-profile sce_ps_orbis -o \"" + _fout + "\" \"" + Path.Combine(tempdir, "ptempshad.pssl") + "\"";
            if (Program.MachineType.Name.Contains("PS5"))
            {
                cmdv = "-profile sce_vs_vs_prospero -o \"" + _vout + "\" \"" + tempdir + "\\vtempshad.pssl\"";
                cmdp = "-profile sce_ps_prospero -o \"" + _fout + "\" \"" + tempdir + "\\ptempshad.pssl\"";
            }

            string result;
            // Vertex compiles first; the pixel stage is attempted only after it succeeds.
            var res = ExecuteCMDWithResult(exe, cmdv, out result);
            if (res != 0)
            {
                try
                {
                    // The captured output becomes ASCII bytes, with any non-ASCII characters
                    // turned into '?'. A caller sees a non-null blob even though compilation
                    // failed.
                    PSSL_VertexShader = System.Text.Encoding.ASCII.GetBytes(result);
                }
                catch (Exception)
                {
                    PSSL_VertexShader = null;
                }
                PSSL_PixelShader = null;
                return;
            }
            try
            {
                PSSL_VertexShader = System.IO.File.ReadAllBytes(_vout);
            }
            catch (Exception)
            {
                PSSL_VertexShader = null;
            }

            // The pixel compile has the same rule: on failure, its blob gets the compiler output
            // and the vertex blob is cleared.
            res = ExecuteCMDWithResult(exe, cmdp, out result);
            if (res != 0)
            {
                try
                {
                    PSSL_PixelShader = System.Text.Encoding.ASCII.GetBytes(result);
                }
                catch (Exception)
                {
                    PSSL_PixelShader = null;
                }
                PSSL_VertexShader = null;
                System.IO.File.Delete(Path.Combine(tempdir, "vtempshad.pssl"));
                System.IO.File.Delete(Path.Combine(tempdir, "ptempshad.pssl"));
                return;
            }
            try
            {
                PSSL_PixelShader = System.IO.File.ReadAllBytes(_fout);
            }
            catch (Exception)
            {
                PSSL_PixelShader = null;
            }
            System.IO.File.Delete(Path.Combine(tempdir, "vtempshad.pssl"));
            System.IO.File.Delete(Path.Combine(tempdir, "ptempshad.pssl"));
            return;
        }

        /// <summary>
        /// Converts GLSL ES source to PSSL with no cache check, so it runs on every build. The
        /// converter runs with the PSSL define to produce HLSL text, each stage is prefixed with
        /// the HLSL-to-PSSL header, and the SDK compiler builds the cache files. Failure handling
        /// follows CompilePSSL.
        /// </summary>
        public void CompilePSSLfromGLSLES()
        {
            string _vout = Path.Combine(ShaderCacheDirName, string.Format("{0}_{1}_vout.shdata", Program.Config, ShaderBaseName));
            string _fout = Path.Combine(ShaderCacheDirName, string.Format("{0}_{1}_fout.shdata", Program.Config, ShaderBaseName));

            string tempdir = Program.TempBaseDir;
            if (tempdir == null || tempdir == "") tempdir=".";

            // Clears all four fixed-name temp files up front, so stale output from a previous
            // shader cannot be used.
            System.IO.File.Delete(Path.Combine(tempdir, "vout.shader"));
            System.IO.File.Delete(Path.Combine(tempdir, "fout.shader"));
            System.IO.File.Delete(Path.Combine(tempdir, "vtempshad.pssl"));
            System.IO.File.Delete(Path.Combine(tempdir, "ptempshad.pssl"));

            string exe = Path.Combine(Program.ShaderPreamble, "Shaders", "HLSLCompiler.exe");
            string cmd = "-hlsl11 -shader \"" + SourceFileName + "\" -name \"Shader_" + Path.GetFileNameWithoutExtension(SourceFileName) +
                    "\" -out \"" + tempdir + "\" -preamble \"" + Path.Combine(Program.ShaderPreamble, "Shaders") + 
                        "\" -typedefine \"" + PSSL_define + "\"";
            // A failed conversion sets Program.ExitCode to 1 and returns before any PSSL compile.
            int res = ExecuteCMD(exe, cmd);
            if (res != 0)
            {
                Program.ExitCode = 1;
                return;
            }

            // convert to PSSL
            string hlsl_vertexShader;
            string hlsl_pixelShader;
            try
            {
                // A converter output that is missing becomes "", and that stage is still compiled
                // with just the header.
                hlsl_vertexShader = System.IO.File.ReadAllText(tempdir + "\\vout.shader");
            }
            catch (Exception)
            {
                hlsl_vertexShader = "";
            }
            try
            {
                hlsl_pixelShader = System.IO.File.ReadAllText(tempdir + "\\fout.shader");
            }
            catch (Exception)
            {
                hlsl_pixelShader = "";
            }

            // The header and the converted HLSL are separated by a newline so the header's last
            // line stays whole.
            System.IO.File.WriteAllText(Path.Combine(tempdir, "vtempshad.pssl"), HLSLtoPSSL_preamble + "\n" + hlsl_vertexShader);
            System.IO.File.WriteAllText(Path.Combine(tempdir, "ptempshad.pssl"), HLSLtoPSSL_preamble + "\n" + hlsl_pixelShader);

            // The SDK compiler and profiles are chosen by the same machine-name test as in
            // CompilePSSL.
            string pssl_exe = Program.PS4SDKDir + "\\host_tools\\bin\\orbis-wave-psslc.exe";
            if (Program.MachineType.Name.Contains("PS5"))
                pssl_exe = Program.PS5SDKDir + "\\host_tools\\bin\\prospero-wave-psslc.exe";
            string cmdv = "-profile sce_vs_vs_orbis -o \"" + _vout + "\" \"" + Path.Combine(tempdir, "vtempshad.pssl") + "\"";
            string cmdp = "-profile sce_ps_orbis -o \"" + _fout + "\" \"" + Path.Combine(tempdir, "ptempshad.pssl") + "\"";
            if (Program.MachineType.Name.Contains("PS5"))
            {
                cmdv = "-profile sce_vs_vs_prospero -o \"" + _vout + "\" \"" + tempdir + "\\vtempshad.pssl\"";
                cmdp = "-profile sce_ps_prospero -o \"" + _fout + "\" \"" + tempdir + "\\ptempshad.pssl\"";
            }

            string result;
            // A vertex failure stores the compiler text as ASCII bytes, nulls the pixel blob and
            // removes every temp file.
            res = ExecuteCMDWithResult(pssl_exe, cmdv, out result);
            if (res != 0)
            {
                try
                {
                    PSSL_VertexShader = System.Text.Encoding.ASCII.GetBytes(result);
                }
                catch (Exception)
                {
                    PSSL_VertexShader = null;
                }
                PSSL_PixelShader = null;

                System.IO.File.Delete(Path.Combine(tempdir, "vout.shader"));
                System.IO.File.Delete(Path.Combine(tempdir, "fout.shader"));
                System.IO.File.Delete(Path.Combine(tempdir, "vtempshad.pssl"));
                System.IO.File.Delete(Path.Combine(tempdir, "ptempshad.pssl"));
                return;
            }
            try
            {
                PSSL_VertexShader = System.IO.File.ReadAllBytes(_vout);
            }
            catch (Exception)
            {
                PSSL_VertexShader = null;
            }
            // The pixel compile runs only after the vertex compile exits with 0; on failure, the
            // vertex blob is cleared.
            res = ExecuteCMDWithResult(pssl_exe, cmdp, out result);
            if (res != 0)
            {
                try
                {
                    PSSL_PixelShader = System.Text.Encoding.ASCII.GetBytes(result);
                }
                catch (Exception)
                {
                    PSSL_PixelShader = null;
                }
                PSSL_VertexShader = null;
                System.IO.File.Delete(Path.Combine(tempdir, "vout.shader"));
                System.IO.File.Delete(Path.Combine(tempdir, "fout.shader"));
                System.IO.File.Delete(Path.Combine(tempdir, "vtempshad.pssl"));
                System.IO.File.Delete(Path.Combine(tempdir, "ptempshad.pssl"));
                return;
            }
            try
            {
                PSSL_PixelShader = System.IO.File.ReadAllBytes(_fout);
            }
            catch (Exception)
            {
                PSSL_PixelShader = null;
            }
            // On success, all four temp files are removed, leaving only the cache outputs.
            System.IO.File.Delete(Path.Combine(tempdir, "vout.shader"));
            System.IO.File.Delete(Path.Combine(tempdir, "fout.shader"));
            System.IO.File.Delete(Path.Combine(tempdir, "vtempshad.pssl"));
            System.IO.File.Delete(Path.Combine(tempdir, "ptempshad.pssl"));
            return;
        }

        /// <summary>
        /// Runs an executable without the shell and echoes each non-empty line of stdout and stderr
        /// to Program.Out as it arrives, then returns the exit code. Reading both streams
        /// asynchronously keeps the child from stalling on a full pipe. If the process cannot be
        /// started or waited on, the command is written to the console and the exception is thrown
        /// again.
        /// </summary>
        static int ExecuteCMD(string exe, string cmdLine)
        {
            ProcessStartInfo info = new ProcessStartInfo(exe, cmdLine);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;

            Process p = new Process();

            try
            {
                p.StartInfo = info;
                p.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        Program.Out.WriteLine(e.Data);
                };
                p.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        Program.Out.WriteLine(e.Data);
                };
                p.Start();
                // The asynchronous line reads can only begin after Start has created the streams.
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // Waits with no timeout, so a compiler that hangs blocks the build.
                p.WaitForExit();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error executing command {0} {1}", exe, cmdLine);
                throw ex;
            }
            return p.ExitCode;
        }

        /// <summary>
        /// Like ExecuteCMD, but it gathers every non-empty output line into one string with no
        /// separators, in arrival order across both streams, and echoes nothing. There is no catch,
        /// so a failure to start goes straight to the caller.
        /// </summary>
        static int ExecuteCMDWithResult(string exe, string cmdLine, out string result)
        {
            result = "";
            string tempstring = "";

            ProcessStartInfo info = new ProcessStartInfo(exe, cmdLine);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;

            Process p = new Process();

            p.StartInfo = info;
            p.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
            {
                if (!string.IsNullOrEmpty(e.Data))
                    tempstring += e.Data;
            };
            p.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
            {
                if (!string.IsNullOrEmpty(e.Data))
                    tempstring += e.Data;
            };

            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            p.WaitForExit();

            // Copied only after WaitForExit, by which point the output handlers have finished
            // adding lines.
            result = tempstring;

            return p.ExitCode;
        }
    }
}
