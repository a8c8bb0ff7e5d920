/*
 * Declares a handler signature that takes one FontTTF and returns nothing.
 */
using SharpFont;
using System.Reflection.Emit;

namespace Graphics
{
	public delegate void FontChanged(SolbeTec.Graphics.FontTTF _font);
}
