/*
 * Concrete RegistryKeyBase that passes its stored HKey to static members of ns26.Class189 to close
 * the key and read named values. The parameterless constructor starts with a zero handle.
 */
using System;
using RegistryKeys;

namespace Events
{
    internal sealed class RegistryKeyHandle : RegistryKeyBase
    {
        public RegistryKeyHandle() : base(UIntPtr.Zero)
        {
        }

        public RegistryKeyHandle(UIntPtr handle) : base(handle)
        {
        }

        public override void CloseHandle() => ns26.Class189.smethod_0(HKey);

        public override object GetValue(string name) => ns26.Class189.GetValue(HKey, name);

        public override bool TryGetValue(string name, out object value)
        {
            // Success means only that the read returned something other than null.
            value = ns26.Class189.GetValue(HKey, name);
            return value != null;
        }
    }
}
