using MemberDefinitions;

namespace GMAssetCompiler
{
    internal sealed partial class GMLCompile
    {
        /// <summary>
        /// Registers a built-in variable with no accessor functions in FixedVariables. A name
        /// already present is skipped, so the first registration's flags win and no id is consumed.
        /// </summary>
        private static void AddPlainProperty(string string_2, bool bool_3, bool bool_4, bool bool_5)
        {
            bool flag = !GMLCompile.FixedVariables.ContainsKey(string_2);
            if (flag)
            {
                BuiltinVariable @class = new BuiltinVariable();
                @class.Name = string_2;
                // Ids come from the shared FunctionIdBase counter, so ids are unique across all
                // four tables, and the registration order decides each value. For example, if
                // FunctionIdBase is 500, this entry gets 500 and the next registration gets 501.
                @class.Id = GMLCompile.FunctionIdBase++;
                @class.Get = bool_3;
                @class.Set = bool_4;
                @class.IsPro = bool_5;
                @class.setFunction = null;
                @class.getFunction = null;
                GMLCompile.FixedVariables.Add(string_2, @class);
            }
        }

        /// <summary>
        /// Same duplicate rule, keyed on AccessorPropertyTable only. Note the argument order:
        /// string_3 is stored as the setter and string_4 as the getter.
        /// </summary>
        private static void AddAccessorProperty(string string_2, bool bool_3, bool bool_4, bool bool_5, string string_3, string string_4)
        {
            bool flag = !GMLCompile.AccessorPropertyTable.ContainsKey(string_2);
            if (flag)
            {
                BuiltinVariable @class = new BuiltinVariable();
                @class.Name = string_2;
                @class.Id = GMLCompile.FunctionIdBase++;
                @class.Get = bool_3;
                @class.Set = bool_4;
                @class.IsPro = bool_5;
                @class.setFunction = string_3;
                @class.getFunction = string_4;
                GMLCompile.AccessorPropertyTable.Add(string_2, @class);
            }
        }

        /// <summary>
        /// Same as AddAccessorProperty, but fills AccessorFieldTable. A name may exist in several
        /// tables, and each table gives it its own id.
        /// </summary>
        private static void AddAccessorField(string string_2, bool bool_3, bool bool_4, bool bool_5, string string_3, string string_4)
        {
            bool flag = !GMLCompile.AccessorFieldTable.ContainsKey(string_2);
            if (flag)
            {
                BuiltinVariable @class = new BuiltinVariable();
                @class.Name = string_2;
                @class.Id = GMLCompile.FunctionIdBase++;
                @class.Get = bool_3;
                @class.Set = bool_4;
                @class.IsPro = bool_5;
                @class.setFunction = string_3;
                @class.getFunction = string_4;
                GMLCompile.AccessorFieldTable.Add(string_2, @class);
            }
        }

        /// <summary>
        /// Plain entry for ImplicitVariables, with both accessors left null.
        /// </summary>
        private static void AddPlainField(string string_2, bool bool_3, bool bool_4, bool bool_5)
        {
            bool flag = !GMLCompile.ImplicitVariables.ContainsKey(string_2);
            if (flag)
            {
                BuiltinVariable @class = new BuiltinVariable();
                @class.Name = string_2;
                @class.Id = GMLCompile.FunctionIdBase++;
                @class.Get = bool_3;
                @class.Set = bool_4;
                @class.IsPro = bool_5;
                @class.setFunction = null;
                @class.getFunction = null;
                GMLCompile.ImplicitVariables.Add(string_2, @class);
            }
        }
    }
}
