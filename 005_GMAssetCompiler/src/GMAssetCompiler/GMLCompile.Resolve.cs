/*
 * Resolves the names met while compiling GML into numeric ids, constant values or expanded token
 * sequences, and turns raw tokens into compiled tokens. Identifiers go through ExpandIdentifier,
 * which tries a macro, then ResolveIdentifier (resource id, script sub-function, project or
 * extension constant, numeric constant), and otherwise falls back to a variable id from
 * GetOrCreateVariableId. Function names go through ResolveFunctionName, which prefers an enabled
 * extension function, then a script, then a builtin, and registers extension calls in
 * FunctionSlots so GetFunctionSlot can decode the id later. The lookup tables
 * (ExtensionFunctionTable, ExtensionConstantTable, ResourceIds, ScriptNames, IndexCache) are
 * static and are only built when still null, from CurrentAssets, and then reused by later calls.
 * ParseStatement dispatches one statement at a time by token kind and returns the offset just past
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using App.Compiler.Rewriting;
using App.CopyGroups;
using App.Ini.Model;
using App.Json;
using App.ProjectFiles;
using App.Tree;
using Lookup;
using MemberDefinitions;
using Naming;

namespace GMAssetCompiler
{
    // ******************************************************************************************************
    internal sealed partial class GMLCompile
    {
        #region Index Finders and Helpers
        /// <summary>
        /// Linear search that returns the position of the first pair whose key equals the given
        /// key, or -1 when no key matches or the list is empty.
        /// </summary>
        public static int FindKeyIndex<T>(IList<KeyValuePair<string, T>> list, string key)
        {
            // The index is declared outside the loop so that after the loop it is either the match
            // position or list.Count, which the return line turns into -1.
            int index = 0;
            for (; index < list.Count; index++)
                if (list[index].Key == key)
                    break;

            return index < list.Count ? index : -1;
        }

        /// <summary>
        /// Same linear search as FindKeyIndex, but the answer is remembered in IndexCache under the
        /// name alone.
        /// </summary>
        public static int FindScriptIndex(IList<KeyValuePair<string, GMScript>> list, string key)
        {
            int index;
            // Because the cache key is only the name, an answer (including -1 for a miss) is
            // computed once and then returned on every later call with that name, whatever list is
            // passed.
            if (!IndexCache.TryGetValue(key, out index))
            {
                index = 0;
                for (; index < list.Count; index++)
                    if (list[index].Key == key)
                        break;

                index = index < list.Count ? index : -1;
                IndexCache.Add(key, index);
            }
            return index;
        }

        /// <summary>
        /// Maps each key to its position in the collection. The indexer assignment overwrites any
        /// earlier entry, so when several collections are merged into one dictionary the last
        /// collection containing a name decides its id.
        /// </summary>
        public static void FillIndexMap<T>(Dictionary<string, int> dictionary, IList<KeyValuePair<string, T>> item_collection)
        {
            for (int i = 0; i < item_collection.Count; ++i)
                dictionary[item_collection[i].Key] = i;
        }

        /// <summary>
        /// Unlike FillIndexMap, sprites are mapped to the Index stored on each sprite rather than
        /// to their position in the list.
        /// </summary>
        public static void FillSpriteIndexMap(Dictionary<string, int> dictionary, IList<KeyValuePair<string, GMSprite>> item_collection)
        {
            foreach (KeyValuePair<string, GMSprite> pair in item_collection)
                dictionary[pair.Key] = pair.Value.Index;
        }

        // Returns the 1-based position of the entry with the given constant name, or -1 if there is none
        public static int FindConstantIndex(IList<MomentEntry> object_events, string constname)
        {
            // Stays -1 unless the search below stops before the end of the list.
            int script_id = -1;

            int i = 0;
            for (; i < object_events.Count; i++)
                if (object_events[i].ConstName == constname) break;

            // A match at position 0 gives 1, a match at position 4 gives 5.
            if (i < object_events.Count)
                script_id = i + 1;

            return script_id;
        }
        #endregion

        #region Find/Generate Asset Ids and Strings
        #region Bytecode Stuff

        /// <summary>
        /// Registers an extension function slot and returns its id
        /// </summary>
        /// <param name="fname">The function name</param>
        /// <param name="tag">The extension index</param>
        /// <param name="index">The function index</param>
        /// <param name="extid">The include index</param>
        /// <returns></returns>
        public static int RegisterFunctionSlot(string fname, int tag, int index, int extid)
        {
            // FunctionSlots always keeps one unused element at its end. A new slot is written into
            // that last element (count - 1) and the array is then grown by one, so count is both
            // the new slot's 1-based number and the offset added to FunctionIdBase.
            int count = FunctionSlots.Length;
            FunctionSlot new_item = new FunctionSlot();
            new_item.ExtensionIndex = tag;
            new_item.FunctionIndex = index;
            new_item.IncludeIndex = extid;

            // SlotIndexTable is nested as extension index, then include index, then function
            // index, and the innermost value is the slot number, so the same triple always maps
            // back to the same id.
            Dictionary<int, Dictionary<int, int>> tag_index_dict;
            Dictionary<int, int> name_dict;
            // Three cases: the extension and include are both known, only the extension is known,
            // or neither is. Each of them adds the slot in the same way.
            if (GMLCompile.SlotIndexTable.TryGetValue(tag, out tag_index_dict))
                if (tag_index_dict.TryGetValue(extid, out name_dict))
                {
                    // A triple registered before reads its stored slot number into count, and no
                    // new slot is added. On a miss TryGetValue sets count to 0, so the next line
                    // has to read the length again.
                    if (!name_dict.TryGetValue(index, out count))
                    {
                        // Example: if FunctionSlots has length 3, the new slot goes into element
                        // 2, the array grows to 4 and the method returns FunctionIdBase + 3.
                        count = FunctionSlots.Length;
                        name_dict.Add(index, count);
                        FunctionSlots[count - 1] = new_item;
                        Array.Resize(ref FunctionSlots, FunctionSlots.Length + 1);
                    }
                }
                else
                {
                    // Here count still holds the length read at the start of the method, because
                    // no TryGetValue has written to it on this path.
                    name_dict = new Dictionary<int, int>();
                    name_dict.Add(index, count);
                    tag_index_dict.Add(extid, name_dict);

                    FunctionSlots[count - 1] = new_item;
                    Array.Resize(ref FunctionSlots, FunctionSlots.Length + 1);
                }
            else
            {
                name_dict = new Dictionary<int, int>();
                tag_index_dict = new Dictionary<int, Dictionary<int, int>>();

                name_dict.Add(index, count);
                tag_index_dict.Add(extid, name_dict);

                GMLCompile.SlotIndexTable.Add(tag, tag_index_dict);

                FunctionSlots[count - 1] = new_item;
                Array.Resize(ref FunctionSlots, FunctionSlots.Length + 1);
            }

            // Ids are FunctionIdBase plus a slot number of 1 or more, which is the range
            // GetFunctionSlot accepts.
            return FunctionIdBase + count;
        }

        /// <summary>
        /// Converts what's generated by RegisterFunctionSlot back into real values
        /// </summary>
        /// <param name="hash_id">What was given by RegisterFunctionSlot</param>
        /// <param name="fidx">The extension index (out)</param>
        /// <param name="tagidx">The function index (out)</param>
        /// <param name="extidx">The include index (out)</param>
        public static void GetFunctionSlot(int hash_id, out int fidx, out int tagidx, out int extidx)
        {
            // Undoes RegisterFunctionSlot. For FunctionIdBase + 3, list_index is 3 and the slot is
            // read from element 2.
            int list_index = hash_id - FunctionIdBase;
            // Ids at or below FunctionIdBase, or beyond the stored slots, do not throw. All three
            // outputs are set to 0 instead.
            if (list_index > 0 && list_index - 1 < FunctionSlots.Length)
            {
                FunctionSlot the_data = FunctionSlots[list_index - 1];
                tagidx = the_data.FunctionIndex;
                fidx = the_data.ExtensionIndex;
                extidx = the_data.IncludeIndex;
            }
            else
            {
                tagidx = 0;
                extidx = 0;
                fidx = 0;
            }
        }
        #endregion

        #region Find Script/Function/Extension ID
        // Gets the function id of a particular function name, or -6 if none exist
        // -7 if the name is reserved

        public static int ResolveFunctionName(string fname, out string new_name)
        {
            // new_name starts as the given name and is only replaced by an extension's ExtName or
            // a stub function's name.
            new_name = fname;
            bool should_stub = false;
            BuiltinFunction stub_function = null;

            // Extension functions and scripts are only searched when an asset set is loaded.
            // Without one, only reserved names and builtins are checked.
            if (CurrentAssets != null)
            {
                // The table is built once, on the first call made with assets loaded. Building it
                // also assigns the Index values of every extension, include and function, in list
                // order, and RegisterFunctionSlot and later lookups rely on those values.
                if (ExtensionFunctionTable == null)
                {
                    ExtensionFunctionTable = new Dictionary<string, List<Tuple<GMExtension, GMExtensionInclude, ExtensionFunction, bool> > >();

                    int extension_index = 0;
                    foreach (GMExtension extension in CurrentAssets.Extensions)
                    {
                        extension.Index = extension_index;
                        int include_index = 0;
                        foreach (GMExtensionInclude include in extension.Includes)
                        {
                            include.Index = include_index;

                            // An include or extension is disabled when it has options for the
                            // current Program.Config and none of their bits overlap
                            // Program.TargetMask. With no entry for the config, it counts as
                            // enabled.
                            bool disabled = (include.ConfigOptions != null && include.ConfigOptions.ContainsKey(Program.Config) && (include.ConfigOptions[Program.Config] & Program.TargetMask) == 0)
                                || (extension.ConfigOptions != null && extension.ConfigOptions.ContainsKey(Program.Config) && extension.ConfigOptions.ContainsKey(Program.Config) && (extension.ConfigOptions[Program.Config] & Program.TargetMask) == 0);

                            int function_index = 0;
                            foreach (ExtensionFunction function in include.Functions)
                            {
                                function.Index = function_index;
                                ++function_index;

                                Tuple<GMExtension, GMExtensionInclude, ExtensionFunction, bool> tuple = new Tuple<GMExtension, GMExtensionInclude, ExtensionFunction, bool>(extension, include, function, disabled);
                                // Several extensions can export the same name, so each name keeps
                                // a list of every definition in load order.
                                if (!ExtensionFunctionTable.ContainsKey(function.Name)) ExtensionFunctionTable[function.Name] = new List<Tuple<GMExtension, GMExtensionInclude, ExtensionFunction, bool> >();
                                ExtensionFunctionTable[function.Name].Add(tuple);
                            }

                            ++include_index;
                        }

                        ++extension_index;
                    }
                }

                // The first enabled definition in the list wins and ends the method. Disabled
                // definitions only record a stub and the loop goes on, so if every definition is
                // disabled the stub chosen for the last one is used.
                if(ExtensionFunctionTable.ContainsKey(fname))
                    foreach (var item in ExtensionFunctionTable[fname])
                    {
                        GMExtension extension = item.Item1;
                        GMExtensionInclude include = item.Item2;
                        ExtensionFunction function = item.Item3;

                        // Item4 is the disabled flag computed when the table was built.
                        if (item.Item4)
                        {
                            // string return type
                            if (function.ReturnType == 1) stub_function = BuiltinFunctions["extension_stubfunc_string"];
                            else stub_function = BuiltinFunctions["extension_stubfunc_real"];
                            should_stub = true;
                            continue;
                        }

                        // Marking the include and extension as used happens only for enabled
                        // definitions.
                        include.Used = true;
                        extension.Used = true;

                        // Check if this function and include and extension are already enabled. If not, add it to the list
                        if (include.Kind == 2) // DLL include
                        {
                            // The used-function list is searched by object identity, so each
                            // extension/include/function triple is added at most once, however
                            // many calls reference it.
                            bool found = false;
                            foreach (ExtensionFunctionRef compiled_function in Program.ExtensionFunctionsUsed)
                            {
                                if (ReferenceEquals(compiled_function.Extension, extension) && ReferenceEquals(compiled_function.Include, include) &&
                                      ReferenceEquals(compiled_function.Function, function))
                                { found = true; break; }
                            }

                            if (!found)
                                Program.ExtensionFunctionsUsed.Add(new ExtensionFunctionRef(extension, include, function));

                            // swap name with short name or ext name
                            if (!string.IsNullOrEmpty(function.ExtName))
                                new_name = function.ExtName;
                        }

                        // The returned id is FunctionIdBase plus a slot number, and
                        // GetFunctionSlot can turn it back into the extension, include and
                        // function indexes.
                        return RegisterFunctionSlot(fname, extension.Index, function.Index, include.Index);
                    }

                // Check if function exists as script resource
                int script_id = FindScriptIndex(CurrentAssets.Scripts, fname);
                if (script_id >= 0)
                    return script_id + 100000;
            }

            // Reserved names are checked after extensions and scripts, so those two can still
            // resolve a reserved name.
            if (ReservedNames.Contains(fname))
                return -7;

            BuiltinFunction function_to_compile = null;
            // A stub is only used when no builtin has this name, so a builtin with the same name
            // as a disabled extension function is compiled as the builtin.
            if (!BuiltinFunctions.TryGetValue(fname, out function_to_compile))
            {
                if (should_stub)
                {
                    new_name = stub_function.Name;
                    return stub_function.Id;
                }

                return -6;
            }

            // A builtin that belongs to a feature which is not enabled is always replaced by the
            // real-returning stub, whatever its own return type.
            if (!string.IsNullOrEmpty(function_to_compile.Feature) && !Program.IsFeatureEnabled(function_to_compile.Feature))
            {
                stub_function = BuiltinFunctions["extension_stubfunc_real"];
                new_name = stub_function.Name;
                return stub_function.Id;
            }

            // Counting and classification happen only for builtins that are actually resolved, not
            // for stubs, scripts or extension functions.
            ++function_to_compile.Count;
            // Classifications are recorded only when an asset set is loaded.
            if (CurrentAssets != null)
                CurrentAssets.FunctionClassifications |= (long)function_to_compile.Classification;
            return function_to_compile.Id;
        }

        /// <summary>
        /// Gives every function of each enabled include a negative id, numbered on from count. With
        /// 3 scripts, the first such function gets -3 and the next -4. Disabled includes are
        /// skipped and do not use up numbers.
        /// </summary>
        private static void AddExtensionFunctionIds(Dictionary<string, int> dictionary, int count)
        {
            if (CurrentAssets != null)
            {
                foreach (var extension in CurrentAssets.Extensions)
                {
                    foreach (var include in extension.Includes)
                    {
                        bool disabled = (include.ConfigOptions != null && include.ConfigOptions.ContainsKey(Program.Config) && (include.ConfigOptions[Program.Config] & Program.TargetMask) == 0)
                            || (extension.ConfigOptions != null && extension.ConfigOptions.ContainsKey(Program.Config) && extension.ConfigOptions.ContainsKey(Program.Config) && (extension.ConfigOptions[Program.Config] & Program.TargetMask) == 0);
                        if (disabled) continue;

                        foreach (var c in include.Functions)
                        {
                            dictionary[c.Name] = -count;
                            ++count;
                        }
                    }
                }
            }
        }
        #endregion
        #region Essential Asset Lookups
        // Gets the generated name of a script function, or null if not found
        public static string ResolveScriptFunction(GMAssets assets, ref Dictionary<string, string> dict, string text)
        {
            // Stays null when the name is not a known sub-function, which the caller takes as a
            // miss.
            string constantValue = null;

            // The dictionary is built only on the first call with assets loaded, and it is passed
            // by reference so the caller's field keeps it.
            if (dict == null)
            {
                if (assets != null)
                {
                    dict = new Dictionary<string, string>();

                    foreach (KeyValuePair<string, GMScript> script in assets.Scripts)
                        if (script.Value.Code != null)
                        {
                            // Each sub-function token's first child carries its name. The name
                            // "undefined" is skipped, and Dictionary.Add throws if two
                            // sub-functions share a name.
                            foreach (GMLToken token in script.Value.Code.TokenSubFunctions)
                                if(token.Children[0].Text != "undefined")
                                    dict.Add(token.Children[0].Text, "gml_Script_" + token.Children[0].Text);
                        }
                }
            }

            dict.TryGetValue(text, out constantValue);
            return constantValue;
        }

        // Gets the asset id of various constants, or -1 if not existing
        public static int ResolveResourceId(GMAssets assets, ref Dictionary<string, int> dict, string text)
        {
            // If the name is missing from the table, the result is ErrorUnknown.
            int asset_id = GMLCompile.ErrorUnknown;

            // On first use, every asset kind is merged into one name table. A name that exists in
            // several kinds takes the id from the kind filled last, so the fill order below
            // decides such clashes.
            if (dict == null)
            {
                if (assets != null)
                {
                    dict = new Dictionary<string, int>();
                    // SpriteIndexes keeps sprites by list position, separately from the main
                    // table. It is used below to tell sprite ids apart from extension function
                    // ids, which are both allowed to be negative.
                    SpriteIndexes = new Dictionary<string, int>();

                    FillIndexMap(dict, assets.Objects);
                    FillSpriteIndexMap(dict, assets.Sprites);
                    FillIndexMap(SpriteIndexes, assets.Sprites);

                    FillIndexMap(dict, assets.Sounds);
                    FillIndexMap(dict, assets.Backgrounds);
                    FillIndexMap(dict, assets.Paths);
                    FillIndexMap(dict, assets.Fonts);
                    FillIndexMap(dict, assets.TimeLines);
                    // Extension functions are stored as negative ids starting at the script count,
                    // so they come after the scripts in numbering.
                    AddExtensionFunctionIds(dict, assets.Scripts.Count);
                    FillIndexMap(dict, assets.Shaders);
                    FillIndexMap(dict, assets.Rooms);
                    FillIndexMap(dict, assets.AudioGroups);
                    FillIndexMap(dict, assets.Sequences);
                    FillIndexMap(dict, assets.AnimCurves);
                }
            }

            if (!dict.TryGetValue(text, out asset_id)) asset_id = GMLCompile.ErrorUnknown;  // Return -1 if doesn't exist
            else
            {
                // Every name that resolves is recorded in ResolvedResourceNames.
                ResolvedResourceNames[text] = text;
                // A negative id for a name that is not a sprite is an extension function id.
                // Resolving it as a function marks the extension as used and registers its slot,
                // and negating it gives the positive id; the -3 stored for the first function with
                // 3 scripts comes back as 3.
                if (!SpriteIndexes.ContainsKey(text) && asset_id < 0)
                {
                    string dummy;
                    ResolveFunctionName(text, out dummy);
                    asset_id = -asset_id;
                }
            }
            return asset_id;
        }
        #endregion
        #endregion

        #region Constants
        // Looks up a project constant, falling back to the constants declared by extensions
        private static bool TryGetExtensionConstant(string name, out string value)
        {
            // Project constants take priority. Extension constants are only searched when the
            // project does not define the name.
            bool found = CurrentAssets.Options.Constants.TryGetValue(name, out value);
            if (!found)
            {
                // Built once. If several includes declare the same constant name, the last one in
                // load order wins.
                if (ExtensionConstantTable == null)
                {
                    ExtensionConstantTable = new Dictionary<string, Tuple<GMExtension, GMExtensionInclude, ExtensionConstant>>();
                    foreach (GMExtension extension in CurrentAssets.Extensions)
                    {
                        foreach (GMExtensionInclude include in extension.Includes)
                        {
                            foreach (ExtensionConstant constant in include.Constants)
                                ExtensionConstantTable[constant.Name] = new Tuple<GMExtension, GMExtensionInclude, ExtensionConstant>(extension, include, constant);
                        }
                    }
                }

                Tuple<GMExtension, GMExtensionInclude, ExtensionConstant> entry;
                if (ExtensionConstantTable.TryGetValue(name, out entry))
                {
                    GMExtension extension = entry.Item1;
                    GMExtensionInclude include = entry.Item2;
                    ExtensionConstant constant = entry.Item3;

                    bool disabled = (extension.ConfigOptions != null && extension.ConfigOptions.ContainsKey(Program.Config) && (extension.ConfigOptions[Program.Config] & Program.TargetMask) == 0)
                        || (include.ConfigOptions != null && include.ConfigOptions.ContainsKey(Program.Config) && (include.ConfigOptions[Program.Config] & Program.TargetMask) == 0);
                    // A constant from a disabled extension or include still resolves. A warning is
                    // reported, but the value is returned anyway.
                    if (disabled)
                        Program.ReportWarning("reference to extension macro {0} which is not available for this target - macro is in extension {1} and file {2}", new object[] { name, extension.Name, include.Filename });

                    value = constant.Value;
                    return true;
                }
            }
            return found;
        }

        // Gets the constant value by name from the constant list
        private static bool ResolveIdentifier(string value, out TokenValue constantValue)
        {
            // The result defaults to a number, so a failed lookup leaves Kind as eNumber, which
            // ExpandIdentifier checks next to ValueI.
            constantValue = new TokenValue();
            constantValue.Kind = eKind.eNumber;

            int constant_count = 0;
            // Every lookup is counted, whether it hits or misses.
            ReferenceCounts.TryGetValue(value, out constant_count);
            ReferenceCounts[value] = constant_count + 1;

            // Order of lookup: asset ids, then script sub-functions, then project and extension
            // constants, then builtin numeric constants. The first hit wins.
            int asset_id = ResolveResourceId(CurrentAssets, ref ResourceIds, value);
            if (asset_id >= 0)
            {
                constantValue.ValueI = asset_id;
                return true;
            }
            else if (asset_id == GMLCompile.ErrorUnexpected)
            {
                constantValue.ValueI = asset_id;
                return false;
            }
            else
            {
                string new_name = GMLCompile.ResolveScriptFunction(CurrentAssets, ref ScriptNames, value) ;

                if(new_name != null)
                {
                    constantValue.ValueS = new_name;
                    constantValue.Kind = eKind.eScript;
                    return true;
                }

                string constant;
                if (TryGetExtensionConstant(value, out constant))
                {
                    // Constant values are text. One that parses as an invariant-culture number
                    // becomes a number, so "10" becomes 10 and "1.5e3" becomes 1500.
                    double number = 0;
                    if (double.TryParse(constant, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number))
                    {
                        constantValue.ValueI = number;
                        return true;
                    }
                    else
                    {
                        // Text that is not a number is tried as a resource name, so a constant
                        // whose value names an object resolves to that object's id. Any other text
                        // is kept as a string constant.
                        asset_id = ResolveResourceId(CurrentAssets, ref ResourceIds, constant);		// try for known resource constant (just in case)
                        if (asset_id >= 0)
                        {
                            constantValue.ValueI = asset_id;
                            return true;
                        }
                        else if (asset_id == GMLCompile.ErrorUnexpected)
                            return false;
                        else
                        {
                            constantValue.Kind = eKind.eString;
                            constantValue.ValueS = constant;
                            return true;
                        }
                    }
                }

                // Check if it is a predefined numeric constant
                double len = 0;
                // Returns false when nothing matched, and ExpandIdentifier then treats the name as
                // a variable.
                if (!NumericConstants.TryGetValue(value, out len)) return false;

                constantValue.ValueI = len;
                return true;
            }
        }
        #endregion

        #region Variable Ids (for instancevar)
        /// <summary>
        /// Gets the id of a variable, adding it as a new variable if it is not known yet
        /// </summary>
        /// <param name="varName">The variable name to check for</param>
        /// <param name="should_add">Set when the variable is neither a builtin nor a fixed variable</param>
        /// <returns></returns>
        public static int GetOrCreateVariableId(string varName, out bool should_add)
        {
            BuiltinVariable vardata = null;
            should_add = false;

            // Builtin and fixed variables return their own id with should_add left false. Every
            // other name, whether found in a later table or newly created, sets should_add.
            if (!BuiltinVariables.TryGetValue(varName, out vardata) && !FixedVariables.TryGetValue(varName, out vardata))
            {
                should_add = true;
                // A name found in none of the tables becomes a new dynamic variable. The first
                // gets 100000, the next 100001, and so on, so an id below 100000 never comes from
                // this branch, which ParseVarDeclaration relies on when it checks for builtins.
                if (!AccessorPropertyTable.TryGetValue(varName, out vardata) && !ImplicitVariables.TryGetValue(varName, out vardata) && !DynamicVariables.TryGetValue(varName, out vardata))
                {
                    vardata = new BuiltinVariable();
                    vardata.Name = varName;
                    vardata.Id = 100000 + DynamicVariables.Count;
                    DynamicVariables.Add(varName, vardata);
                }
            }

            // Ids inside the ResourceIdStart..ResourceIdEnd range also set a usage bit. An id of
            // ResourceIdStart + 2 gives meta_index 3, sets bit 2 (value 4) in UsedBitMask and
            // raises HighestBitUsed to at least 3.
            if (vardata.Id >= ResourceIdStart && vardata.Id <= ResourceIdEnd)
            {
                int meta_index = vardata.Id - ResourceIdStart + 1;
                if (meta_index > HighestBitUsed)
                    HighestBitUsed = meta_index;
                UsedBitMask |= 1 << (meta_index - 1);
            }
            return vardata.Id;
        }
        #endregion

        #region File Compile Helpers
        // Determine what is a valid plain identifier
        public static bool IsValidIdentifier(String s)
        {
            // s must not be empty, because s[0] is read before the loop. The first character must
            // be a letter or an underscore, and char.IsLetter accepts any Unicode letter.
            bool result = char.IsLetter(s[0]) || (s[0] == '_');
            // Checks every character including the first, so "_a1" passes and "1a" or "a-b" fail.
            // The loop stops at the first character that fails.
            foreach (char ch in s)
            {
                result = result && (char.IsLetterOrDigit(ch) || (ch == '_'));
                if (!result)
                    break;
            }
            return result;
        }

        // Determine what is a valid identifier that may contain dots
        public static bool IsValidDottedIdentifier(String s)
        {
            // Same rule as IsValidIdentifier, but a dot is also allowed after the first character,
            // so "a.b" passes and ".a" fails.
            bool result = char.IsLetter(s[0]) || (s[0] == '_');
            foreach (char ch in s)
            {
                result = result && (char.IsLetterOrDigit(ch) || (ch == '_') || (ch == '.'));
                if (!result)
                    break;
            }
            return result;
        }

        /// <summary>
        /// Tests whether a name is already taken by a constant, builtin, variable table, macro or
        /// bitmask option. With includeDynamic set, dynamic variables, local variable names and
        /// declared names are also checked, and the last two only when those tables exist.
        /// </summary>
        public static bool IsKnownName(string text, bool includeDynamic)
        {
            if (NumericConstants.ContainsKey(text)) return true;
            if (BuiltinFunctions.ContainsKey(text)) return true;
            if (BuiltinVariables.ContainsKey(text)) return true;
            if (FixedVariables.ContainsKey(text)) return true;
            if (AccessorPropertyTable.ContainsKey(text)) return true;
            if (ImplicitVariables.ContainsKey(text)) return true;
            if (includeDynamic && DynamicVariables.ContainsKey(text)) return true;
            if (Macros.ContainsKey(text)) return true;
            if (BitmaskOptions.ContainsKey(text)) return true;
            if (includeDynamic)
                if ((LocalVariableNames != null && LocalVariableNames.ContainsKey(text)) || (DeclaredNames != null && DeclaredNames.ContainsKey(text)))
                    return true;

            return false;
        }

        // Reads a token that may be a macro, otherwise it becomes a function call
        private static void ExpandMacro(string fname, List<GMLToken> token_list, List<GMLToken> token_output, int at)
        {
            CompiledScript macro = null;
            // fn starts as the token text and is replaced by the macro body when that body is a
            // plain identifier.
            string fn = token_list[at].Text;

            // Check macros first
            if (Macros.TryGetValue(fn, out macro))
            {
                string macro_constant = macro.Code.Trim();

                //Filter #line
                if (macro_constant.StartsWith("#line"))
                {
                    var lines = Regex.Split(macro_constant, "\r\n|\r|\n").Skip(1);
                    macro_constant = string.Join(Environment.NewLine, lines.ToArray());
                }

                // A macro whose body is one identifier acts as another name for a function: the
                // code falls through and resolves that name as a function call.
                if (IsValidIdentifier(macro_constant)) fn = macro_constant;
                else
                {
                    // Any other macro body is pasted as copies of its parsed tokens. Each copy
                    // takes the calling token's ScriptName and Index so that errors point at the
                    // use site, and no function token is produced.
                    foreach (GMLToken child in macro.Token.Children)
                    {
                        GMLToken new_child = new GMLToken(child);

                        // A copied token whose text equals the name of the script being compiled
                        // means the expansion refers back to itself. An error is reported, but the
                        // copy is still added.
                        if (new_child.Text == token_list[at].ScriptName)
                            ReportError(string.Format("\"{0}\" and \"{1}\" are part of a recursive macro expansion", new_child.Text, token_list[at].Text), token_list[at]);

                        new_child.ScriptName = token_list[at].ScriptName;
                        new_child.Index = token_list[at].Index;
                        token_output.Add(new_child);
                    }

                    return;
                }
            }

            // Generate a normal function call instead
            string new_name;
            int func_id = ResolveFunctionName(fn, out new_name);
            // The token text is replaced by the resolved name, which can be an extension's ExtName
            // or a stub's name, before the function token is built from it.
            token_list[at].Text = new_name;
            token_output.Add(new GMLToken(eToken.eFunction, token_list[at], func_id));
        }
        #endregion

        #region Compile Rule Checkers
        /// <summary>
        /// Turns one name token into output tokens: a macro expands into its token copies, a
        /// resolvable name becomes a constant, and anything else becomes a variable reference.
        /// </summary>
        private static void ExpandIdentifier(string fname, List<GMLToken> token_input, List<GMLToken> token_output, int index, bool isInstanceVar)
        {
            TokenValue constantValue = null;
            string identifier = token_input[index].Text;
            if (Macros.ContainsKey(identifier))
            {
                if (isInstanceVar) ReportError(string.Format("\"{0}\" is a macro and cannot be used as an instance variable", token_input[index].Text), token_input[index]);

                // reference source file, if possible, in case of change
                var ins = Macros[identifier];
                // The macro's source file is added to ExtensionFilesToBundle only once, and only
                // when it is "now" or an existing file.
                if (!string.IsNullOrWhiteSpace(ins.SourceFileName) && (ins.SourceFileName == "now" || System.IO.File.Exists(ins.SourceFileName)))
                    if (!ExtensionFilesToBundle.Contains(ins.SourceFileName))
                        ExtensionFilesToBundle.Add(ins.SourceFileName);

                foreach (GMLToken child in Macros[identifier].Token.Children)
                {
                    GMLToken new_child = new GMLToken(child);

                    if (new_child.Text == token_input[index].ScriptName)
                        ReportError(string.Format("\"{0}\" and \"{1}\" are part of a recursive macro expansion", new_child.Text, token_input[index].Text), token_input[index]);

                    new_child.ScriptName = token_input[index].ScriptName;
                    new_child.Index = token_input[index].Index;
                    token_output.Add(new_child);
                }
            }
            // check for constant
            else if (ResolveIdentifier(token_input[index].Text, out constantValue))
            {
                // CodeConstant flags the token as coming from a named constant rather than from a
                // literal.
                GMLToken tok = new GMLToken(eToken.eConstant, token_input[index], 0, constantValue);
                tok.CodeConstant = true;
                int meta_index = -1;
                // A negative entry in ResourceIds (the form AddExtensionFunctionIds stores) makes
                // the token be collected in ConstantTokenUses under its name, giving one list per
                // name of every constant token produced for it.
                if (ResourceIds.TryGetValue(token_input[index].Text, out meta_index) && meta_index < 0)
                {
                    List<GMLToken> constant_children = null;
                    if (!ConstantTokenUses.TryGetValue(token_input[index].Text, out constant_children))
                    {
                        constant_children = new List<GMLToken>();
                        ConstantTokenUses.Add(token_input[index].Text, constant_children);
                    }
                    constant_children.Add(tok);
                }
                token_output.Add(tok);
            }
            else // it's a variable
            {
                // A name that matched a resource which is not exported reports an error but still
                // compiles as a variable below.
                if (constantValue.Kind == eKind.eNumber && constantValue.ValueI == GMLCompile.ErrorUnexpected)
                    ReportError(string.Format("cannot use resource name \"{0}\" as it is not being exported",token_input[index].Text), token_input[index]);

                bool should_add = false;
                int resolved = GetOrCreateVariableId(token_input[index].Text, out should_add);

                var s = new GMLToken(eToken.eVariable, token_input[index], resolved);
                token_output.Add(s);
            }
        }

        /// <summary>
        /// Turns a number literal into a constant token. Integer values exactly representable as a
        /// double are stored as double, larger ones as long, and any format error reports a problem
        /// and yields 0.
        /// </summary>
        private static void ParseNumberToken(string fname, List<GMLToken> token_input, List<GMLToken> token_output, int index)
        {
            string cvalue = token_input[index].Text;
            TokenValue constantValue = null;

            // The '$' prefix marks hex. "$FF" gives 255 as a double. "$100000000" is 4294967296,
            // which is outside the Int32 range, so it is stored as a long.
            if (cvalue[0] == '$')	// Hex number
            {
                try {
                    long number = Convert.ToInt64(cvalue.Substring(1), 16);
                    
                    if (number <= Int32.MaxValue && number >= Int32.MinValue)
                        constantValue = new TokenValue((double)number);
                    else
                        constantValue = new TokenValue(number);
                }
                catch (OverflowException) {
                    ReportError(string.Format("Hex number {0} is too large or too small", cvalue), token_input[index]);
                    constantValue = new TokenValue(0d);
                }
                catch {
                    ReportError(string.Format("Hex number {0} has an illegal format", cvalue), token_input[index]);
                    constantValue = new TokenValue(0d);
                }
            }
            else if (cvalue.Length > 2 && cvalue[0] == '0' && cvalue[1] == 'x') // 0x hex notation
            {
                try
                {
                    long number = Convert.ToInt64(cvalue.Substring(2), 16);

                    if (number <= Int32.MaxValue && number >= Int32.MinValue)
                        constantValue = new TokenValue((double)number);
                    else
                        constantValue = new TokenValue(number);
                }
                catch (OverflowException)
                {
                    ReportError(string.Format("Hex number {0} is too large or too small", cvalue), token_input[index]);
                    constantValue = new TokenValue(0d);
                }
                catch
                {
                    ReportError(string.Format("Hex number {0} has an illegal format", cvalue), token_input[index]);
                    constantValue = new TokenValue(0d);
                }
            }
            else
            {
                // decimal number
                long valueInt;
                // Integer parsing is tried first so that large whole numbers keep their exact
                // value. Text such as "1.5" fails here and is parsed as a double.
                if (!long.TryParse(cvalue, NumberStyles.Integer, CultureInfo.InvariantCulture, out valueInt))
                {
                    double valueFloat;
                    // When both parses fail, TryParse has left valueFloat at 0, so the token holds
                    // 0 after the error.
                    if (!double.TryParse(cvalue, NumberStyles.Float, CultureInfo.InvariantCulture, out valueFloat))
                        ReportError(string.Format("Number {0} in incorrect format",cvalue),token_input[index]);

                    constantValue = new TokenValue(valueFloat);
                }
                else
                {
                    // The long is kept only when converting it to double and back changes it.
                    // 9007199254740993 becomes 9007199254740992 as a double, so it stays a long,
                    // while 42 becomes the double 42.
                    if ((long)Convert.ToDouble(valueInt) == valueInt)
                        constantValue = new TokenValue((double)valueInt);
                    else
                        constantValue = new TokenValue(valueInt);
                }
            }

            token_output.Add(new GMLToken(eToken.eConstant, token_input[index], 0, constantValue));
        }

        private static void ParseStringToken(string fname, List<GMLToken> token_input, List<GMLToken> token_output, int index)
        {
            // The string token's text becomes the constant's string value, and the token id is 0.
            token_output.Add(new GMLToken(eToken.eConstant, token_input[index], 0, new TokenValue(token_input[index].Text)));
        }

        private static void CopyToken(string fname, List<GMLToken> token_input, List<GMLToken> token_output, int index)
        {
            // Keeps the input token's kind but sets the id to 0 and carries no value.
            token_output.Add(new GMLToken(token_input[index].Token, token_input[index], 0));
        }
        #endregion
        #region Token checkers
        // Primary compiler spot
        private static int ParseStatement(List<GMLToken> code_output, List<GMLToken> token_input, int index)
        {
            int off = index;

            // Hit end of script
            if (off >= token_input.Count)
            {
                ReportError("unexepected end of file encountered", token_input[token_input.Count - 1]);
                return off;
            }

            eToken tok = token_input[off].Token;
            switch (tok)
            {
                case eToken.eSepStatement: // just terminate the statement
                    off++;
                    break;

                // EOF is reported, but off is not moved, so the returned offset still points at
                // the EOF token.
                case eToken.eEOF: // unexpected End of file
                    ReportError("unexpected EOF encountered",token_input[off]);
                    break;

                // Each compound statement is handed to its own parser, which returns the offset
                // after the statement.
                case eToken.eBegin:
                    off = ParseBlock(code_output, token_input, index);
                    break;

                case eToken.eIf:
                    off = ParseIf(code_output, token_input, index);
                    break;

                case eToken.eWhile:
                    off = ParseWhile(code_output, token_input, index);
                    break;

                case eToken.eDo:
                    off = ParseDo(code_output, token_input, index);
                    break;

                case eToken.eFor:
                    off = ParseFor(code_output, token_input, index);
                    break;

                case eToken.eRepeat:
                    off = ParseRepeat(code_output, token_input, index);
                    break;

                case eToken.eExit:
                case eToken.eBreak:
                case eToken.eContinue:
                    // FinallyDepth above 0 means a finally block is being compiled, where these
                    // jumps are not allowed. The token is still copied afterwards.
                    if (FinallyDepth > 0)
                        ReportError("unable to use break, continue, exit in finally statement", token_input[index]);
                    code_output.Add(new GMLToken(token_input[index].Token, token_input[index], 
                        token_input[index].Id, token_input[index].Value));
                    off++;
                    // Counts every exit, break and continue statement that is compiled, including
                    // the ones reported above.
                    JumpStatementCount++;
                    break;

                case eToken.eWith:
                    off = ParseWith(code_output, token_input, index);
                    break;

                case eToken.eReturn:
                    off = ParseReturn(code_output, token_input, index);
                    break;

                case eToken.eSwitch:
                    off = ParseSwitch(code_output, token_input, index);
                    break;

                case eToken.eCase:
                    off = ParseCase(code_output, token_input, index);
                    break;

                case eToken.eDefault:
                    off = ParseDefault(code_output, token_input, index);
                    break;

                case eToken.eVar:
                    off = ParseVarDeclaration(code_output, token_input, index);
                    break;

                case eToken.eGlobalVar:
                    off = ParseGlobalVar(code_output, token_input, index);
                    break;

                case eToken.eTry:
                    off = ParseTry(code_output, token_input, index);
                    break;

                case eToken.eThrow:
                    off = ParseThrow(code_output, token_input, index);
                    break;

                case eToken.eStatic:
                    off = ParseStatic(code_output, token_input, index);
                    break;

                case eToken.eDelete:
                    off = ParseDelete(code_output, token_input, off);
                    break;

                case eToken.eFunctionDecl:
                    off = ParseFunction(code_output, token_input, index);
                    break;

                case eToken.eEnum:
                    off = ParseEnum(code_output, token_input, index);
                    break;

                // Region markers are copied through unchanged with their id and value.
                case eToken.eRegion:
                case eToken.eEndRegion:
                    code_output.Add(new GMLToken(token_input[index].Token, token_input[index],
                        token_input[index].Id, token_input[index].Value));
                    off++;
                    break;

                case eToken.eError:
                case eToken.eName:
                case eToken.eNumber:
                case eToken.eString:
                case eToken.eQuote:
                case eToken.eDoubleQuote:
                case eToken.eConstant:
                case eToken.eFunction:
                case eToken.eVariable:
                case eToken.eVariableSimple:
                case eToken.eGlobal:
                case eToken.eField:
                case eToken.eEnd:
                case eToken.eThen:
                case eToken.eElse:
                case eToken.eUntil:
                case eToken.eCaseConstant:
                case eToken.eCatch: 
                case eToken.eFinally:
                case eToken.eNew:
                // Every kind without a statement keyword, including names, literals and calls, is
                // compiled as an assignment or expression statement.
                default:
                    off = ParseAssignment(code_output, token_input, index);
                    break;
            }


            // terminate statement
            while (off < token_input.Count && token_input[off].Token == eToken.eSepStatement) off++;
            return off;
        }

        /// <summary>
        /// Builds one eVar token with one child per declared name. "var a = 1, b;" gives children a
        /// (holding an assignment subtree) and b, and the offset after b is returned.
        /// </summary>
        private static int ParseVarDeclaration(List<GMLToken> code_output, List<GMLToken> token_input, int index)
        {
            int off = index;
            GMLToken start_token = new GMLToken(eToken.eVar, token_input[off], 0);
            off++;

            for (; off < token_input.Count; off++)
            {
                // The names must already be variable tokens, as ExpandIdentifier produces. The
                // first token of any other kind ends the declaration.
                if (token_input[off].Token != eToken.eVariable) break;
                // Ids below 100000 belong to builtin or fixed variables, since
                // GetOrCreateVariableId numbers dynamic variables from 100000 up.
                if (token_input[off].Id < 100000) ReportError("cannot redeclare a builtin variable",token_input[off]);

                string newvar;
                // -6 means no extension function, script or builtin has this name. Any other
                // result, including -7 for a reserved name, is an error. The lookup can also mark
                // functions as used or counted, as it does for any call.
                var seid = ResolveFunctionName(token_input[off].Text, out newvar);
                if(seid != -6) ReportError(string.Format("cannot use function/script name for a variable, using \"{0}\"", token_input[off].Text), token_input[off]);
                seid = GMLCompile.ResolveResourceId(CurrentAssets, ref ResourceIds, token_input[off].Text);
                // A name that resolves to a resource, or to a resource that is not exported,
                // cannot be declared as a local.
                if (seid >= 0 || seid == GMLCompile.ErrorUnexpected) ReportError("cannot use resource name for a variable", token_input[off]);

                // The declared name is stored as a constant child, so it is treated as a name and
                // not read as a variable.
                GMLToken var_decl = new GMLToken(token_input[off]);
                var_decl.Token = eToken.eConstant;
                start_token.Children.Add(var_decl);
                off++;

                // Recording the name lets IsKnownName, when called with includeDynamic, see it as
                // known.
                LocalVariableNames[var_decl.Text] = var_decl.Text;

                // For an initializer, the assignment node holds a variable copy of the name, an
                // assign token and then the expression, and ParseExpression returns the offset
                // after the expression.
                if (off < token_input.Count && token_input[off].Token == eToken.eAssign)
                {
                    GMLToken assignStatement = new GMLToken(eToken.eAssign, token_input[off],0);
                    var_decl.Children.Add(assignStatement);

                    GMLToken variableToken = new GMLToken(token_input[off - 1]);
                    variableToken.Token = eToken.eVariable;

                    assignStatement.Children.Add(variableToken);
                    assignStatement.Children.Add(new GMLToken(eToken.eAssign, token_input[off],0));
                    off = ParseExpression(assignStatement.Children, token_input, off + 1);
                }

                // Only a comma continues the declaration. The loop's off++ then steps over the
                // comma to the next name.
                if (off >= token_input.Count || token_input[off].Token != eToken.eSepArgument) break;
            }
            code_output.Add(start_token);
            return off;
        }
        #endregion
    }
}
