/*
 * Gives strongly typed access to the project's resource file. It provides a ResourceManager
 * created on first use and bound to this assembly, an optional culture override, and a byte-array
 * property for the Newtonsoft_Json entry. Program's assembly resolver reads manifest resources
 * directly instead of going through this class.
 */
using MiniDumpUploader.Properties;

/// <summary>
/// This file exists solely to allow us to wrap the Newtonsoft JSON dll
/// within our executable, making deployment easier
/// </summary>
namespace MiniDumpUploader.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get {
                if ((Resources.resourceMan == null)) {
                    // The base name has to match the embedded .resources name, or lookups fail
                    // when they are used.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MiniDumpUploader.Properties.Resources", typeof(Resources).Assembly);
                    Resources.resourceMan = temp;
                }
                return Resources.resourceMan;
            }
        }

        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get {
                // Null by default, which makes lookups use the current UI culture.
                return Resources.resourceCulture;
            }
            set {
                Resources.resourceCulture = value;
            }
        }

        internal static byte[] Newtonsoft_Json
        {
            get {
                object obj = ResourceManager.GetObject("Newtonsoft_Json", Resources.resourceCulture);
                // Returns null when the entry is missing, and throws InvalidCastException if the
                // entry is not binary data.
                return ((byte[])(obj));
            }
        }
    }
}
