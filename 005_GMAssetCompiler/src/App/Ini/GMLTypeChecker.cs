/*
 * Infers VM value types for a parsed GML token tree by walking it recursively and simulating
 * evaluation on one static stack of types. Each expression check leaves its result type on the
 * stack, and operators, calls and conditionals pop their operands' types and push a result.
 * Inferred types are written back onto the tokens' Type fields, and binary operands also get
 * OriginalType. Binary results come from four fixed 8x8 tables indexed by the operands' enum
 * values, and known calls take argument and return types from a name-to-signature dictionary
 * filled in the static constructor. CheckScript is the public entry point; the stack and
 * dictionary are shared by every call, and this class never clears the stack.
 */
using System;
using System.Collections.Generic;

namespace App.Ini
{
	/// <summary>
	/// Everything is static: the static constructor builds the tables and the function list once,
	/// before first use, and every checked script works on the same shared state.
	/// </summary>
	internal sealed class GMLTypeChecker
	{
		/// <summary>
		/// Simulated operand stack. Checking an expression normally leaves one type on top, which
		/// the enclosing check then pops or peeks.
		/// </summary>
		private static Stack<GMAssetCompiler.eVM_Type> typeStack;

		/// <summary>
		/// Known callable functions keyed by GML name; each value holds the runtime name and the
		/// argument and return types. Names not found here are typed as Variable calls in
		/// CheckFunctionCall.
		/// </summary>
		private static Dictionary<string, FileTransfer.FunctionSignature> gmlFunctions;

		/// <summary>
		/// Result types for +, indexed [left, right] by the operands' eVM_Type values. Every entry
		/// in row 5 and column 5 is Variable, and row 6 gives String only with column 6, Variable
		/// with column 5, and Error otherwise.
		/// </summary>
		private static GMAssetCompiler.eVM_Type[,] addTypes;

		/// <summary>
		/// Result types for -, * and /, indexed like addTypes.
		/// </summary>
		private static GMAssetCompiler.eVM_Type[,] arithmeticTypes;

		/// <summary>
		/// Result types for modulo, indexed like addTypes.
		/// </summary>
		private static GMAssetCompiler.eVM_Type[,] modTypes;

		/// <summary>
		/// Result types for comparisons and for = inside an expression, indexed like addTypes.
		/// </summary>
		private static GMAssetCompiler.eVM_Type[,] compareTypes;

		/// <summary>
		/// Exposes the shared stack, so callers can inspect it or reset it between scripts; only
		/// this class replaces the instance.
		/// </summary>
		public static Stack<GMAssetCompiler.eVM_Type> TypeStack
		{
			get
			{
				return typeStack;
			}
			private set
			{
				typeStack = value;
			}
		}

		/// <summary>
		/// Returns the live dictionary, so entries added through it are seen by CheckFunctionCall.
		/// </summary>
		public static Dictionary<string, FileTransfer.FunctionSignature> GMLFunctions
		{
			get
			{
				return gmlFunctions;
			}
			private set
			{
				gmlFunctions = value;
			}
		}

		/// <summary>
		/// Tables are built first, then the stack, then the dictionary, which must exist before the
		/// AddFunction calls below fill it.
		/// </summary>
		static GMLTypeChecker()
		{
			// Lookup example: two operands whose enum values are both 3 give addTypes[3,3] = Long,
			// while values 3 and 4 give Double. Row 7 with column 6 is Error, so that pairing
			// types the + as Error.
			addTypes = new GMAssetCompiler.eVM_Type[8, 8]
			{
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Float,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Int,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Long,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Long,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Int,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Variable
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Error,
					GMAssetCompiler.eVM_Type.eVMT_Error,
					GMAssetCompiler.eVM_Type.eVMT_Error,
					GMAssetCompiler.eVM_Type.eVMT_Error,
					GMAssetCompiler.eVM_Type.eVMT_Error,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_String,
					GMAssetCompiler.eVM_Type.eVMT_Error
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Error,
					GMAssetCompiler.eVM_Type.eVMT_Double
				}
			};
			// Differs from addTypes at [3,6], which is Double instead of Long, at row 5 column 6,
			// which is Double instead of Variable, and across row 6, which is Double throughout
			// instead of mostly Error.
			arithmeticTypes = new GMAssetCompiler.eVM_Type[8, 8]
			{
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Float,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Int,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Long,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Int,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Variable
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Error,
					GMAssetCompiler.eVM_Type.eVMT_Double
				}
			};
			// Unlike the other tables, index 5 paired with any other index gives Double here
			// rather than Variable. [5,5] stays Variable and [7,6] stays Error.
			modTypes = new GMAssetCompiler.eVM_Type[8, 8]
			{
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Float,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Int,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Long,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Int,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Error,
					GMAssetCompiler.eVM_Type.eVMT_Double
				}
			};
			// Column 6 is Error in every row, and row 6 is Error except [6,7], which is Double.
			// CheckBinary still pushes Bool for comparisons, so these entries only reach the
			// operand tokens.
			compareTypes = new GMAssetCompiler.eVM_Type[8, 8]
			{
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Error,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Float,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Error,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Int,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Error,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Long,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Error,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Int,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Error,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Error,
					GMAssetCompiler.eVM_Type.eVMT_Variable
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Error,
					GMAssetCompiler.eVM_Type.eVMT_Error,
					GMAssetCompiler.eVM_Type.eVMT_Error,
					GMAssetCompiler.eVM_Type.eVMT_Error,
					GMAssetCompiler.eVM_Type.eVMT_Error,
					GMAssetCompiler.eVM_Type.eVMT_Error,
					GMAssetCompiler.eVM_Type.eVMT_Error,
					GMAssetCompiler.eVM_Type.eVMT_Double
				},
				{
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Double,
					GMAssetCompiler.eVM_Type.eVMT_Variable,
					GMAssetCompiler.eVM_Type.eVMT_Error,
					GMAssetCompiler.eVM_Type.eVMT_Double
				}
			};
			TypeStack = new Stack<GMAssetCompiler.eVM_Type>();
			GMLFunctions = new Dictionary<string, FileTransfer.FunctionSignature>();
			// Signature strings are passed as they are to FunctionSignature. As CheckFunctionCall
			// reads the result, a parameter named "..." starts a variable-length tail, and
			// parameters typed eVMT_Instance are skipped when matching arguments.
			AddFunction("draw_sprite", "YYGML_draw_sprite", "v|self,S|sprite_index,i|image_number,i|x,f|y,f");
			AddFunction("draw_sprite_ext", "YYGML_draw_sprite_ext", "v|self,S|sprite_index,i|image_number,i|x,f|y,f|xscale,f|yscale,f|angle,f|colour,i|alpha,f");
			AddFunction("draw_sprite_part", "YYGML_draw_sprite_part", "v|self,S|sprite_index,i|image_number,i|left,f|top,f|width,f|height,f|x,f|y,f");
			AddFunction("draw_set_font", "YYGML_draw_set_font", "v|font_index,i");
			// Both spellings map to the same runtime name. Dictionary.Add throws on a repeated GML
			// name, so each spelling must be registered only once.
			AddFunction("draw_set_color", "YYGML_draw_set_colour", "v|colour,i");
			AddFunction("draw_set_colour", "YYGML_draw_set_colour", "v|colour,i");
			AddFunction("draw_set_alpha", "YYGML_draw_set_alpha", "v|alpha,f");
			AddFunction("draw_point", "YYGML_draw_point", "v|x,f|y,f");
			AddFunction("draw_point_color", "YYGML_draw_point_ext", "v|x,f|y,f|colour,i");
			AddFunction("draw_point_colour", "YYGML_draw_point_ext", "v|x,f|y,f|colour,i");
			AddFunction("draw_rectangle", "YYGML_draw_rectangle", "v|x1,f|y1,f|x2,f|y2,f|outline,b");
			AddFunction("draw_set_halign", "YYGML_draw_set_halign", "v|type,i");
			AddFunction("draw_set_valign", "YYGML_draw_set_valign", "v|type,i");
			AddFunction("draw_self", "YYGML_draw_self", "v|self,S");
			AddFunction("draw_surface_part_ext", "YYGML_draw_surface_part_ext", "b|id,i|xo,f|yo,f|w,f|h,f|x,f|y,f|xscale,f|yscale,f|colour,i|alpha,f");
			AddFunction("surface_set_target", "YYGML_surface_set_target", "b|surfaceid,i");
			AddFunction("surface_set_target_ext", "YYGML_surface_set_target_ext", "b|index,i|surfaceid,i");
			AddFunction("surface_reset_target", "YYGML_surface_reset_target", "b");
			AddFunction("show_debug_message", "YYGML_show_debug_message", "v|val,r");
			AddFunction("random", "YYGML_random", "d|val,d");
			AddFunction("sprite_set_cache_size", "YYGML_sprite_set_cache_size", "v|sprite_index,i");
			AddFunction("keyboard_check_direct", "YYGML_keyboard_check_direct", "b|key,i");
			AddFunction("ini_open", "YYGML_ini_open", "v|filename,s");
			AddFunction("ini_read_real", "YYGML_ini_read_real", "d|section,s|key,s|default,d");
			AddFunction("ini_write_real", "YYGML_ini_write_real", "v|section,s|key,s|default,d");
			AddFunction("place_free", "YYGML_place_free", "b|self,S|x,f|y,f");
			AddFunction("move_snap", "YYGML_move_snap", "v|self,S|x,f|y,f");
			AddFunction("motion_set", "YYGML_motion_set", "v|self,S|direction,f|speed,f");
			AddFunction("instance_exists", "YYGML_instance_exists", "b|self,S|other,O|objind,i");
			AddFunction("instance_activate_object", "YYGML_instance_activate_object", "v|self,S|other,O|objectind,i");
			AddFunction("position_meeting", "YYGML_position_meeting", "b|self,S|other,O|x,f|y,f|objind,i");
			AddFunction("instance_change", "YYGML_instance_change", "v|self,S|objind,i|performEvents,b");
			// Signatures ending in "..." accept any number of further arguments; CheckFunctionCall
			// stops assigning declared types once it reaches that entry.
			AddFunction("instance_destroy", "YYGML_instance_destroy", "v|self,S|other,O|count,i|...");
			AddFunction("instance_number", "YYGML_instance_number", "i|self,S|other,O|objind,i");
			AddFunction("event_inherited", "YYGML_event_inherited", "v|self,S|other,O");
			AddFunction("event_perform", "YYGML_event_perform", "v|self,S|other,O|etype,i|enumb,i");
			AddFunction("event_perform_async", "YYGML_event_perform_async", "v|self,S|other,O|etype,i|enumb,i");
			AddFunction("event_perform_object", "YYGML_event_object", "v|self,S|other,O|objid,i|etype,i|enumb,i");
			AddFunction("event_user", "YYGML_event_user", "v|self,S|other,O|enumb,i");
			AddFunction("room_goto_next", "YYGML_room_goto_next", "v");
			AddFunction("game_restart", "YYGML_game_restart", "v");
			AddFunction("game_end", "YYGML_game_end", "v|count,i|...");
			AddFunction("window_set_caption", "YYGML_window_set_caption", "v|str,s");
			AddFunction("make_color_rgb", "YYGML_make_color_rgb", "i|red,i|green,i|blue,i");
			AddFunction("make_colour_rgb", "YYGML_make_color_rgb", "i|red,i|green,i|blue,i");
			AddFunction("color_get_red", "YYGML_color_get_red", "i|color,l");
			AddFunction("colour_get_red", "YYGML_color_get_red", "i|color,l");
			AddFunction("color_get_blue", "YYGML_color_get_blue", "i|color,l");
			AddFunction("colour_get_blue", "YYGML_color_get_blue", "i|color,l");
			AddFunction("color_get_green", "YYGML_color_get_green", "i|color,l");
			AddFunction("colour_get_green", "YYGML_color_get_green", "i|color,l");
			AddFunction("keyboard_check", "YYGML_keyboard_check", "b|key,i");
			AddFunction("abs", "YYGML_abs", "d|val,d");
			AddFunction("sign", "YYGML_sign", "d|val,d");
			AddFunction("cos", "YYGML_cos", "d|val,d");
			AddFunction("degtorad", "YYGML_degtorad", "d|val,d");
			AddFunction("choose", "YYGML_choose", "r|result,r|count,i|...");
			AddFunction("string_byte_at", "YYGML_StringByteAt", "f|str,s|index,i");
			AddFunction("buffer_write", "YYGML_BUFFER_Write", "i|buffer_index,i|value_type,i|val,r");
			AddFunction("max", "YYGML_max", "r|result,r|count,i|...");
			AddFunction("min", "YYGML_min", "r|result,r|count,i|...");
			AddFunction("point_direction", "YYGML_point_direction", "f|x1,f|y1,f|x2,f|y2,f");
			AddFunction("lengthdir_x", "YYGML_lengthdir_x", "f|deltaX,f|deltaY,f");
			AddFunction("lengthdir_y", "YYGML_lengthdir_y", "f|deltaX,f|deltaY,f");
			AddFunction("ds_grid_create", "YYGML_ds_grid_create", "i|width,i|height,i");
			AddFunction("ds_grid_set", "YYGML_ds_grid_set", "v|index,i|x,i|y,i|val,r");
			AddFunction("ds_grid_get", "YYGML_ds_grid_get", "r|result,r|index,i|x,i|y,i");
			AddFunction("array_set", "YYGML_array_set", "v|array,r|index,i|val,r");
			AddFunction("array_set_2D", "YYGML_array_set_2D", "v|array,r|index,i|index,i|val,r");
			AddFunction("array_get", "YYGML_array_get", "r|result,r|array,r|index,i");
			AddFunction("@@array_set_owner@@", "YYGML_array_set_owner", "v|owner,l");
			AddFunction("ds_stack_create", "YYGML_ds_stack_create", "i");
			AddFunction("ds_stack_push", "YYGML_ds_stack_push", "v|count,i|...");
			AddFunction("ds_stack_pop", "YYGML_ds_stack_pop", "r|index,i");
			AddFunction("ds_map_add", "YYGML_ds_map_add", "i|index,i|key,r|val,r");
			AddFunction("variable_struct_set", "YYGML_variable_struct_set", "v|self,S|other,O|struct,r|key,r|val,r");
			AddFunction("variable_struct_remove", "YYGML_variable_struct_remove", "v|self,S|other,O|struct,r|key,r");
			AddFunction("irandom", "YYGML_irandom", "d|range,l");
			AddFunction("random_range", "YYGML_random_range", "d|base,d|end,d");
			AddFunction("irandom_range", "YYGML_irandom_range", "d|base,l|end,l");
			AddFunction("vertex_begin", "YYGML_vertex_begin", "v|buffer,i|format,i");
			AddFunction("vertex_end", "YYGML_vertex_end", "v|buffer,i");
			AddFunction("vertex_normal", "YYGML_vertex_normal", "v|buffer,i|x,f|y,f|z,f");
			AddFunction("vertex_position", "YYGML_vertex_position", "v|buffer,i|x,f|y,f");
			AddFunction("vertex_position_3d", "YYGML_vertex_position_3d", "v|buffer,i|x,f|y,f|z,f");
			AddFunction("vertex_colour", "YYGML_vertex_colour", "v|buffer,i|col,i|alpha,f");
			AddFunction("vertex_color", "YYGML_vertex_colour", "v|buffer,i|col,i|alpha,f");
			AddFunction("vertex_argb", "YYGML_vertex_argb", "v|buffer,i|col,i");
			AddFunction("vertex_texcoord", "YYGML_vertex_texcoord", "v|buffer,i|u,f|v,f");
			AddFunction("vertex_float1", "YYGML_vertex_float1", "v|buffer,i|x,f");
			AddFunction("vertex_float2", "YYGML_vertex_float2", "v|buffer,i|x,f|y,f");
			AddFunction("vertex_float3", "YYGML_vertex_float3", "v|buffer,i|x,f|y,f|z,f");
			AddFunction("vertex_float4", "YYGML_vertex_float4", "v|buffer,i|x,f|y,f|z,f|w,f");
			AddFunction("vertex_ubyte4", "YYGML_vertex_ubyte4", "v|buffer,i|x,i|y,i|z,i|w,i");
			AddFunction("shader_set", "YYGML_shader_set", "v|shader,i");
			AddFunction("shader_reset", "YYGML_shader_reset", "v");
			AddFunction("shader_set_uniform_i", "YYGML_shader_set_uniform_i", "v|count,i|...");
			AddFunction("shader_set_uniform_f", "YYGML_shader_set_uniform_f", "v|count,i|...");
		}

		/// <summary>
		/// Registers one entry keyed by GML name. A duplicate name makes Dictionary.Add throw
		/// inside the static constructor, and the type then fails with TypeInitializationException
		/// on every later access.
		/// </summary>
		private static void AddFunction(string gmlName, string runtimeName, string signature)
		{
			GMLFunctions.Add(gmlName, new FileTransfer.FunctionSignature(gmlName, runtimeName, signature));
		}

		/// <summary>
		/// Pushes the narrowest VM type that holds the literal and copies it onto the token. Kinds
		/// not handled push nothing, so the final Peek reads whatever type was already on top.
		/// </summary>
		private static void CheckConstant(GMAssetCompiler.GMLToken token)
		{
			switch (token.Value.Kind)
			{
			case GMAssetCompiler.eKind.eNumber:
			{
				// The truncating cast to long detects a fractional part: 3 survives unchanged,
				// while 3.5 becomes 3, fails the comparison and is typed Double.
				double number = (long)token.Value.ValueI;
				if (number == token.Value.ValueI)
				{
					long integer = (long)number;
					// 40000 lies within the 32-bit range and is typed Int; 3000000000 exceeds
					// 2147483647 and is typed Long.
					if (integer <= 2147483647L && integer >= -2147483648L)
					{
						Stack<GMAssetCompiler.eVM_Type> stack = TypeStack;
						GMAssetCompiler.eVM_Type intType = GMAssetCompiler.eVM_Type.eVMT_Int;
						// Both branches push Int, so this 16-bit range test does not change the
						// result.
						if (integer <= 32767 && integer >= -32768)
						{
							stack.Push(intType);
						}
						else
						{
							stack.Push(intType);
						}
					}
					else
					{
						TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Long);
					}
				}
				else
				{
					TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Double);
				}
				break;
			}
			case GMAssetCompiler.eKind.eString:
				TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_String);
				break;
			case GMAssetCompiler.eKind.eInt64:
			{
				// Same 32-bit rule as for numbers: -5 gives Int, and 1099511627776 gives Long.
				long value = token.Value.ValueL;
				if (value <= 2147483647L && value >= -2147483648L)
				{
					TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Int);
				}
				else
				{
					TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Long);
				}
				break;
			}
			case GMAssetCompiler.eKind.eScript:
				// Script references are typed Int.
				TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Int);
				break;
			}
			// Peek leaves the pushed type on the stack for the caller to consume.
			token.Type = TypeStack.Peek();
		}

		/// <summary>
		/// Replaces the two operand types on top of the stack with two copies of the operator's
		/// result type, so CheckBinary can pop both as the types to write back onto the operands.
		/// If either operand is Error, the table-driven cases give Error without a lookup. Operator
		/// tokens not listed leave the stack untouched, so CheckBinary then sees the real operand
		/// types.
		/// </summary>
		private static void ApplyOperatorType(GMAssetCompiler.GMLToken token, int operatorIndex)
		{
			// Popping and re-pushing reads the left operand under the right one while leaving the
			// stack as it was.
			GMAssetCompiler.eVM_Type right = TypeStack.Pop();
			GMAssetCompiler.eVM_Type left = TypeStack.Peek();
			TypeStack.Push(right);
			switch (token.Children[operatorIndex].Token)
			{
			case GMAssetCompiler.eToken.ePlus:
			{
				TypeStack.Pop();
				TypeStack.Pop();
				// Both enum values must be 0 to 7 to index the 8x8 table. For example, left 2 and
				// right 2 give addTypes[2,2] = Int.
				GMAssetCompiler.eVM_Type result = ((left != GMAssetCompiler.eVM_Type.eVMT_Error && right != GMAssetCompiler.eVM_Type.eVMT_Error) ? addTypes[(int)left, (int)right] : GMAssetCompiler.eVM_Type.eVMT_Error);
				TypeStack.Push(result);
				TypeStack.Push(result);
				break;
			}
			case GMAssetCompiler.eToken.eMinus:
			case GMAssetCompiler.eToken.eTime:
			case GMAssetCompiler.eToken.eDivide:
			{
				TypeStack.Pop();
				TypeStack.Pop();
				GMAssetCompiler.eVM_Type result = ((left != GMAssetCompiler.eVM_Type.eVMT_Error && right != GMAssetCompiler.eVM_Type.eVMT_Error) ? arithmeticTypes[(int)left, (int)right] : GMAssetCompiler.eVM_Type.eVMT_Error);
				TypeStack.Push(result);
				TypeStack.Push(result);
				break;
			}
			case GMAssetCompiler.eToken.eDiv:
			{
				TypeStack.Pop();
				TypeStack.Pop();
				// Integer division yields Long unless an operand is Error; no table is consulted.
				GMAssetCompiler.eVM_Type result = ((left != GMAssetCompiler.eVM_Type.eVMT_Error && right != GMAssetCompiler.eVM_Type.eVMT_Error) ? GMAssetCompiler.eVM_Type.eVMT_Long : GMAssetCompiler.eVM_Type.eVMT_Error);
				TypeStack.Push(result);
				TypeStack.Push(result);
				break;
			}
			case GMAssetCompiler.eToken.eMod:
			{
				TypeStack.Pop();
				TypeStack.Pop();
				GMAssetCompiler.eVM_Type result = ((left != GMAssetCompiler.eVM_Type.eVMT_Error && right != GMAssetCompiler.eVM_Type.eVMT_Error) ? modTypes[(int)left, (int)right] : GMAssetCompiler.eVM_Type.eVMT_Error);
				TypeStack.Push(result);
				TypeStack.Push(result);
				break;
			}
			case GMAssetCompiler.eToken.eAnd:
			case GMAssetCompiler.eToken.eOr:
			case GMAssetCompiler.eToken.eXor:
				// Logical operators give Bool whatever the operand types, Error included.
				TypeStack.Pop();
				TypeStack.Pop();
				TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Bool);
				TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Bool);
				break;
			case GMAssetCompiler.eToken.eBitOr:
			case GMAssetCompiler.eToken.eBitAnd:
			case GMAssetCompiler.eToken.eBitXor:
			case GMAssetCompiler.eToken.eBitShiftLeft:
			case GMAssetCompiler.eToken.eBitShiftRight:
				// Bitwise operators give Long whatever the operand types, Error included.
				TypeStack.Pop();
				TypeStack.Pop();
				TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Long);
				TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Long);
				break;
			// eAssign is grouped with the comparisons, so = inside an expression is typed like ==.
			case GMAssetCompiler.eToken.eAssign:
			case GMAssetCompiler.eToken.eLess:
			case GMAssetCompiler.eToken.eLessEqual:
			case GMAssetCompiler.eToken.eEqual:
			case GMAssetCompiler.eToken.eNotEqual:
			case GMAssetCompiler.eToken.eGreaterEqual:
			case GMAssetCompiler.eToken.eGreater:
			{
				TypeStack.Pop();
				TypeStack.Pop();
				GMAssetCompiler.eVM_Type result = ((left != GMAssetCompiler.eVM_Type.eVMT_Error && right != GMAssetCompiler.eVM_Type.eVMT_Error) ? compareTypes[(int)left, (int)right] : GMAssetCompiler.eVM_Type.eVMT_Error);
				TypeStack.Push(result);
				TypeStack.Push(result);
				break;
			}
			}
		}

		/// <summary>
		/// Sizes used by CheckBinary to pick the wider operand type. Types not listed, such as
		/// Error, count as 0 and so lose to any listed type.
		/// </summary>
		private static int GetTypeSize(GMAssetCompiler.eVM_Type type)
		{
			int result = 0;
			switch (type)
			{
			case GMAssetCompiler.eVM_Type.eVMT_Double:
				result = 8;
				break;
			case GMAssetCompiler.eVM_Type.eVMT_Float:
				result = 4;
				break;
			case GMAssetCompiler.eVM_Type.eVMT_Int:
				result = 4;
				break;
			case GMAssetCompiler.eVM_Type.eVMT_Long:
				result = 8;
				break;
			case GMAssetCompiler.eVM_Type.eVMT_Bool:
				result = 4;
				break;
			case GMAssetCompiler.eVM_Type.eVMT_Variable:
				result = 12;
				break;
			case GMAssetCompiler.eVM_Type.eVMT_String:
				result = 4;
				break;
			}
			return result;
		}

		/// <summary>
		/// Children alternate operand, operator, operand, so operators sit at odd indices and the
		/// loop folds from left to right. For a + b - c, the a+b result left on the stack becomes
		/// the left operand of -. Each step leaves one type in place of two, and the expression's
		/// type is whatever remains after the last operator.
		/// </summary>
		private static void CheckBinary(GMAssetCompiler.GMLToken token)
		{
			CheckExpression(token.Children[0]);
			// OriginalType keeps the operand's own inferred type before the loop overwrites Type
			// with the type chosen for the operation.
			token.Children[0].OriginalType = token.Children[0].Type;
			for (int i = 1; i < token.Children.Count; i += 2)
			{
				CheckExpression(token.Children[i + 1]);
				// For handled operators, ApplyOperatorType replaces both operand types with the
				// result type, so the right and left values popped below are equal.
				ApplyOperatorType(token, i);
				GMAssetCompiler.eVM_Type right = TypeStack.Pop();
				GMAssetCompiler.eVM_Type left = TypeStack.Pop();
				int rightSize = GetTypeSize(right);
				int leftSize = GetTypeSize(left);
				// Picks the larger type by GetTypeSize and keeps left on a tie; for example, Int
				// (4) against Double (8) picks Double. The choice only matters when
				// ApplyOperatorType left the real operand types in place.
				GMAssetCompiler.eVM_Type resultType = ((rightSize <= leftSize) ? left : right);
				switch (token.Children[i].Token)
				{
				case GMAssetCompiler.eToken.ePlus:
				case GMAssetCompiler.eToken.eMinus:
				case GMAssetCompiler.eToken.eTime:
				case GMAssetCompiler.eToken.eDivide:
				case GMAssetCompiler.eToken.eDiv:
				case GMAssetCompiler.eToken.eMod:
					TypeStack.Push(resultType);
					break;
				case GMAssetCompiler.eToken.eBitOr:
				case GMAssetCompiler.eToken.eBitAnd:
				case GMAssetCompiler.eToken.eBitXor:
				case GMAssetCompiler.eToken.eBitShiftLeft:
				case GMAssetCompiler.eToken.eBitShiftRight:
					// Bitwise results are forced to Long.
					resultType = GMAssetCompiler.eVM_Type.eVMT_Long;
					TypeStack.Push(resultType);
					break;
				case GMAssetCompiler.eToken.eAssign:
				case GMAssetCompiler.eToken.eAnd:
				case GMAssetCompiler.eToken.eOr:
				case GMAssetCompiler.eToken.eLess:
				case GMAssetCompiler.eToken.eLessEqual:
				case GMAssetCompiler.eToken.eEqual:
				case GMAssetCompiler.eToken.eNotEqual:
				case GMAssetCompiler.eToken.eGreaterEqual:
				case GMAssetCompiler.eToken.eGreater:
				case GMAssetCompiler.eToken.eXor:
					// Comparison and logical results are pushed as Bool, whatever the table gave;
					// the table type only reaches the operand tokens.
					resultType = GMAssetCompiler.eVM_Type.eVMT_Bool;
					TypeStack.Push(resultType);
					break;
				}
				// The right operand keeps its own inferred type in OriginalType, and its Type
				// becomes the operation's operand type.
				token.Children[i + 1].OriginalType = token.Children[i + 1].Type;
				token.Children[i + 1].Type = right;
				token.Children[i].Type = TypeStack.Peek();
				// For i greater than 1 this overwrites the previous right operand, so in a + b -
				// c, token b ends with the type of the - operation.
				token.Children[i - 1].Type = left;
			}
		}

		/// <summary>
		/// The operator comes from token.Id, not token.Token, and the operand is child 0. The
		/// operand type on top of the stack is replaced only when a conversion applies; otherwise
		/// it stays, so not on a String stays String and minus on an Int stays Int.
		/// </summary>
		private static void CheckUnary(GMAssetCompiler.GMLToken token)
		{
			CheckExpression(token.Children[0]);
			GMAssetCompiler.eVM_Type type = TypeStack.Peek();
			switch ((GMAssetCompiler.eToken)token.Id)
			{
			// Logical not turns Int, Long, Variable, Double and Float into Bool; Bool stays Bool.
			case GMAssetCompiler.eToken.eNot:
				switch (type)
				{
				case GMAssetCompiler.eVM_Type.eVMT_Int:
					TypeStack.Pop();
					TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Bool);
					type = GMAssetCompiler.eVM_Type.eVMT_Bool;
					break;
				case GMAssetCompiler.eVM_Type.eVMT_Long:
					TypeStack.Pop();
					TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Bool);
					type = GMAssetCompiler.eVM_Type.eVMT_Bool;
					break;
				case GMAssetCompiler.eVM_Type.eVMT_Variable:
					TypeStack.Pop();
					TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Bool);
					type = GMAssetCompiler.eVM_Type.eVMT_Bool;
					break;
				case GMAssetCompiler.eVM_Type.eVMT_Double:
					TypeStack.Pop();
					TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Bool);
					type = GMAssetCompiler.eVM_Type.eVMT_Bool;
					break;
				case GMAssetCompiler.eVM_Type.eVMT_Float:
					TypeStack.Pop();
					TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Bool);
					type = GMAssetCompiler.eVM_Type.eVMT_Bool;
					break;
				}
				token.Type = type;
				break;
			// Bitwise negation converts Double, Float and Variable to Long; Int and Long pass
			// through unchanged.
			case GMAssetCompiler.eToken.eBitNegate:
				switch (type)
				{
				case GMAssetCompiler.eVM_Type.eVMT_Double:
					TypeStack.Pop();
					TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Long);
					type = GMAssetCompiler.eVM_Type.eVMT_Long;
					break;
				case GMAssetCompiler.eVM_Type.eVMT_Variable:
					TypeStack.Pop();
					TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Long);
					type = GMAssetCompiler.eVM_Type.eVMT_Long;
					break;
				case GMAssetCompiler.eVM_Type.eVMT_Float:
					TypeStack.Pop();
					TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Long);
					type = GMAssetCompiler.eVM_Type.eVMT_Long;
					break;
				}
				token.Type = type;
				break;
			// Negating a Bool yields Int; every other type passes through.
			case GMAssetCompiler.eToken.eMinus:
				switch (type)
				{
				case GMAssetCompiler.eVM_Type.eVMT_Bool:
					TypeStack.Pop();
					TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Int);
					type = GMAssetCompiler.eVM_Type.eVMT_Int;
					break;
				}
				token.Type = type;
				break;
			}
		}

		/// <summary>
		/// Checks the optional-argument block and the body, then pushes one Variable for the
		/// function value. With fewer than three children nothing is checked and nothing is pushed.
		/// token.Object must be a FunctionMetadata, because the result of the as-cast is used
		/// without a null test.
		/// </summary>
		private static void CheckFunctionDecl(GMAssetCompiler.GMLToken token)
		{
			if (token.Children.Count >= 3)
			{
				CurveHandles.FunctionMetadata metadata = token.Object as CurveHandles.FunctionMetadata;
				if (metadata.NumOptionalArgs > 0)
				{
					CheckBlock(token.Children[metadata.OptionalIndex]);
				}
				// The body starts at child 2 and moves past a label and past the optional-argument
				// block; with both present, it is child 4.
				int bodyIndex = 2;
				if (token.Children[2].Token == GMAssetCompiler.eToken.eLabel)
				{
					bodyIndex++;
				}
				if (metadata.NumOptionalArgs > 0)
				{
					bodyIndex++;
				}
				CheckBlock(token.Children[bodyIndex]);
				// When reached from CheckExpression, this is a second Variable on top of the one
				// pushed there.
				TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Variable);
			}
		}

		/// <summary>
		/// Constructor arguments are checked from last to first. Each one's type is popped straight
		/// into its token, so only the single Variable for the new value remains.
		/// </summary>
		private static void CheckNew(GMAssetCompiler.GMLToken token)
		{
			for (int i = token.Children.Count - 1; i >= 0; i--)
			{
				CheckExpression(token.Children[i]);
				token.Children[i].Type = TypeStack.Pop();
			}
			TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Variable);
			token.Type = GMAssetCompiler.eVM_Type.eVMT_Variable;
		}

		/// <summary>
		/// For a known function, each argument is checked, its pushed type popped, and the argument
		/// token then given the declared parameter type rather than its inferred one; the declared
		/// return type is pushed. Unknown names fall through to typing each argument by itself and
		/// the call as Variable.
		/// </summary>
		private static void CheckFunctionCall(GMAssetCompiler.GMLToken token)
		{
			GMLFunctions.TryGetValue(token.Text, out var function);
			if (function != null)
			{
				// This local copy becomes true once a "..." parameter is reached and stays true
				// for the remaining arguments.
				bool varArgs = function.VarArgs;
				int argIndex = 0;
				for (int i = 0; i < token.Children.Count; i++)
				{
					GMAssetCompiler.GMLToken argument = token.Children[i];
					CheckExpression(argument);
					GMAssetCompiler.eVM_Type argumentType = TypeStack.Pop();
					if (function.VarArgs)
					{
						// A function flagged VarArgs types every argument as Variable and ignores
						// Args.
						argumentType = GMAssetCompiler.eVM_Type.eVMT_Variable;
					}
					else if (argIndex < function.Args.Count)
					{
						KeyValuePair<string, GMAssetCompiler.eVM_Type> parameter = function.Args[argIndex];
						// Parameters typed Instance are skipped because they take no call
						// argument. If only Instance parameters remain, a placeholder with an
						// empty name and Error type ends the loop, and that argument is typed
						// Error. Example: declared [Instance, Int, Float] with two arguments gives
						// Int, then Float.
						while (parameter.Value == GMAssetCompiler.eVM_Type.eVMT_Instance)
						{
							argIndex++;
							parameter = ((argIndex >= function.Args.Count) ? new KeyValuePair<string, GMAssetCompiler.eVM_Type>(string.Empty, GMAssetCompiler.eVM_Type.eVMT_Error) : function.Args[argIndex]);
						}
						bool isVarArgs = varArgs || parameter.Key == "...";
						varArgs = isVarArgs;
						// Past "...", argIndex stops advancing and arguments keep their own
						// inferred types; the same happens once argIndex passes the last declared
						// parameter.
						if (!isVarArgs)
						{
							argumentType = parameter.Value;
							argIndex++;
						}
					}
					argument.Type = argumentType;
				}
				TypeStack.Push(function.RetType);
				token.Type = function.RetType;
				return;
			}
			// Unknown functions: arguments are checked right to left, and each keeps the type it
			// inferred.
			for (int i = token.Children.Count - 1; i >= 0; i--)
			{
				CheckExpression(token.Children[i]);
				token.Children[i].Type = TypeStack.Pop();
			}
			TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Variable);
			token.Type = GMAssetCompiler.eVM_Type.eVMT_Variable;
		}

		/// <summary>
		/// Always ends by pushing one Variable and typing the token Variable, whatever the access
		/// form. For eDot, the owner expression and up to two index expressions under child 1 are
		/// checked and their types popped. For eVariable, each child is checked and its type stays
		/// on the stack.
		/// </summary>
		private static void CheckVariable(GMAssetCompiler.GMLToken token)
		{
			switch (token.Token)
			{
			case GMAssetCompiler.eToken.eVariableSimple:
				token.Type = GMAssetCompiler.eVM_Type.eVMT_Variable;
				break;
			case GMAssetCompiler.eToken.eDot:
				// A dot with fewer than two children is not walked, but it still pushes Variable
				// below.
				if (token.Children.Count >= 2)
				{
					CheckExpression(token.Children[0]);
					TypeStack.Pop();
					token.Children[0].Type = GMAssetCompiler.eVM_Type.eVMT_Variable;
					token.Children[1].Type = GMAssetCompiler.eVM_Type.eVMT_Variable;
					token.Type = GMAssetCompiler.eVM_Type.eVMT_Variable;
					if (token.Children[1].Children.Count > 0)
					{
						CheckExpression(token.Children[1].Children[0]);
						TypeStack.Pop();
						if (token.Children[1].Children.Count > 1)
						{
							CheckExpression(token.Children[1].Children[1]);
							TypeStack.Pop();
						}
					}
				}
				break;
			case GMAssetCompiler.eToken.eVariable:
			{
				for (int i = 0; i < token.Children.Count; i++)
				{
					CheckExpression(token.Children[i]);
				}
				break;
			}
			}
			TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Variable);
			token.Type = TypeStack.Peek();
		}

		/// <summary>
		/// The condition's type is discarded and its token forced to Bool. Branches of equal type
		/// keep that type, while unequal ones such as Int and Double both become Variable. The
		/// whole expression pushes Variable either way, and the conditional token's own Type is not
		/// set here.
		/// </summary>
		private static void CheckConditional(GMAssetCompiler.GMLToken token)
		{
			CheckExpression(token.Children[0]);
			TypeStack.Pop();
			token.Children[0].Type = GMAssetCompiler.eVM_Type.eVMT_Bool;
			CheckExpression(token.Children[1]);
			GMAssetCompiler.eVM_Type trueType = TypeStack.Pop();
			CheckExpression(token.Children[2]);
			GMAssetCompiler.eVM_Type falseType = TypeStack.Pop();
			if (trueType != falseType)
			{
				trueType = (falseType = GMAssetCompiler.eVM_Type.eVMT_Variable);
			}
			token.Children[1].Type = trueType;
			token.Children[2].Type = falseType;
			TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Variable);
		}

		/// <summary>
		/// Dispatches on token kind, and each handled kind leaves its result type on the stack.
		/// Kinds not listed push nothing and leave the token's Type unchanged.
		/// </summary>
		private static void CheckExpression(GMAssetCompiler.GMLToken token)
		{
			switch (token.Token)
			{
			case GMAssetCompiler.eToken.eConditional:
				CheckConditional(token);
				break;
			case GMAssetCompiler.eToken.eConstant:
				CheckConstant(token);
				break;
			case GMAssetCompiler.eToken.eFunction:
				CheckFunctionCall(token);
				break;
			case GMAssetCompiler.eToken.eVariable:
			case GMAssetCompiler.eToken.eVariableSimple:
			case GMAssetCompiler.eToken.eDot:
				CheckVariable(token);
				break;
			case GMAssetCompiler.eToken.eNew:
				CheckNew(token);
				break;
			case GMAssetCompiler.eToken.eBinary:
				CheckBinary(token);
				break;
			case GMAssetCompiler.eToken.eUnary:
				CheckUnary(token);
				break;
			case GMAssetCompiler.eToken.ePre:
				CheckPreIncrement(token, isExpression: true);
				break;
			case GMAssetCompiler.eToken.ePost:
				CheckPostIncrement(token, isExpression: true);
				break;
			case GMAssetCompiler.eToken.eFunctionDecl:
				// Function declarations used as values are typed Variable before their bodies are
				// checked.
				token.Type = GMAssetCompiler.eVM_Type.eVMT_Variable;
				TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Variable);
				CheckFunctionDecl(token);
				break;
			case GMAssetCompiler.eToken.eArrayRef:
				CheckArrayRef(token);
				break;
			case GMAssetCompiler.eToken.eCommaOperator:
				CheckCommaOperator(token);
				break;
			}
		}

		/// <summary>
		/// Expects a condition, a then-branch and an optional else-branch; any other child count is
		/// skipped entirely.
		/// </summary>
		private static void CheckIf(GMAssetCompiler.GMLToken token)
		{
			if (token.Children.Count == 3 || token.Children.Count == 2)
			{
				CheckExpression(token.Children[0]);
				CheckStatement(token.Children[1]);
				if (token.Children.Count > 2)
				{
					CheckStatement(token.Children[2]);
				}
			}
		}

		private static void CheckGlobalVar(GMAssetCompiler.GMLToken token)
		{
		}

		/// <summary>
		/// Children are target, operator and value. The target is checked first and pushes
		/// Variable, then the value; the value's type is popped onto the operator token, and the
		/// Variable from the target stays on the stack.
		/// </summary>
		private static void CheckCompoundAssign(GMAssetCompiler.GMLToken token, FileTransfer.AssignOperator assignOperator, bool isBitwise)
		{
			CheckVariable(token.Children[0]);
			CheckExpression(token.Children[2]);
			token.Children[1].Type = TypeStack.Pop();
		}

		/// <summary>
		/// Only three-child assignments are typed; other shapes and operator tokens not listed are
		/// left alone.
		/// </summary>
		private static void CheckAssign(GMAssetCompiler.GMLToken token)
		{
			if (token.Children.Count != 3)
			{
				return;
			}
			switch (token.Children[1].Token)
			{
			default:
				return;
			case GMAssetCompiler.eToken.eAssign:
			{
				// The value is checked before the target, and its type is stored on the operator
				// token.
				CheckExpression(token.Children[2]);
				GMAssetCompiler.eVM_Type type = TypeStack.Pop();
				CheckVariable(token.Children[0]);
				token.Children[1].Type = type;
				break;
			}
			case GMAssetCompiler.eToken.eAssignPlus:
				CheckCompoundAssign(token, FileTransfer.AssignOperator.Add, isBitwise: false);
				break;
			case GMAssetCompiler.eToken.eAssignMinus:
				CheckCompoundAssign(token, FileTransfer.AssignOperator.Subtract, isBitwise: false);
				break;
			case GMAssetCompiler.eToken.eAssignTimes:
				CheckCompoundAssign(token, FileTransfer.AssignOperator.Multiply, isBitwise: false);
				break;
			case GMAssetCompiler.eToken.eAssignDivide:
				CheckCompoundAssign(token, FileTransfer.AssignOperator.Divide, isBitwise: false);
				break;
			case GMAssetCompiler.eToken.eAssignOr:
				CheckCompoundAssign(token, FileTransfer.AssignOperator.Or, isBitwise: true);
				break;
			case GMAssetCompiler.eToken.eAssignAnd:
				CheckCompoundAssign(token, FileTransfer.AssignOperator.And, isBitwise: true);
				break;
			case GMAssetCompiler.eToken.eAssignXor:
				CheckCompoundAssign(token, FileTransfer.AssignOperator.Xor, isBitwise: true);
				break;
			case GMAssetCompiler.eToken.eAssignMod:
				CheckCompoundAssign(token, FileTransfer.AssignOperator.Modulo, isBitwise: false);
				break;
			}
		}

		/// <summary>
		/// The repeat count is walked so that its own subtree is typed, then its token is forced to
		/// Int whatever it inferred.
		/// </summary>
		private static void CheckRepeat(GMAssetCompiler.GMLToken token)
		{
			if (token.Children.Count == 2)
			{
				CheckExpression(token.Children[0]);
				token.Children[0].Type = GMAssetCompiler.eVM_Type.eVMT_Int;
				CheckStatement(token.Children[1]);
			}
		}

		/// <summary>
		/// Only the two-child form is checked: condition first, then the loop statement.
		/// </summary>
		private static void CheckWhile(GMAssetCompiler.GMLToken token)
		{
			if (token.Children.Count == 2)
			{
				CheckExpression(token.Children[0]);
				CheckStatement(token.Children[1]);
			}
		}

		/// <summary>
		/// The body is child 0 and the condition child 1, checked in that order.
		/// </summary>
		private static void CheckDo(GMAssetCompiler.GMLToken token)
		{
			if (token.Children.Count == 2)
			{
				CheckStatement(token.Children[0]);
				CheckExpression(token.Children[1]);
			}
		}

		/// <summary>
		/// Child 0 is checked, then child 1 as an expression, then child 3 before child 2.
		/// </summary>
		private static void CheckFor(GMAssetCompiler.GMLToken token)
		{
			if (token.Children.Count == 4)
			{
				CheckStatement(token.Children[0]);
				CheckExpression(token.Children[1]);
				CheckStatement(token.Children[3]);
				CheckStatement(token.Children[2]);
			}
		}

		/// <summary>
		/// Only the two-child form is checked: child 0 as an expression, then child 1 as a
		/// statement.
		/// </summary>
		private static void CheckWith(GMAssetCompiler.GMLToken token)
		{
			if (token.Children.Count == 2)
			{
				CheckExpression(token.Children[0]);
				CheckStatement(token.Children[1]);
			}
		}

		/// <summary>
		/// Child 0 is the switched value, and later children are case labels, default markers or
		/// statements in source order. Case constants go through CheckConstant directly, and other
		/// case labels through CheckExpression.
		/// </summary>
		private static void CheckSwitch(GMAssetCompiler.GMLToken token)
		{
			if (token.Children.Count <= 1)
			{
				return;
			}
			CheckExpression(token.Children[0]);
			for (int i = 1; i < token.Children.Count; i++)
			{
				switch (token.Children[i].Token)
				{
				case GMAssetCompiler.eToken.eDefault:
					break;
				case GMAssetCompiler.eToken.eCase:
					CheckExpression(token.Children[i].Children[0]);
					break;
				case GMAssetCompiler.eToken.eCaseConstant:
					CheckConstant(token.Children[i].Children[0]);
					break;
				default:
					CheckStatement(token.Children[i]);
					break;
				}
			}
		}

		private static void CheckBreak(GMAssetCompiler.GMLToken token)
		{
		}

		private static void CheckContinue(GMAssetCompiler.GMLToken token)
		{
		}

		private static void CheckExit(GMAssetCompiler.GMLToken token)
		{
		}

		/// <summary>
		/// A bare return has no child and checks nothing.
		/// </summary>
		private static void CheckReturn(GMAssetCompiler.GMLToken token)
		{
			if (token.Children.Count == 1)
			{
				CheckExpression(token.Children[0]);
			}
		}

		/// <summary>
		/// Types both the increment token and its target as Variable. An eVariable target goes
		/// through CheckExpression, which pushes Variable; an eVariableSimple or other target
		/// pushes Variable directly; a dot target has its owner and index expressions checked, each
		/// leaving its own type. isExpression does not affect the result.
		/// </summary>
		private static void CheckPreIncrement(GMAssetCompiler.GMLToken token, bool isExpression)
		{
			if (token.Children.Count != 1)
			{
				return;
			}
			GMAssetCompiler.GMLToken target = token.Children[0];
			switch (target.Token)
			{
			case GMAssetCompiler.eToken.eVariable:
			{
				// token.Children has exactly one entry here, so this checks only the target.
				for (int i = 0; i < token.Children.Count; i++)
				{
					CheckExpression(token.Children[i]);
				}
				break;
			}
			case GMAssetCompiler.eToken.eVariableSimple:
				TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Variable);
				break;
			case GMAssetCompiler.eToken.eDot:
				if (target.Children.Count >= 2)
				{
					CheckExpression(target.Children[0]);
					if (target.Children[1].Children.Count > 0)
					{
						CheckExpression(target.Children[1].Children[0]);
						if (target.Children[1].Children.Count > 1)
						{
							CheckExpression(target.Children[1].Children[1]);
						}
					}
				}
				break;
			default:
				TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Variable);
				break;
			}
			token.Type = GMAssetCompiler.eVM_Type.eVMT_Variable;
			target.Type = GMAssetCompiler.eVM_Type.eVMT_Variable;
		}

		/// <summary>
		/// Same handling as CheckPreIncrement, case for case.
		/// </summary>
		private static void CheckPostIncrement(GMAssetCompiler.GMLToken token, bool isExpression)
		{
			if (token.Children.Count != 1)
			{
				return;
			}
			GMAssetCompiler.GMLToken target = token.Children[0];
			switch (target.Token)
			{
			case GMAssetCompiler.eToken.eVariable:
			{
				for (int i = 0; i < token.Children.Count; i++)
				{
					CheckExpression(token.Children[i]);
				}
				break;
			}
			case GMAssetCompiler.eToken.eVariableSimple:
				TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Variable);
				break;
			case GMAssetCompiler.eToken.eDot:
				if (target.Children.Count >= 2)
				{
					CheckExpression(target.Children[0]);
					if (target.Children[1].Children.Count > 0)
					{
						CheckExpression(target.Children[1].Children[0]);
						if (target.Children[1].Children.Count > 1)
						{
							CheckExpression(target.Children[1].Children[1]);
						}
					}
				}
				break;
			default:
				TypeStack.Push(GMAssetCompiler.eVM_Type.eVMT_Variable);
				break;
			}
			token.Type = GMAssetCompiler.eVM_Type.eVMT_Variable;
			target.Type = GMAssetCompiler.eVM_Type.eVMT_Variable;
		}

		/// <summary>
		/// Each declared name is a child, and names without an initialiser have no children and are
		/// skipped. An initialiser is either a block or an assignment in the form CheckAssign
		/// handles.
		/// </summary>
		private static void CheckVar(GMAssetCompiler.GMLToken token)
		{
			foreach (GMAssetCompiler.GMLToken child in token.Children)
			{
				if (child.Children.Count <= 0)
				{
					continue;
				}
				if (child.Children[0].Token == GMAssetCompiler.eToken.eBlock)
				{
					CheckBlock(child.Children[0]);
				}
				else
				{
					CheckAssign(child.Children[0]);
				}
			}
		}

		/// <summary>
		/// Acts only when the token is a catch: child 0 is checked as a variable and child 1 as a
		/// statement.
		/// </summary>
		private static void CheckCatch(GMAssetCompiler.GMLToken token)
		{
			if (token.Token == GMAssetCompiler.eToken.eCatch)
			{
				CheckVariable(token.Children[0]);
				CheckStatement(token.Children[1]);
			}
		}

		/// <summary>
		/// Acts only when the token is a finally, whose child 0 is checked as a statement.
		/// </summary>
		private static void CheckFinally(GMAssetCompiler.GMLToken token)
		{
			if (token.Token == GMAssetCompiler.eToken.eFinally)
			{
				CheckStatement(token.Children[0]);
			}
		}

		/// <summary>
		/// All three children must exist. A slot whose token is not eCatch or eFinally is ignored
		/// by the matching helper.
		/// </summary>
		private static void CheckTry(GMAssetCompiler.GMLToken token)
		{
			CheckStatement(token.Children[0]);
			CheckCatch(token.Children[1]);
			CheckFinally(token.Children[2]);
		}

		private static void CheckThrow(GMAssetCompiler.GMLToken token)
		{
			CheckExpression(token.Children[0]);
		}

		/// <summary>
		/// All but the last sub-expression are walked only for their subtrees. Any type they pushed
		/// is popped, so the operator leaves just the last one's type. The token's Type is copied
		/// from the last child, so (a, 5) takes Int from the constant.
		/// </summary>
		private static void CheckCommaOperator(GMAssetCompiler.GMLToken token)
		{
			for (int i = 0; i < token.Children.Count; i++)
			{
				int count = TypeStack.Count;
				CheckExpression(token.Children[i]);
				// Comparing depths avoids a pop when a child pushed nothing, as an unhandled token
				// kind does.
				if (i != token.Children.Count - 1 && TypeStack.Count > count)
				{
					TypeStack.Pop();
				}
			}
			if (token.Children.Count > 0)
			{
				token.Type = token.Children[token.Children.Count - 1].Type;
			}
		}

		/// <summary>
		/// Same pop rule as the comma operator: only the last child's type stays on the stack, and
		/// the token's own Type is left unset.
		/// </summary>
		private static void CheckArrayRef(GMAssetCompiler.GMLToken token)
		{
			for (int i = 0; i < token.Children.Count; i++)
			{
				int count = TypeStack.Count;
				CheckExpression(token.Children[i]);
				if (i != token.Children.Count - 1 && TypeStack.Count > count)
				{
					TypeStack.Pop();
				}
			}
		}

		/// <summary>
		/// Like CheckVar, but every child must have at least one child, because child.Children[0]
		/// is read without an empty check.
		/// </summary>
		private static void CheckStatic(GMAssetCompiler.GMLToken token)
		{
			foreach (GMAssetCompiler.GMLToken child in token.Children)
			{
				if (child.Children[0].Token == GMAssetCompiler.eToken.eBlock)
				{
					CheckBlock(child.Children[0]);
				}
				else
				{
					CheckAssign(child.Children[0]);
				}
			}
		}

		/// <summary>
		/// Dispatches a statement token. Statements are not meant to leave a type, so calls and
		/// function declarations pop what they pushed.
		/// </summary>
		private static void CheckStatement(GMAssetCompiler.GMLToken token)
		{
			switch (token.Token)
			{
			case GMAssetCompiler.eToken.eBegin:
			case GMAssetCompiler.eToken.eBlock:
				CheckBlock(token);
				break;
			case GMAssetCompiler.eToken.eAssign:
				CheckAssign(token);
				break;
			case GMAssetCompiler.eToken.eFunction:
			{
				// A call used as a statement has no use for its value, so the type it pushed is
				// popped.
				int count = TypeStack.Count;
				CheckFunctionCall(token);
				if (count != TypeStack.Count)
				{
					TypeStack.Pop();
				}
				break;
			}
			case GMAssetCompiler.eToken.eIf:
				CheckIf(token);
				break;
			case GMAssetCompiler.eToken.eWhile:
				CheckWhile(token);
				break;
			case GMAssetCompiler.eToken.eDo:
				CheckDo(token);
				break;
			case GMAssetCompiler.eToken.eFor:
				CheckFor(token);
				break;
			case GMAssetCompiler.eToken.eRepeat:
				CheckRepeat(token);
				break;
			case GMAssetCompiler.eToken.eExit:
				CheckExit(token);
				break;
			case GMAssetCompiler.eToken.eBreak:
				CheckBreak(token);
				break;
			case GMAssetCompiler.eToken.eContinue:
				CheckContinue(token);
				break;
			case GMAssetCompiler.eToken.eWith:
				CheckWith(token);
				break;
			case GMAssetCompiler.eToken.eReturn:
				CheckReturn(token);
				break;
			case GMAssetCompiler.eToken.eSwitch:
				CheckSwitch(token);
				break;
			case GMAssetCompiler.eToken.eVar:
				CheckVar(token);
				break;
			case GMAssetCompiler.eToken.eGlobalVar:
				CheckGlobalVar(token);
				break;
			case GMAssetCompiler.eToken.eTry:
				CheckTry(token);
				break;
			case GMAssetCompiler.eToken.eThrow:
				CheckThrow(token);
				break;
			case GMAssetCompiler.eToken.eStatic:
				CheckStatic(token);
				break;
			case GMAssetCompiler.eToken.eFunctionDecl:
			{
				// CheckFunctionDecl pushes only when it has at least three children, so the pop
				// depends on the depth having changed.
				int count = TypeStack.Count;
				CheckFunctionDecl(token);
				if (count != TypeStack.Count)
				{
					TypeStack.Pop();
				}
				break;
			}
			case GMAssetCompiler.eToken.eDot:
				CheckVariable(token);
				break;
			case GMAssetCompiler.eToken.ePre:
				CheckPreIncrement(token, isExpression: false);
				break;
			case GMAssetCompiler.eToken.eCommaOperator:
				CheckCommaOperator(token);
				break;
			case GMAssetCompiler.eToken.ePost:
				CheckPostIncrement(token, isExpression: false);
				break;
			default:
				// Unhandled statement kinds are only reported on the console, and checking goes on
				// with the next statement.
				Console.WriteLine("Token is undefined at CompileStatement", token);
				break;
			}
		}

		/// <summary>
		/// Checks each child as a statement, in order; an empty block does nothing.
		/// </summary>
		private static void CheckBlock(GMAssetCompiler.GMLToken token)
		{
			foreach (GMAssetCompiler.GMLToken child in token.Children)
			{
				CheckStatement(child);
			}
		}

		/// <summary>
		/// A root that is a function declaration or a block is checked, and any other root kind is
		/// ignored. Results are left in the tokens' Type fields, and the shared stack is not
		/// cleared before or after.
		/// </summary>
		public static void CheckScript(GMAssetCompiler.GMLToken token)
		{
			switch (token.Token)
			{
			case GMAssetCompiler.eToken.eFunctionDecl:
				CheckFunctionDecl(token);
				break;
			case GMAssetCompiler.eToken.eBlock:
				CheckBlock(token);
				break;
			}
		}
	}
}
