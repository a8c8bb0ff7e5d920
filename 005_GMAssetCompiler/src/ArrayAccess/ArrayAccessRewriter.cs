/*
 * Rewrites GML syntax trees so that indexed access written with accessor syntax, such as map,
 * list, grid, struct and array indexing, becomes nested calls to builtins like ds_map_find_value,
 * ds_list_set or array_get. Reads go through RewriteToken, which dispatches to RewriteVariable,
 * RewriteDotChain or RewriteArrayRef. Writes come through RewriteAssign, RewritePrefix and
 * RewritePostfix, which turn the last index group into a setter call and earlier groups into
 * getter calls. Compound assignments and increments are first expanded into an explicit
 * read-modify-write value. Each generated call takes the container expression first, then its
 * index arguments, then the new value or an optional flag, and last a variable token copied from
 * the call; the accessor tables are static and filled once by the static constructor.
 */
using App.Compiler.Rewriting;
using App.CopyGroups;
using GMAssetCompiler;
using Lookup;
using System.Collections.Generic;

namespace ArrayAccess
{
	/// <summary>
	/// Hooks into the base rewriter by overriding its assignment, prefix, postfix, array-reference,
	/// constant and variable-target handlers; targets that carry no accessor index are mostly
	/// passed back to the base implementation.
	/// </summary>
	internal sealed class ArrayAccessRewriter : GMLTreeRewriter
	{
		/// <summary>
		/// Describes one accessor kind: builtin names for plain set, pre-increment set,
		/// post-increment set and get, with their ids resolved once at construction, how many
		/// consecutive index children one call consumes, and whether intermediate getter calls
		/// receive an extra constant 1 argument.
		/// </summary>
		private sealed class AccessorInfo
		{
			private string lValFunc;

			private int lValFuncId;

			private string lValPreFunc;

			private int lValPreFuncId;

			private string lValPostFunc;

			private int lValPostFuncId;

			private string rValFunc;

			private int rValFuncId;

			private int numDimensions;

			private bool prepareArray;

			public string LValFunc
			{
				get
				{
					return lValFunc;
				}
				set
				{
					lValFunc = value;
				}
			}

			public int LValFuncId
			{
				get
				{
					return lValFuncId;
				}
				set
				{
					lValFuncId = value;
				}
			}

			public string LValPreFunc
			{
				get
				{
					return lValPreFunc;
				}
				set
				{
					lValPreFunc = value;
				}
			}

			public int LValPreFuncId
			{
				get
				{
					return lValPreFuncId;
				}
				set
				{
					lValPreFuncId = value;
				}
			}

			public string LValPostFunc
			{
				get
				{
					return lValPostFunc;
				}
				set
				{
					lValPostFunc = value;
				}
			}

			public int LValPostFuncId
			{
				get
				{
					return lValPostFuncId;
				}
				set
				{
					lValPostFuncId = value;
				}
			}

			public string RValFunc
			{
				get
				{
					return rValFunc;
				}
				set
				{
					rValFunc = value;
				}
			}

			public int RValFuncId
			{
				get
				{
					return rValFuncId;
				}
				set
				{
					rValFuncId = value;
				}
			}

			public int NumDimensions
			{
				get
				{
					return numDimensions;
				}
				set
				{
					numDimensions = value;
				}
			}

			public bool PrepareArray
			{
				get
				{
					return prepareArray;
				}
				set
				{
					prepareArray = value;
				}
			}

			/// <summary>
			/// Every name is resolved to a builtin id immediately, so GMLCompile.BuiltinFunctions
			/// has to be populated before the outer class's static constructor runs, otherwise each
			/// id ends up -1.
			/// </summary>
			public AccessorInfo(string setFunc, string preFunc, string postFunc, string getFunc, int dimensions, bool prepare = false)
			{
				LValFunc = setFunc;
				LValFuncId = LookupFunctionId(setFunc);
				LValPreFunc = preFunc;
				LValPreFuncId = LookupFunctionId(preFunc);
				LValPostFunc = postFunc;
				LValPostFuncId = LookupFunctionId(postFunc);
				RValFunc = getFunc;
				RValFuncId = LookupFunctionId(getFunc);
				NumDimensions = dimensions;
				PrepareArray = prepare;
			}

			/// <summary>
			/// TryGetValue keeps an unknown name from throwing; -1 is stored as the id while the
			/// name text is still placed on the generated call.
			/// </summary>
			private int LookupFunctionId(string name)
			{
				if (GMLCompile.BuiltinFunctions.TryGetValue(name, out BuiltinFunction function))
				{
					return function.Id;
				}
				return -1;
			}
		}

		/// <summary>
		/// Accessors keyed by the ArrayToken tag of an index child; GetAccessor checks this table
		/// before secondaryAccessors.
		/// </summary>
		private static Dictionary<eToken, AccessorInfo> primaryAccessors;

		/// <summary>
		/// Fallback table holding only the two-dimensional grid accessor, consulted when
		/// primaryAccessors has no entry for the tag.
		/// </summary>
		private static Dictionary<eToken, AccessorInfo> secondaryAccessors;

		/// <summary>
		/// Used for an unresolved index that is not kept as an 'argument' index, and for any
		/// eArrayOpen-tagged index under an eArrayRef; it is the only accessor in this class with
		/// PrepareArray set.
		/// </summary>
		private static AccessorInfo defaultArrayAccessor;

		/// <summary>
		/// Two-dimensional array accessor, chosen by GetAccessor only for the first index child
		/// when its ArrayToken is 1026.
		/// </summary>
		private static AccessorInfo array2DAccessor;

		/// <summary>
		/// Maps each compound assignment token to the binary operator token and text used to
		/// rebuild x op= y as x = x op y; ??= maps to a null-coalesce node instead of a binary one.
		/// </summary>
		private static Dictionary<eToken, KeyValuePair<eToken, string>> compoundOperators;

		private static Dictionary<string, GMLToken> tokensByName;

		/// <summary>
		/// Tags that mark an index as accessor syntax; HasAccessor uses them to decide whether a
		/// subtree needs rewriting. Several of them, such as the typed byte, word, dword, float and
		/// double array opens, have no entry in either accessor table, so GetAccessor returns null
		/// for them.
		/// </summary>
		private bool IsAccessorOpenToken(eToken token)
		{
			switch (token)
			{
			case eToken.eMapArrayOpen:
			case eToken.eGridArrayOpen:
			case eToken.eListArrayOpen:
			case eToken.eUnsignedByteArrayOpen:
			case eToken.eUnsignedWordArrayOpen:
			case eToken.eUnsignedDwordArrayOpen:
			case eToken.eByteArrayOpen:
			case eToken.eWordArrayOpen:
			case eToken.eDwordArrayOpen:
			case eToken.eFloatArrayOpen:
			case eToken.eDoubleArrayOpen:
			case eToken.eBaseArrayOpen:
			case eToken.eBaseArrayOpen2:
			case eToken.eStructArrayOpen:
				return true;
			default:
				return false;
			}
		}

		/// <summary>
		/// Builds a copy of the tree in which each pre or post increment node is replaced by a copy
		/// of its operand; callers use it to read a target's current value without repeating
		/// increments that sit in its index expressions.
		/// </summary>
		private GMLToken StripIncrements(GMLToken token)
		{
			GMLToken result = null;
			if (token.Token == eToken.ePre || token.Token == eToken.ePost)
			{
				result = new GMLToken(token.Children[0]);
			}
			else
			{
				result = new GMLToken(token);
				for (int i = 0; i < result.Children.Count; i++)
				{
					result.Children[i] = StripIncrements(result.Children[i]);
				}
			}
			return result;
		}

		/// <summary>
		/// Depth-first search that stops at the first ePre or ePost node, the root itself included.
		/// </summary>
		private bool ContainsIncrement(GMLToken token)
		{
			bool found = token.Token == eToken.ePre || token.Token == eToken.ePost;
			int index = 0;
			while (!found && index < token.Children.Count)
			{
				found = ContainsIncrement(token.Children[index]);
				index++;
			}
			return found;
		}

		/// <summary>
		/// Returns the very same token when there is nothing to strip, so a copy is only built when
		/// an increment is present; null passes straight through.
		/// </summary>
		private GMLToken WithoutIncrements(GMLToken token)
		{
			if (token == null)
			{
				return token;
			}
			GMLToken result = token;
			if (ContainsIncrement(token))
			{
				result = StripIncrements(token);
			}
			return result;
		}

		/// <summary>
		/// Yields the Id of an eArrayRef or eStructArrayOpen token, follows a dot node through its
		/// second child, and gives 0 for anything else; setter calls store this in Value.ValueL.
		/// </summary>
		private long GetReferenceId(GMLToken token)
		{
			long result = 0L;
			switch (token.Token)
			{
			case eToken.eArrayRef:
			case eToken.eStructArrayOpen:
				result = token.Id;
				break;
			case eToken.eDot:
				result = GetReferenceId(token.Children[1]);
				break;
			}
			return result;
		}

		/// <summary>
		/// Rewrites an assignment whose children are target, operator and value. A target whose
		/// subtree needs accessor rewriting becomes a chain of getter calls ending in a setter, an
		/// eArrayRef target becomes a chain built from its index children, and any other target
		/// goes to the base implementation. Operators other than = and the nine compound forms
		/// leave the token unchanged.
		/// </summary>
		protected override GMLToken RewriteAssign(GMLToken token)
		{
			GMLToken target = token.Children[0];
			if (NeedsRewrite(target))
			{
				// The value is rewritten up front; it ends up either as the setter's value
				// argument or, for a compound operator, as the right operand of the rebuilt
				// expression.
				GMLToken newValue = RewriteExpression(token.Children[2]);
				switch (token.Children[1].Token)
				{
				case eToken.eAssign:
					break;
				case eToken.eAssignPlus:
				case eToken.eAssignMinus:
				case eToken.eAssignTimes:
				case eToken.eAssignDivide:
				case eToken.eAssignOr:
				case eToken.eAssignAnd:
				case eToken.eAssignXor:
				case eToken.eAssignMod:
				case eToken.eNullCoalesceAssign:
				{
					// Reads the current value from a stripped copy, so for a target indexed by i++
					// the increment survives only in the setter's index argument and is not
					// applied again by the read.
					GMLToken current = RewriteToken(WithoutIncrements(new GMLToken(token.Children[0])));
					KeyValuePair<eToken, string> op = compoundOperators[token.Children[1].Token];
					if (op.Key == eToken.eNullCoalesce)
					{
						// For ??= the value becomes current ?? value, a two-child eNullCoalesce
						// node.
						GMLToken coalesce = new GMLToken(token)
						{
							ArrayToken = 0,
							Token = eToken.eNullCoalesce,
							Text = op.Value
						};
						coalesce.Children.Clear();
						coalesce.Children.Add(current);
						coalesce.Children.Add(newValue);
						// The operator turns into plain = because the compound part now lives
						// inside the value; this matters when the assignment node itself survives,
						// as in the index-free case below.
						token.Children[1].Token = eToken.eAssign;
						token.Children[1].Text = "=";
						newValue = coalesce;
					}
					else
					{
						// Other compound forms become a three-child eBinary node of current value,
						// operator token and new value, so a -= 3 yields current - 3 as the value.
						GMLToken operatorToken = new GMLToken(token)
						{
							ArrayToken = 0,
							Token = op.Key,
							Text = op.Value
						};
						operatorToken.Children.Clear();
						GMLToken binary = new GMLToken(token)
						{
							ArrayToken = 0,
							Token = eToken.eBinary,
							Text = op.Value
						};
						binary.Children.Clear();
						binary.Children.Add(current);
						binary.Children.Add(operatorToken);
						binary.Children.Add(newValue);
						token.Children[1].Token = eToken.eAssign;
						token.Children[1].Text = "=";
						newValue = binary;
					}
					break;
				}
				default:
					return token;
				}
				// From here the target is split into an instance chain, which the calls will wrap,
				// and the node whose children are the index expressions.
				target = new GMLToken(target);
				long id = GetReferenceId(token.Children[0]);
				GMLToken chain = null;
				GMLToken tail = null;
				switch (token.Children[0].Token)
				{
				case eToken.eDot:
				{
					// For a dot target every part but the last is rewritten into the instance
					// chain; the last part supplies the indices, and an index-free copy of it is
					// appended as the chain's member so 'argument' indices can still hang off it.
					chain = RewriteDotChain(new GMLToken(token.Children[0]), token.Children[0].Children.Count - 2);
					target = new GMLToken(token.Children[0].Children[token.Children[0].Children.Count - 1]);
					GMLToken member = new GMLToken(target)
					{
						ArrayToken = 0,
						Value = new TokenValue()
					};
					member.Children.Clear();
					chain.Children.Add(member);
					tail = member;
					break;
				}
				case eToken.eVariable:
				case eToken.eConstant:
					// A plain variable or constant becomes an index-free copy with a numeric
					// value: -7 when the current function signature has an argument of that name,
					// otherwise -1.
					chain = new GMLToken(token.Children[0])
					{
						Value = new TokenValue
						{
							Kind = eKind.eNumber
						}
					};
					chain.Value.ValueI = ((CurrentSignature != null && CurrentSignature.ArgumentNames.Contains(token.Children[0].Text)) ? (-7) : (-1));
					chain.Children.Clear();
					tail = chain;
					break;
				}
				// Without index children there is nothing to call, so the assignment node is kept
				// and only its target and value are replaced.
				if (target.Children.Count == 0)
				{
					token.Children[0] = chain;
					token.Children[2] = newValue;
				}
				else
				{
					// Walks the index children left to right, each accessor consuming
					// NumDimensions of them. If GetAccessor resolves index k of m to the map
					// accessor and the next index 2 to the list accessor, i=0 builds
					// ds_map_find_value(m, k, result) since 0+1 < 2, and i=1 builds
					// ds_list_set(that call, 2, value, result) since 1+1 >= 2; the outer call is
					// returned.
					AccessorInfo accessor = null;
					int i = 0;
					while (i < target.Children.Count)
					{
						accessor = GetAccessor(target.Children[i], i);
						if (accessor != null)
						{
							GMLToken call = new GMLToken(target)
							{
								Token = eToken.eFunction,
								Type = eVM_Type.eVMT_Variable,
								Value = new TokenValue(),
								ArrayToken = 0,
								Children = new List<GMLToken>()
							};
							call.Children.Add(chain);
							for (int j = 0; j < accessor.NumDimensions; j++)
							{
								call.Children.Add(RewriteExpression(target.Children[i + j]));
							}
							// The group that reaches the last index is the write and carries the
							// reference id and new value; earlier groups are reads whose result
							// becomes the container of the next call.
							if (i + accessor.NumDimensions >= target.Children.Count)
							{
								call.Text = accessor.LValFunc;
								call.Id = accessor.LValFuncId;
								call.Value.ValueL = id;
								call.Children.Add(newValue);
							}
							else
							{
								call.Text = accessor.RValFunc;
								call.Id = accessor.RValFuncId;
								if (accessor.PrepareArray)
								{
									GMLToken one = new GMLToken(token)
									{
										Token = eToken.eConstant,
										Text = "1",
										Value = 
										{
											Kind = eKind.eNumber,
											ValueI = 1.0
										}
									};
									one.Children.Clear();
									call.Children.Add(one);
								}
							}
							GMLToken result = new GMLToken(call)
							{
								Token = eToken.eVariable
							};
							result.Children.Clear();
							call.Children.Add(result);
							chain = call;
							tail = chain;
							i += accessor.NumDimensions;
							continue;
						}
						// An unresolved index whose own text is 'argument' is kept as a raw index,
						// attached to the tail, the member, variable or call produced last.
						if (target.Children[i].Text == "argument")
						{
							tail.Children.Add(target.Children[i]);
						}
						else
						{
							// Any other unresolved index is handled as a one-dimensional array
							// index: a getter while more indices follow, a setter with the new
							// value at the last one, with the reference id stored on both.
							accessor = defaultArrayAccessor;
							GMLToken call = new GMLToken(target)
							{
								Token = eToken.eFunction,
								Type = eVM_Type.eVMT_Variable,
								Value = new TokenValue(),
								ArrayToken = 0,
								Children = new List<GMLToken>()
							};
							call.Children.Add(chain);
							call.Children.Add(RewriteExpression(target.Children[i]));
							if (i + 1 < target.Children.Count)
							{
								call.Text = accessor.RValFunc;
								call.Id = accessor.RValFuncId;
							}
							else
							{
								call.Text = accessor.LValFunc;
								call.Id = accessor.LValFuncId;
								call.Children.Add(newValue);
							}
							call.Value.ValueL = id;
							GMLToken result = new GMLToken(call)
							{
								Token = eToken.eVariable
							};
							result.Children.Clear();
							call.Children.Add(result);
							chain = call;
							tail = chain;
						}
						i++;
					}
					// The outermost call replaces the whole assignment node.
					token = chain;
				}
			}
			else if (target.Token == eToken.eArrayRef)
			{
				// An eArrayRef target keeps its container in child 0 and index groups from child
				// 1; compound handling mirrors the branch above, except that the operator child is
				// left as it is, since the node is replaced by calls whenever at least one index
				// follows.
				GMLToken newValue = RewriteExpression(token.Children[2]);
				long id = GetReferenceId(token.Children[0]);
				switch (token.Children[1].Token)
				{
				case eToken.eAssign:
					break;
				case eToken.eAssignPlus:
				case eToken.eAssignMinus:
				case eToken.eAssignTimes:
				case eToken.eAssignDivide:
				case eToken.eAssignOr:
				case eToken.eAssignAnd:
				case eToken.eAssignXor:
				case eToken.eAssignMod:
				case eToken.eNullCoalesceAssign:
				{
					GMLToken current = RewriteToken(WithoutIncrements(new GMLToken(token.Children[0])));
					KeyValuePair<eToken, string> op = compoundOperators[token.Children[1].Token];
					if (op.Key == eToken.eNullCoalesce)
					{
						GMLToken coalesce = new GMLToken(token)
						{
							ArrayToken = 0,
							Token = eToken.eNullCoalesce,
							Text = op.Value
						};
						coalesce.Children.Clear();
						coalesce.Children.Add(current);
						coalesce.Children.Add(newValue);
						newValue = coalesce;
					}
					else
					{
						GMLToken operatorToken = new GMLToken(token)
						{
							ArrayToken = 0,
							Token = op.Key,
							Text = op.Value
						};
						operatorToken.Children.Clear();
						GMLToken binary = new GMLToken(token)
						{
							ArrayToken = 0,
							Token = eToken.eBinary,
							Text = op.Value
						};
						binary.Children.Clear();
						binary.Children.Add(current);
						binary.Children.Add(operatorToken);
						binary.Children.Add(newValue);
						newValue = binary;
					}
					break;
				}
				default:
					return token;
				}
				GMLToken arrayRef = target;
				// The container is rewritten once and becomes the first argument of the first
				// call.
				GMLToken source = RewriteExpression(arrayRef.Children[0]);
				AccessorInfo accessor = null;
				int i = 1;
				while (i < arrayRef.Children.Count)
				{
					// An eArrayOpen-tagged index always uses the default array accessor; other
					// tags go through GetAccessor with a position counted from 1, so GetAccessor's
					// 1026 rule, which needs position 0, cannot apply here.
					accessor = ((arrayRef.Children[i].ArrayToken == (int)eToken.eArrayOpen) ? defaultArrayAccessor : GetAccessor(arrayRef.Children[i], i));
					GMLToken call = new GMLToken(token)
					{
						Token = eToken.eFunction,
						Type = eVM_Type.eVMT_Variable,
						ArrayToken = 0,
						Value = new TokenValue(),
						Children = new List<GMLToken>()
					};
					call.Value = new TokenValue();
					call.ArrayToken = 0;
					call.Children.Add(source);
					for (int j = 0; j < accessor.NumDimensions; j++)
					{
						call.Children.Add(RewriteExpression(arrayRef.Children[i + j]));
					}
					// The last group becomes the setter; earlier groups become getters, with a
					// constant 1 appended when the accessor has PrepareArray set.
					if (i + accessor.NumDimensions >= arrayRef.Children.Count)
					{
						call.Text = accessor.LValFunc;
						call.Id = accessor.LValFuncId;
						call.Value.ValueL = id;
						call.Children.Add(newValue);
					}
					else
					{
						call.Text = accessor.RValFunc;
						call.Id = accessor.RValFuncId;
						if (accessor.PrepareArray)
						{
							GMLToken one = new GMLToken(token)
							{
								Token = eToken.eConstant,
								Text = "1",
								Value = 
								{
									Kind = eKind.eNumber,
									ValueI = 1.0
								}
							};
							one.Children.Clear();
							call.Children.Add(one);
						}
					}
					GMLToken result = new GMLToken(call)
					{
						Token = eToken.eVariable
					};
					result.Children.Clear();
					call.Children.Add(result);
					i += accessor.NumDimensions;
					// Each call becomes the source of the next group, so the final token is the
					// outermost setter.
					source = call;
					token = call;
				}
			}
			else
			{
				token = base.RewriteAssign(token);
			}
			return token;
		}

		/// <summary>
		/// Resolution order: the 2D array accessor for a first index tagged 1026, then
		/// primaryAccessors, then secondaryAccessors; null when no table knows the tag. The
		/// variable and assignment paths react to null by falling back to the default array
		/// accessor or keeping an 'argument' index.
		/// </summary>
		private AccessorInfo GetAccessor(GMLToken token, int position)
		{
			AccessorInfo result = null;
			if (position == 0 && token.ArrayToken == 1026)
			{
				result = array2DAccessor;
			}
			else if (!primaryAccessors.TryGetValue((eToken)token.ArrayToken, out result))
			{
				secondaryAccessors.TryGetValue((eToken)token.ArrayToken, out result);
			}
			return result;
		}

		/// <summary>
		/// Searches the subtree for any node tagged with an accessor open token, returning at the
		/// first hit. Function calls and declarations answer false and are not entered, so accessor
		/// syntax inside call arguments does not make the enclosing expression need rewriting.
		/// </summary>
		private bool HasAccessor(GMLToken token)
		{
			bool result = false;
			switch (token.Token)
			{
			default:
				result = IsAccessorOpenToken((eToken)token.ArrayToken);
				if (!result)
				{
					foreach (GMLToken child in token.Children)
					{
						if (result = HasAccessor(child))
						{
							return result;
						}
					}
				}
				break;
			case eToken.eFunction:
			case eToken.eFunctionDecl:
				break;
			}
			return result;
		}

		/// <summary>
		/// Uses the same boundary as HasAccessor: function calls and declarations are not searched.
		/// </summary>
		private bool ChildNeedsRewrite(GMLToken token)
		{
			bool result = false;
			switch (token.Token)
			{
			default:
				foreach (GMLToken child in token.Children)
				{
					if (result = NeedsRewrite(child))
					{
						return result;
					}
				}
				break;
			case eToken.eFunction:
			case eToken.eFunctionDecl:
				break;
			}
			return result;
		}

		/// <summary>
		/// A variable, or the constant 'self', qualifies itself when it has index children, a
		/// numeric value kind and an accessor tag somewhere below it; otherwise any qualifying
		/// descendant makes the whole token need rewriting, which is how dot chains and array
		/// references holding such variables are caught.
		/// </summary>
		private bool NeedsRewrite(GMLToken token)
		{
			if ((token.Token == eToken.eVariable || (token.Token == eToken.eConstant && token.Text == "self")) && token.Children.Count > 0 && token.Value.Kind == eKind.eNumber && HasAccessor(token))
			{
				return true;
			}
			return ChildNeedsRewrite(token);
		}

		/// <summary>
		/// Turns a variable read into nested getter calls. scope holds the already rewritten parts
		/// before this variable in a dot chain; when it is non-empty the instance becomes an eDot
		/// node of those parts plus an index-free copy of the variable, and the -7 value cannot be
		/// chosen because it needs an empty scope.
		/// </summary>
		private GMLToken RewriteVariable(GMLToken token, List<GMLToken> scope)
		{
			if (NeedsRewrite(token))
			{
				GMLToken variable = token;
				GMLToken chain = new GMLToken(token)
				{
					Value = new TokenValue
					{
						Kind = eKind.eNumber,
						ValueI = ((CurrentSignature != null && scope.Count == 0 && CurrentSignature.ArgumentNames.Contains(token.Text)) ? (-7) : (-1))
					},
					ArrayToken = 0
				};
				chain.Children.Clear();
				GMLToken tail = chain;
				if (scope.Count > 0)
				{
					chain.Token = eToken.eDot;
					chain.Children.AddRange(scope);
					GMLToken member = new GMLToken(token)
					{
						Value = new TokenValue(),
						ArrayToken = 0
					};
					member.Children.Clear();
					chain.Children.Add(member);
					tail = member;
				}
				// Same walk as in RewriteAssign but every group is a getter; a constant 1 is
				// appended only when the accessor has PrepareArray and more indices follow the
				// group.
				AccessorInfo accessor = null;
				int i = 0;
				while (i < variable.Children.Count)
				{
					accessor = GetAccessor(token.Children[i], i);
					if (accessor != null)
					{
						GMLToken call = new GMLToken(variable)
						{
							Token = eToken.eFunction,
							Type = eVM_Type.eVMT_Variable,
							Text = accessor.RValFunc,
							Id = accessor.RValFuncId,
							ArrayToken = 0,
							Value = new TokenValue(),
							Children = new List<GMLToken>()
						};
						call.Children.Add(chain);
						for (int j = 0; j < accessor.NumDimensions; j++)
						{
							GMLToken index = RewriteExpression(variable.Children[i + j]);
							call.Children.Add(index);
						}
						if (accessor.PrepareArray && i + accessor.NumDimensions < variable.Children.Count)
						{
							GMLToken one = new GMLToken(token)
							{
								Token = eToken.eConstant,
								Text = "1",
								Value = 
								{
									Kind = eKind.eNumber,
									ValueI = 1.0
								}
							};
							one.Children.Clear();
							call.Children.Add(one);
						}
						GMLToken result = new GMLToken(call)
						{
							Token = eToken.eVariable
						};
						result.Children.Clear();
						call.Children.Add(result);
						i += accessor.NumDimensions;
						chain = call;
						tail = chain;
					}
					else
					{
						// Here the 'argument' test is made on the variable's own name, so every
						// unresolved index of argument stays a raw index on the tail, while other
						// variables get one default array getter per unresolved index.
						if (variable.Text != "argument")
						{
							accessor = defaultArrayAccessor;
							GMLToken call = new GMLToken(variable)
							{
								Token = eToken.eFunction,
								Type = eVM_Type.eVMT_Variable,
								Value = new TokenValue(),
								ArrayToken = 0,
								Children = new List<GMLToken>()
							};
							call.Children.Add(chain);
							call.Children.Add(RewriteExpression(variable.Children[i]));
							call.Text = accessor.RValFunc;
							call.Id = accessor.RValFuncId;
							GMLToken result = new GMLToken(call)
							{
								Token = eToken.eVariable
							};
							result.Children.Clear();
							call.Children.Add(result);
							chain = call;
							tail = chain;
						}
						else
						{
							tail.Children.Add(token.Children[i]);
						}
						i++;
					}
				}
				token = chain;
			}
			else
			{
				// Reached when the variable does not qualify in NeedsRewrite, for example the
				// constant 'other' or a non-numeric value kind, yet its first index is tagged as
				// accessor syntax. Only the accessor of that first index is applied, and its index
				// expressions are used as they stand.
				if (token.Children.Count > 0 && IsAccessorOpenToken((eToken)((token.Children.Count > 0) ? token.Children[0].ArrayToken : token.ArrayToken)))
				{
					GMLToken variable = token;
					AccessorInfo accessor = ((token.Children.Count > 0) ? GetAccessor(token.Children[0], 0) : GetAccessor(token, 0));
					if (accessor != null)
					{
						// The instance argument is -1 for the constant 'self', -2 for any other
						// constant and an empty value for a variable.
						GMLToken instance = new GMLToken(token)
						{
							Value = ((token.Token == eToken.eConstant) ? ((!(token.Text == "self")) ? new TokenValue(-2.0) : new TokenValue(-1.0)) : new TokenValue()),
							ArrayToken = 0
						};
						instance.Children.Clear();
						GMLToken call = new GMLToken(variable)
						{
							Token = eToken.eFunction,
							Type = eVM_Type.eVMT_Variable,
							Text = accessor.RValFunc,
							Id = accessor.RValFuncId,
							ArrayToken = 0,
							Value = new TokenValue(),
							Children = new List<GMLToken>()
						};
						call.Children.Add(instance);
						for (int i = 0; i < accessor.NumDimensions; i++)
						{
							GMLToken index = variable.Children[i];
							call.Children.Add(index);
						}
						if (accessor.PrepareArray && accessor.NumDimensions < variable.Children.Count)
						{
							GMLToken one = new GMLToken(token)
							{
								Token = eToken.eConstant,
								Text = "1",
								Value = 
								{
									Kind = eKind.eNumber,
									ValueI = 1.0
								}
							};
							one.Children.Clear();
							call.Children.Add(one);
						}
						GMLToken result = new GMLToken(call)
						{
							Token = eToken.eVariable
						};
						result.Children.Clear();
						call.Children.Add(result);
						token = call;
					}
					else
					{
						// base.RewriteVariableTarget is called rather than the override, because
						// the override routes back through RewriteToken into this method and would
						// recurse without end.
						token = base.RewriteVariableTarget(token);
					}
				}
				else
				{
					token = base.RewriteVariableTarget(token);
				}
			}
			return token;
		}

		/// <summary>
		/// Rewrites parts 0..lastIndex of a dot node and drops any later parts; assignment and
		/// increment callers pass Count-2 so they can handle the final member themselves. For a.b[?
		/// k].c with lastIndex 2: a is copied into scope; b[? k] is rewritten with scope [a] into a
		/// getter call on a.b, a is removed, lastIndex becomes 1 and the loop resumes at index 1,
		/// where c is copied, giving a dot node of (call, c).
		/// </summary>
		private GMLToken RewriteDotChain(GMLToken token, int lastIndex)
		{
			List<GMLToken> scope = new List<GMLToken>();
			for (int i = 0; i <= lastIndex; i++)
			{
				GMLToken part = token.Children[i];
				if (NeedsRewrite(part))
				{
					GMLToken rewritten = RewriteToken(part, scope);
					// The scope parts were already added to the rewritten chain, so the list can
					// be reset to hold only the new call.
					scope.Clear();
					token.Children.RemoveRange(0, i);
					token.Children[0] = rewritten;
					lastIndex -= i;
					// Setting i to 0 lets the loop's increment move on to index 1, the part right
					// after the rewritten one.
					i = 0;
					scope.Add(rewritten);
				}
				else
				{
					GMLToken copy = new GMLToken(RewriteToken(part));
					token.Children[i] = copy;
					scope.Add(copy);
				}
			}
			// Trimming and the single-child collapse exclude each other: a chain trimmed down to
			// one part in this call stays a dot node.
			if (token.Children.Count > lastIndex + 1)
			{
				token.Children.RemoveRange(lastIndex + 1, token.Children.Count - (lastIndex + 1));
			}
			else if (token.Children.Count == 1)
			{
				token = token.Children[0];
			}

			return token;
		}

		/// <summary>
		/// Only the constants self and other are routed into RewriteToken, where RewriteVariable
		/// can turn their indexed forms into getter calls; other constants use the base handling.
		/// </summary>
		protected override GMLToken RewriteConstant(GMLToken token)
		{
			if (!(token.Text == "self") && !(token.Text == "other"))
			{
				return base.RewriteConstant(token);
			}
			return RewriteToken(token);
		}

		/// <summary>
		/// Routes every variable target through RewriteToken, which is why RewriteVariable must
		/// call the base version for its own fallback.
		/// </summary>
		protected override GMLToken RewriteVariableTarget(GMLToken token)
		{
			return RewriteToken(token);
		}

		/// <summary>
		/// Dispatches read rewriting by node kind; eVariableSimple and unlisted kinds come back
		/// unchanged. A null scope becomes an empty list so RewriteVariable can test its Count.
		/// </summary>
		protected GMLToken RewriteToken(GMLToken token, List<GMLToken> scope = null)
		{
			switch (token.Token)
			{
			case eToken.eArrayRef:
				token = RewriteArrayRef(token);
				break;
			case eToken.eDot:
				token = RewriteDotChain(token, token.Children.Count - 1);
				break;
			case eToken.eFunction:
				token = RewriteFunction(token);
				break;
			case eToken.eConstant:
			case eToken.eVariable:
			{
				if (scope == null)
				{
					scope = new List<GMLToken>();
				}
				token = RewriteVariable(token, scope);
				break;
			}
			case eToken.eVariableSimple:
				break;
			}
			return token;
		}

		/// <summary>
		/// Lets the base rewrite the array reference first, then replaces it with getter calls, one
		/// per index group, each wrapping the previous call as its container. For the default array
		/// accessor, the only one with PrepareArray, the flag 1 is added when another index child
		/// follows.
		/// </summary>
		protected override GMLToken RewriteArrayRef(GMLToken token)
		{
			token = base.RewriteArrayRef(token);
			GMLToken arrayRef = token;
			GMLToken source = RewriteExpression(arrayRef.Children[0]);
			AccessorInfo accessor = null;
			// The step uses NumDimensions of the accessor chosen inside the body, so a
			// two-dimensional accessor skips both of its index children.
			for (int i = 1; i < arrayRef.Children.Count; i = i + accessor.NumDimensions)
			{
				accessor = ((arrayRef.Children[i].ArrayToken == (int)eToken.eArrayOpen) ? defaultArrayAccessor : GetAccessor(arrayRef.Children[i], i));
				GMLToken call = new GMLToken(token)
				{
					Token = eToken.eFunction,
					Type = eVM_Type.eVMT_Variable,
					Text = accessor.RValFunc,
					Id = accessor.RValFuncId,
					ArrayToken = 0,
					Value = new TokenValue(),
					Children = new List<GMLToken>()
				};
				call.Value = new TokenValue();
				call.ArrayToken = 0;
				call.Children.Add(source);
				for (int j = 0; j < accessor.NumDimensions; j++)
				{
					GMLToken index = RewriteExpression(arrayRef.Children[i + j]);
					call.Children.Add(index);
				}
				if (accessor.PrepareArray && i < arrayRef.Children.Count - 1)
				{
					GMLToken one = new GMLToken(token)
					{
						Token = eToken.eConstant,
						Text = "1",
						Value = 
						{
							Kind = eKind.eNumber,
							ValueI = 1.0
						}
					};
					one.Children.Clear();
					call.Children.Add(one);
				}
				GMLToken result = new GMLToken(call)
				{
					Token = eToken.eVariable
				};
				result.Children.Clear();
				call.Children.Add(result);
				source = call;
				token = call;
			}
			return token;
		}

		/// <summary>
		/// Rewrites an increment or decrement on an indexed target into a pre-increment setter
		/// whose value is current plus or minus 1, built as in RewriteAssign but with LValPreFunc
		/// for the final group. Any operator text other than '++' is treated as a decrement, and
		/// flag is only passed on when delegating to the base.
		/// </summary>
		protected override GMLToken RewritePrefix(GMLToken token, bool flag)
		{
			GMLToken target = token.Children[0];
			if (NeedsRewrite(target))
			{
				GMLToken current = RewriteToken(WithoutIncrements(new GMLToken(token.Children[0])));
				long id = GetReferenceId(token.Children[0]);
				GMLToken one = new GMLToken(token)
				{
					Token = eToken.eConstant,
					Text = "1",
					Value = 
					{
						Kind = eKind.eNumber,
						ValueI = 1.0
					}
				};
				one.Children.Clear();
				eToken operatorKind = eToken.ePlus;
				string operatorText = "+";
				if (token.Text != "++")
				{
					operatorKind = eToken.eMinus;
					operatorText = "-";
				}
				GMLToken operatorToken = new GMLToken(token)
				{
					Value = ((token.Token == eToken.eConstant) ? ((!(token.Text == "self")) ? new TokenValue(-2.0) : new TokenValue(-1.0)) : new TokenValue()),
					Token = operatorKind,
					Text = operatorText
				};
				operatorToken.Children.Clear();
				GMLToken binary = new GMLToken(token)
				{
					Token = eToken.eBinary,
					Text = operatorText,
					ArrayToken = 0
				};
				binary.Children.Clear();
				binary.Children.Add(current);
				binary.Children.Add(operatorToken);
				binary.Children.Add(one);
				GMLToken newValue = new GMLToken(binary);
				target = new GMLToken(target);
				GMLToken chain = null;
				GMLToken tail = null;
				switch (token.Children[0].Token)
				{
				case eToken.eDot:
				{
					chain = RewriteDotChain(new GMLToken(token.Children[0]), token.Children[0].Children.Count - 2);
					target = token.Children[0].Children[token.Children[0].Children.Count - 1];
					GMLToken member = new GMLToken(target)
					{
						ArrayToken = 0,
						Value = new TokenValue()
					};
					member.Children.Clear();
					chain.Children.Add(member);
					tail = member;
					break;
				}
				case eToken.eVariable:
				case eToken.eConstant:
					chain = new GMLToken(token.Children[0])
					{
						Value = new TokenValue
						{
							Kind = eKind.eNumber
						}
					};
					chain.Value.ValueI = ((CurrentSignature != null && CurrentSignature.ArgumentNames.Contains(token.Children[0].Text)) ? (-7) : (-1));
					chain.Children.Clear();
					tail = chain;
					break;
				}
				// With no index children the prefix node is kept and its operand is replaced by
				// the rewritten read.
				if (target.Children.Count == 0)
				{
					token.Children[0] = current;
				}
				else
				{
					AccessorInfo accessor = null;
					int i = 0;
					while (i < target.Children.Count)
					{
						accessor = GetAccessor(target.Children[i], i);
						if (accessor != null)
						{
							GMLToken call = new GMLToken(target)
							{
								Token = eToken.eFunction,
								Type = eVM_Type.eVMT_Variable,
								Value = new TokenValue(),
								ArrayToken = 0,
								Children = new List<GMLToken>()
							};
							call.Children.Add(chain);
							for (int j = 0; j < accessor.NumDimensions; j++)
							{
								call.Children.Add(RewriteExpression(target.Children[i + j]));
							}
							if (i + accessor.NumDimensions >= target.Children.Count)
							{
								call.Text = accessor.LValPreFunc;
								call.Id = accessor.LValPreFuncId;
								call.Value.ValueL = id;
								call.Children.Add(newValue);
							}
							else
							{
								call.Text = accessor.RValFunc;
								call.Id = accessor.RValFuncId;
								if (accessor.PrepareArray)
								{
									GMLToken prepareFlag = new GMLToken(token)
									{
										Token = eToken.eConstant,
										Text = "1",
										Value = 
										{
											Kind = eKind.eNumber,
											ValueI = 1.0
										}
									};
									prepareFlag.Children.Clear();
									call.Children.Add(prepareFlag);
								}
							}
							GMLToken result = new GMLToken(call)
							{
								Token = eToken.eVariable
							};
							result.Children.Clear();
							call.Children.Add(result);
							chain = call;
							tail = chain;
							i += accessor.NumDimensions;
						}
						else
						{
							// As in RewriteAssign, the 'argument' test looks at the index child's
							// text, not at the variable name.
							if (target.Children[i].Text != "argument")
							{
								accessor = defaultArrayAccessor;
								GMLToken call = new GMLToken(target)
								{
									Token = eToken.eFunction,
									Type = eVM_Type.eVMT_Variable,
									Value = new TokenValue(),
									ArrayToken = 0,
									Children = new List<GMLToken>()
								};
								call.Children.Add(chain);
								call.Children.Add(RewriteExpression(target.Children[i]));
								if (i + 1 < target.Children.Count)
								{
									call.Text = accessor.RValFunc;
									call.Id = accessor.RValFuncId;
								}
								else
								{
									call.Text = accessor.LValPreFunc;
									call.Id = accessor.LValPreFuncId;
									call.Children.Add(newValue);
								}
								call.Value.ValueL = id;
								GMLToken result = new GMLToken(call)
								{
									Token = eToken.eVariable
								};
								result.Children.Clear();
								call.Children.Add(result);
								chain = call;
								tail = chain;
							}
							else
							{
								tail.Children.Add(target.Children[i]);
							}
							i++;
						}
					}
					token = chain;
				}
			}
			else if (target.Token == eToken.eArrayRef)
			{
				// An eArrayRef target builds the same current plus or minus 1 value and walks
				// index groups from child 1, ending in the pre-increment setter.
				GMLToken current = RewriteToken(WithoutIncrements(new GMLToken(token.Children[0])));
				long id = GetReferenceId(token.Children[0]);
				GMLToken one = new GMLToken(token)
				{
					Token = eToken.eConstant,
					Text = "1",
					Value = 
					{
						Kind = eKind.eNumber,
						ValueI = 1.0
					}
				};
				one.Children.Clear();
				eToken operatorKind = eToken.ePlus;
				string operatorText = "+";
				if (token.Text != "++")
				{
					operatorKind = eToken.eMinus;
					operatorText = "-";
				}
				GMLToken operatorToken = new GMLToken(token)
				{
					Value = new TokenValue(),
					Token = operatorKind,
					Text = operatorText
				};
				operatorToken.Children.Clear();
				GMLToken binary = new GMLToken(token)
				{
					Token = eToken.eBinary,
					Text = operatorText,
					ArrayToken = 0
				};
				binary.Children.Clear();
				binary.Children.Add(current);
				binary.Children.Add(operatorToken);
				binary.Children.Add(one);
				GMLToken newValue = new GMLToken(binary);
				GMLToken arrayRef = target;
				GMLToken source = RewriteExpression(arrayRef.Children[0]);
				AccessorInfo accessor = null;
				for (int i = 1; i < arrayRef.Children.Count; i = i + accessor.NumDimensions)
				{
					accessor = ((arrayRef.Children[i].ArrayToken == (int)eToken.eArrayOpen) ? defaultArrayAccessor : GetAccessor(arrayRef.Children[i], i));
					GMLToken call = new GMLToken(token)
					{
						Token = eToken.eFunction,
						Type = eVM_Type.eVMT_Variable,
						ArrayToken = 0,
						Value = new TokenValue(),
						Children = new List<GMLToken>()
					};
					call.Value = new TokenValue();
					call.ArrayToken = 0;
					call.Children.Add(source);
					for (int j = 0; j < accessor.NumDimensions; j++)
					{
						GMLToken index = RewriteExpression(arrayRef.Children[i + j]);
						call.Children.Add(index);
					}
					if (i + accessor.NumDimensions >= arrayRef.Children.Count)
					{
						call.Text = accessor.LValPreFunc;
						call.Id = accessor.LValPreFuncId;
						call.Value.ValueL = id;
						call.Children.Add(newValue);
					}
					else
					{
						call.Text = accessor.RValFunc;
						call.Id = accessor.RValFuncId;
						if (accessor.PrepareArray)
						{
							GMLToken prepareFlag = new GMLToken(token)
							{
								Token = eToken.eConstant,
								Text = "1",
								Value = 
								{
									Kind = eKind.eNumber,
									ValueI = 1.0
								}
							};
							prepareFlag.Children.Clear();
							call.Children.Add(prepareFlag);
						}
					}
					GMLToken result = new GMLToken(call)
					{
						Token = eToken.eVariable
					};
					result.Children.Clear();
					call.Children.Add(result);
					source = call;
					token = call;
				}
			}
			else
			{
				token = base.RewritePrefix(token, flag);
			}
			return token;
		}

		/// <summary>
		/// Mirror of RewritePrefix that ends the chain with LValPostFunc; the value argument is the
		/// same current plus or minus 1 as for prefix, and only the chosen setter function differs.
		/// </summary>
		protected override GMLToken RewritePostfix(GMLToken token, bool flag)
		{
			GMLToken target = token.Children[0];
			if (NeedsRewrite(target))
			{
				GMLToken current = RewriteToken(WithoutIncrements(new GMLToken(token.Children[0])));
				long id = GetReferenceId(token.Children[0]);
				GMLToken one = new GMLToken(token)
				{
					Token = eToken.eConstant,
					Text = "1",
					Value = 
					{
						Kind = eKind.eNumber,
						ValueI = 1.0
					}
				};
				one.Children.Clear();
				eToken operatorKind = eToken.ePlus;
				string operatorText = "+";
				if (token.Text != "++")
				{
					operatorKind = eToken.eMinus;
					operatorText = "-";
				}
				GMLToken operatorToken = new GMLToken(token)
				{
					Value = ((token.Token == eToken.eConstant) ? ((!(token.Text == "self")) ? new TokenValue(-2.0) : new TokenValue(-1.0)) : new TokenValue()),
					Token = operatorKind,
					Text = operatorText
				};
				operatorToken.Children.Clear();
				GMLToken binary = new GMLToken(token)
				{
					Token = eToken.eBinary,
					Text = operatorText,
					ArrayToken = 0
				};
				binary.Children.Clear();
				binary.Children.Add(current);
				binary.Children.Add(operatorToken);
				binary.Children.Add(one);
				GMLToken newValue = new GMLToken(binary);
				target = new GMLToken(target);
				GMLToken chain = null;
				GMLToken tail = null;
				switch (token.Children[0].Token)
				{
				case eToken.eDot:
				{
					chain = RewriteDotChain(new GMLToken(token.Children[0]), token.Children[0].Children.Count - 2);
					target = token.Children[0].Children[token.Children[0].Children.Count - 1];
					GMLToken member = new GMLToken(target)
					{
						ArrayToken = 0,
						Value = new TokenValue()
					};
					member.Children.Clear();
					chain.Children.Add(member);
					tail = member;
					break;
				}
				case eToken.eVariable:
				case eToken.eConstant:
					chain = new GMLToken(token.Children[0])
					{
						Value = new TokenValue
						{
							Kind = eKind.eNumber
						}
					};
					chain.Value.ValueI = ((CurrentSignature != null && CurrentSignature.ArgumentNames.Contains(token.Children[0].Text)) ? (-7) : (-1));
					chain.Children.Clear();
					tail = chain;
					break;
				}
				// With no index children the postfix node is kept with its operand replaced by the
				// rewritten read.
				if (target.Children.Count == 0)
				{
					token.Children[0] = current;
				}
				else
				{
					AccessorInfo accessor = null;
					int i = 0;
					while (i < target.Children.Count)
					{
						accessor = GetAccessor(target.Children[i], i);
						if (accessor != null)
						{
							GMLToken call = new GMLToken(target)
							{
								Type = eVM_Type.eVMT_Variable,
								Token = eToken.eFunction,
								Value = new TokenValue(),
								ArrayToken = 0,
								Children = new List<GMLToken>()
							};
							call.Children.Add(chain);
							for (int j = 0; j < accessor.NumDimensions; j++)
							{
								call.Children.Add(RewriteExpression(target.Children[i + j]));
							}
							if (i + accessor.NumDimensions >= target.Children.Count)
							{
								call.Text = accessor.LValPostFunc;
								call.Id = accessor.LValPostFuncId;
								call.Value.ValueL = id;
								call.Children.Add(newValue);
							}
							else
							{
								call.Text = accessor.RValFunc;
								call.Id = accessor.RValFuncId;
								if (accessor.PrepareArray)
								{
									GMLToken prepareFlag = new GMLToken(token)
									{
										Token = eToken.eConstant,
										Text = "1",
										Value = 
										{
											Kind = eKind.eNumber,
											ValueI = 1.0
										}
									};
									prepareFlag.Children.Clear();
									call.Children.Add(prepareFlag);
								}
							}
							GMLToken result = new GMLToken(call)
							{
								Token = eToken.eVariable
							};
							result.Children.Clear();
							call.Children.Add(result);
							chain = call;
							tail = chain;
							i += accessor.NumDimensions;
						}
						else
						{
							if (target.Children[i].Text != "argument")
							{
								accessor = defaultArrayAccessor;
								GMLToken call = new GMLToken(target)
								{
									Token = eToken.eFunction,
									Type = eVM_Type.eVMT_Variable,
									Value = new TokenValue(),
									ArrayToken = 0,
									Children = new List<GMLToken>()
								};
								call.Children.Add(chain);
								call.Children.Add(RewriteExpression(target.Children[i]));
								if (i + 1 < target.Children.Count)
								{
									call.Text = accessor.RValFunc;
									call.Id = accessor.RValFuncId;
								}
								else
								{
									call.Text = accessor.LValPostFunc;
									call.Id = accessor.LValPostFuncId;
									call.Children.Add(newValue);
								}
								call.Value.ValueL = id;
								GMLToken result = new GMLToken(call)
								{
									Token = eToken.eVariable
								};
								result.Children.Clear();
								call.Children.Add(result);
								chain = call;
								tail = chain;
							}
							else
							{
								tail.Children.Add(target.Children[i]);
							}
							i++;
						}
					}
					token = chain;
				}
			}
			else if (target.Token == eToken.eArrayRef)
			{
				// Same eArrayRef handling as in RewritePrefix, except that the final group calls
				// the post-increment setter.
				GMLToken current = RewriteToken(WithoutIncrements(new GMLToken(token.Children[0])));
				long id = GetReferenceId(token.Children[0]);
				GMLToken one = new GMLToken(token)
				{
					Token = eToken.eConstant,
					Text = "1",
					Value = 
					{
						Kind = eKind.eNumber,
						ValueI = 1.0
					}
				};
				one.Children.Clear();
				eToken operatorKind = eToken.ePlus;
				string operatorText = "+";
				if (token.Text != "++")
				{
					operatorKind = eToken.eMinus;
					operatorText = "-";
				}
				GMLToken operatorToken = new GMLToken(token)
				{
					Value = new TokenValue(),
					Token = operatorKind,
					Text = operatorText
				};
				operatorToken.Children.Clear();
				GMLToken binary = new GMLToken(token)
				{
					Token = eToken.eBinary,
					Text = operatorText,
					ArrayToken = 0
				};
				binary.Children.Clear();
				binary.Children.Add(current);
				binary.Children.Add(operatorToken);
				binary.Children.Add(one);
				GMLToken newValue = new GMLToken(binary);
				GMLToken arrayRef = target;
				GMLToken source = RewriteExpression(arrayRef.Children[0]);
				AccessorInfo accessor = null;
				for (int i = 1; i < arrayRef.Children.Count; i = i + accessor.NumDimensions)
				{
					accessor = ((arrayRef.Children[i].ArrayToken == (int)eToken.eArrayOpen) ? defaultArrayAccessor : GetAccessor(arrayRef.Children[i], i));
					GMLToken call = new GMLToken(token)
					{
						Token = eToken.eFunction,
						Type = eVM_Type.eVMT_Variable,
						Value = new TokenValue(),
						ArrayToken = 0,
						Children = new List<GMLToken>()
					};
					call.Children.Add(source);
					for (int j = 0; j < accessor.NumDimensions; j++)
					{
						GMLToken index = RewriteExpression(arrayRef.Children[i + j]);
						call.Children.Add(index);
					}
					if (i + accessor.NumDimensions >= arrayRef.Children.Count)
					{
						call.Text = accessor.LValPostFunc;
						call.Id = accessor.LValPostFuncId;
						call.Value.ValueL = id;
						call.Children.Add(newValue);
					}
					else
					{
						call.Text = accessor.RValFunc;
						call.Id = accessor.RValFuncId;
						if (accessor.PrepareArray)
						{
							GMLToken prepareFlag = new GMLToken(token)
							{
								Token = eToken.eConstant,
								Text = "1",
								Value = 
								{
									Kind = eKind.eNumber,
									ValueI = 1.0
								}
							};
							prepareFlag.Children.Clear();
							call.Children.Add(prepareFlag);
						}
					}
					GMLToken result = new GMLToken(call)
					{
						Token = eToken.eVariable
					};
					result.Children.Clear();
					call.Children.Add(result);
					source = call;
					token = call;
				}
			}
			else
			{
				token = base.RewritePrefix(token, flag);
			}
			return token;
		}

		/// <summary>
		/// Fills the shared tables once for the type. Base-array and eArrayRef tags get their own
		/// entries with the same array functions as the default accessor but without PrepareArray;
		/// the grid is the only two-dimensional table entry and lives in secondaryAccessors. Each
		/// AccessorInfo resolves its builtin ids as it is constructed here.
		/// </summary>
		static ArrayAccessRewriter()
		{
			primaryAccessors = new Dictionary<eToken, AccessorInfo>();
			secondaryAccessors = new Dictionary<eToken, AccessorInfo>();
			defaultArrayAccessor = new AccessorInfo("array_set", "array_set_pre", "array_set_post", "array_get", 1, prepare: true);
			array2DAccessor = new AccessorInfo("array_set_2D", "array_set_2D_pre", "array_set_2D_post", "array_get_2D", 2);
			compoundOperators = new Dictionary<eToken, KeyValuePair<eToken, string>>();
			tokensByName = new Dictionary<string, GMLToken>();
			primaryAccessors.Add(eToken.eMapArrayOpen, new AccessorInfo("ds_map_set", "ds_map_set_pre", "ds_map_set_post", "ds_map_find_value", 1));
			primaryAccessors.Add(eToken.eListArrayOpen, new AccessorInfo("ds_list_set", "ds_list_set_pre", "ds_list_set_post", "ds_list_find_value", 1));
			primaryAccessors.Add(eToken.eBaseArrayOpen, new AccessorInfo("array_set", "array_set_pre", "array_set_post", "array_get", 1));
			primaryAccessors.Add(eToken.eArrayRef, new AccessorInfo("array_set", "array_set_pre", "array_set_post", "array_get", 1));
			primaryAccessors.Add(eToken.eStructArrayOpen, new AccessorInfo("variable_struct_set", "variable_struct_set_pre", "variable_struct_set_post", "variable_struct_get", 1));
			secondaryAccessors.Add(eToken.eGridArrayOpen, new AccessorInfo("ds_grid_set", "ds_grid_set_pre", "ds_grid_set_post", "ds_grid_get", 2));
			// Compound assignment tokens map to their binary operator; the switches in
			// RewriteAssign list the same nine kinds, and an operator missing from this table
			// would throw on lookup.
			compoundOperators.Add(eToken.eAssignPlus, new KeyValuePair<eToken, string>(eToken.ePlus, "+"));
			compoundOperators.Add(eToken.eAssignMinus, new KeyValuePair<eToken, string>(eToken.eMinus, "-"));
			compoundOperators.Add(eToken.eAssignTimes, new KeyValuePair<eToken, string>(eToken.eTime, "*"));
			compoundOperators.Add(eToken.eAssignDivide, new KeyValuePair<eToken, string>(eToken.eDivide, "/"));
			compoundOperators.Add(eToken.eAssignMod, new KeyValuePair<eToken, string>(eToken.eMod, "%"));
			compoundOperators.Add(eToken.eAssignOr, new KeyValuePair<eToken, string>(eToken.eBitOr, "|"));
			compoundOperators.Add(eToken.eAssignAnd, new KeyValuePair<eToken, string>(eToken.eBitAnd, "&"));
			compoundOperators.Add(eToken.eAssignXor, new KeyValuePair<eToken, string>(eToken.eBitXor, "^"));
			compoundOperators.Add(eToken.eNullCoalesceAssign, new KeyValuePair<eToken, string>(eToken.eNullCoalesce, "??"));
		}
	}
}
