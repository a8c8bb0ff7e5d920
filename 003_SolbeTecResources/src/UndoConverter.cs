/*
 * Reuses the base converter's reading logic but claims IUndoCommand types instead of
 * IJSONSerialise.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace SolbeTec.Resources
{
    public class UndoConverter : ConverterBase
    {
        public override bool CanConvert(Type o)
        {
            return typeof(IUndoCommand).IsAssignableFrom(o);
        }
    }
}
