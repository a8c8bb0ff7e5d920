/*
 * Prints an indented text tree of the objects that DataMemberGraphVisitor reaches from a root
 * object, one line per visited object, through a caller-supplied line writer. Report gives the
 * visitor a visit function that accepts every member and a trace function that formats each visit.
 * Each line shows depth as indentation, the type name, an optional name property, the hash code
 * and whether the object was seen for the first time. Indentation strings are built once per depth
 * and reused.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace SolbeTec.Resources
{
    // Writes a text-based report on members referenced from the given root object.
    // Useful for figuring out why some member is being serialized.
    public static class DataMemberGraphTextReport
    {
        /// <summary>
        /// considerForCyclesFunc is passed to the visitor unchanged; lines come out in the order
        /// the visitor calls the trace function.
        /// </summary>
        public static void Report(object rootObj,
            DataMemberGraphVisitor.ConsiderForCyclesFunc considerForCyclesFunc,
            System.Action<string> writeLine)
        {
            Dictionary<int, string> indentationDict = new Dictionary<int, string>();

            // Returns true for every member, so the report itself never filters what the visitor
            // reports.
            DataMemberGraphVisitor.ForEachDataMemberVisitFunc preOrderVisitFunc
                = (object _, bool _) => true;

            DataMemberGraphVisitor.TraceFunc traceFunc
                = (depth, o, firstTimeSeen) =>
                {
                    string firstTimeStr= firstTimeSeen ? "(first seen)" : "";
                    // Example: an object of type Foo at depth 2 whose name property is "a" prints
                    // eight spaces, then "- Foo name='a' #" followed by its hash code and "(first
                    // seen)".
                    string lineStr= $"{GetIndentation(depth)}- {o.GetType().Name} {GetPersonInfo(o)} #{o.GetHashCode()} {firstTimeStr}";
                    writeLine(lineStr);
                };

            DataMemberGraphVisitor.ForEachDataMember(rootObj,
                preOrderVisitFunc,
                null,
                true, // considerFields; seems to have the same effects as ignoreFields: false
                considerForCyclesFunc,
                traceFunc);

            // Caches one padding string per depth: depth 3 builds 12 spaces on first use and
            // returns the cached string after that.
            string GetIndentation(int level)
            {
                if ( indentationDict.TryGetValue(level, out string str) ) 
                {
                    return str;
                }
                string newStr= new string(' ', level * 4);
                indentationDict[level]= newStr;
                return newStr;
            }
        }

        /// <summary>
        /// Despite the parameter name, only properties are looked up, public or non-public instance
        /// ones; a missing property yields null rather than an exception.
        /// </summary>
        static object PrivateGetMember(object obj, string fieldName)
        {
            return obj.GetType()
                .GetProperty(fieldName,
                    BindingFlags.NonPublic
                    | BindingFlags.Public
                    | BindingFlags.Instance
                    | BindingFlags.FlattenHierarchy
                    )?.GetValue(obj);
        }

        static string GetPersonInfo(object person)
        {
            // A name property, when present, must hold a string for this cast; objects without one
            // get an empty info string.
            string nameStr= (string) PrivateGetMember(person, "name");
            if ( null == nameStr ) 
            {
                return "";
            }
            return $"name='{nameStr}'";
        }
    }
}
