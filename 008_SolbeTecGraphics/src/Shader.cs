using System.Collections.Generic;
using System.IO;

using SolbeTec.Core.Graphics;

namespace SolbeTec.Graphics
{
    /// <summary>
    /// A shader program from a compiled effect file (Shaders/FXB/*.fxb, read relative to the
    /// working directory). The renderer stand-in runs no shaders, so a shader keeps the file's
    /// bytes (none when the file is absent, which does not stop drawing) and the transforms set
    /// on it, such as the model-view-projection matrix Scene sets before each draw.
    /// </summary>
    public class Shader : System.IDisposable
    {
        public string FilePath { get; private set; }

        /// <summary>The effect file's contents, or null when it could not be read.</summary>
        public byte[] Code { get; private set; }

        private readonly Dictionary<string, Matrix4> m_transforms = new Dictionary<string, Matrix4>();

        public Shader(string _filepath)
        {
            FilePath = _filepath;
            Load();
        }

        /// <summary>(Re)reads the effect file.</summary>
        public void Load()
        {
            Code = File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null;
        }

        public void SetTransform(string _name, Matrix4 _matrix)
        {
            m_transforms[_name] = _matrix;
        }

        /// <summary>The transform last set under _name, identity if none was.</summary>
        public Matrix4 GetTransform(string _name)
        {
            Matrix4 matrix;
            return m_transforms.TryGetValue(_name, out matrix) ? matrix : Matrix4.Identity;
        }

        /// <summary>
        /// Called as the shader becomes current. Transforms are kept as they are set, so nothing
        /// is left to hand on.
        /// </summary>
        public void Flush()
        {
        }

        public void Dispose()
        {
            Code = null;
            m_transforms.Clear();
        }
    }
}
