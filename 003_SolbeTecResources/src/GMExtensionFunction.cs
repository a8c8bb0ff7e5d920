/*
 * Describes one function exported by an extension file: its external name, integer kind and return
 * type, help text, argument count and a list of integer argument codes. GetArgsString turns either
 * the help text or the argument list into a parenthesised signature string.
 */
using System.Runtime.Serialization;
using SolbeTec.Resources.FastSerialisation;
using SolbeTec.Inspector;
using System.Collections.Generic;
using System;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMExtensionFunction : ResourceBase
    {
        private string mExternalName = "";
        [DataMember]
        public string externalName { get { return GetValue(mExternalName); } set { SetValueAndThrowChange(value, ref mExternalName); } }
        private int mKind;
        [DataMember]
        [InspectableIgnore]
        public int kind { get { return GetValue(mKind); } set { SetValueAndThrowChange(value, ref mKind); } }
        private string mHelp = "";
        [DataMember]
        public string help { get { return GetValue(mHelp); } set { SetValueAndThrowChange(value, ref mHelp); } }
        private bool mHidden;
        [DataMember]
        public bool hidden { get { return GetValue(mHidden); } set { SetValueAndThrowChange(value, ref mHidden); } }
        private int mReturnType;
        [DataMember]
        [InspectableIgnore]
        public int returnType { get { return GetValue(mReturnType); } set { SetValueAndThrowChange(value, ref mReturnType); } }
        private int mArgCount;
        [DataMember]
        public int argCount { get { return GetValue(mArgCount); } set { SetValueAndThrowChange(value, ref mArgCount); } }
        private ResourceList<int> mArgs = new ResourceList<int>();
        [DataMember]
        public ResourceList<int> args { get { return GetValue(mArgs); } set { SetValueAndAlwaysThrowChange(value, ref mArgs); } }
        private string mDocumentation = "";
        [DataMember]
        public string documentation { get { return GetValue(mDocumentation); } set { SetValueAndThrowChange(value, ref mDocumentation); } }

        public override string GetPath(string _name = null)
        {
            return String.Empty;
        }

        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);
        }

        /// <summary>
        /// Only the args list is given an owner here; a null list is skipped.
        /// </summary>
        protected override void SetIChangeableOwners()
        {
            if (args != null)
                args.Owner = this;
        }

        /// <summary>
        /// Without help text, the signature comes from args alone and argCount plays no part: code
        /// 1 maps to string and every other code to number, so args [1, 0, 2] gives "(string,
        /// number, number)" and an empty list gives "()".
        /// </summary>
        public string GetArgsString()
        {
            string str = "(";
            if (string.IsNullOrEmpty(help))
            {
                IEnumerator<int> enumerator = args.GetEnumerator();
                if (enumerator.MoveNext())
                {
                    int current = enumerator.Current;
                    str += current == 1 ? "string" : "number";
                    while (enumerator.MoveNext())
                    {
                        current = enumerator.Current;
                        str += current == 1 ? ", string" : ", number";
                    }
                }
            }
            else
            {
                // With help text, the part between the first '(' and the first ')' is used, so
                // "f(a, b)" gives "(a, b)"; if that ')' is missing or comes before the '(',
                // nothing is added and the result is "()".
                int openParen = help.IndexOf('(');
                if (openParen > -1)
                {
                    int closeParen = help.IndexOf(')');
                    if (closeParen > openParen)
                        str += help.Substring(openParen + 1, closeParen - openParen - 1);
                }
                else
                    str += help.Replace(" ", string.Empty);
            }
            return str + ")";
        }
    }
}
