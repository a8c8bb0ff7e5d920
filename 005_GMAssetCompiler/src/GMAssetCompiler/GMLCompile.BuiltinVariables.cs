/*
 * Registers built-in variable descriptors in four static tables: FixedVariables,
 * AccessorPropertyTable, AccessorFieldTable and ImplicitVariables. Every helper skips a name
 * already in its own table, so the first call wins. Every added entry draws its id from the shared
 * FunctionIdBase counter. The two plain helpers store no accessor function names; the two accessor
 * helpers store a setter and a getter name.
 */
using MemberDefinitions;

namespace GMAssetCompiler
{
    internal sealed partial class GMLCompile
    {
        /// <summary>
        /// Adds to FixedVariables only; the same name may still appear in the other three tables.
        /// </summary>
        private static void AddPlainProperty(string name, bool get, bool set, bool isPro)
        {
            if (!GMLCompile.FixedVariables.ContainsKey(name))
            {
                BuiltinVariable @class = new BuiltinVariable();
                @class.Name = name;
                // The post-increment gives this entry the current counter value, then advances it.
                // For example, a counter of 10 gives id 10 and leaves 11. A skipped duplicate uses
                // no id.
                @class.Id = GMLCompile.FunctionIdBase++;
                @class.Get = get;
                @class.Set = set;
                @class.IsPro = isPro;
                @class.setFunction = null;
                @class.getFunction = null;
                GMLCompile.FixedVariables.Add(name, @class);
            }
        }

        /// <summary>
        /// Same duplicate rule, keyed on AccessorPropertyTable only. Note the argument order:
        /// the setter comes before the getter.
        /// </summary>
        private static void AddAccessorProperty(string name, bool get, bool set, bool isPro, string setter, string getter)
        {
            if (!GMLCompile.AccessorPropertyTable.ContainsKey(name))
            {
                BuiltinVariable @class = new BuiltinVariable();
                @class.Name = name;
                @class.Id = GMLCompile.FunctionIdBase++;
                @class.Get = get;
                @class.Set = set;
                @class.IsPro = isPro;
                @class.setFunction = setter;
                @class.getFunction = getter;
                GMLCompile.AccessorPropertyTable.Add(name, @class);
            }
        }

        /// <summary>
        /// Mirrors AddAccessorProperty but checks and fills AccessorFieldTable. The setter again
        /// comes before the getter.
        /// </summary>
        private static void AddAccessorField(string name, bool get, bool set, bool isPro, string setter, string getter)
        {
            if (!GMLCompile.AccessorFieldTable.ContainsKey(name))
            {
                BuiltinVariable @class = new BuiltinVariable();
                @class.Name = name;
                @class.Id = GMLCompile.FunctionIdBase++;
                @class.Get = get;
                @class.Set = set;
                @class.IsPro = isPro;
                @class.setFunction = setter;
                @class.getFunction = getter;
                GMLCompile.AccessorFieldTable.Add(name, @class);
            }
        }

        /// <summary>
        /// Like AddPlainProperty, but keyed on ImplicitVariables, with both accessor names left
        /// null.
        /// </summary>
        private static void AddPlainField(string name, bool get, bool set, bool isPro)
        {
            if (!GMLCompile.ImplicitVariables.ContainsKey(name))
            {
                BuiltinVariable @class = new BuiltinVariable();
                @class.Name = name;
                @class.Id = GMLCompile.FunctionIdBase++;
                @class.Get = get;
                @class.Set = set;
                @class.IsPro = isPro;
                @class.setFunction = null;
                @class.getFunction = null;
                GMLCompile.ImplicitVariables.Add(name, @class);
            }
        }
    }
}
