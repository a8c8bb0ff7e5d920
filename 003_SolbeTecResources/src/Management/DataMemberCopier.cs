/*
 * Copies each public instance field and each readable, writable public instance property marked
 * with DataMemberAttribute from one object onto another of the same runtime type, optionally
 * tracing each member name and value.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace SolbeTec.Resources.Management
{
    public static class DataMemberCopier
    {
        public static void CopyFieldsAndProperties(object source, object destination, bool trace)
        {
            // If types don't agree, sod off.
            if (source.GetType() != destination.GetType())
            {
                // The exact runtime types must match, so a base and derived pair is rejected even
                // though the base members would fit.
                throw new Exception("Types mismatch for field and property copying.");
            }

            Type typeToLookFor = source.GetType();
            // Non-public members are never seen with these flags, so private fields are not copied
            // even when they are marked DataMember.
            BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;

            foreach (FieldInfo finfo in typeToLookFor.GetFields(flags))
            {
                if (finfo.GetCustomAttribute<DataMemberAttribute>() != null)
                {
                    object? value = finfo.GetValue(source);
                    // Reflection assigns the value as read, so reference-typed members end up
                    // referring to the same object in both source and destination rather than
                    // being cloned.
                    finfo.SetValue(destination, value);

                    if (trace)
                    {
                        Trace.WriteLine($"    === {finfo.Name} = {value}");
                    }
                }
            }

            foreach (PropertyInfo pinfo in typeToLookFor.GetProperties(flags))
            {
                // Marked properties that lack a getter or a setter are skipped.
                if (pinfo.GetCustomAttribute<DataMemberAttribute>() != null &&
                    pinfo.CanRead &&
                    pinfo.CanWrite
                    )
                {
                    object? value = pinfo.GetValue(source);
                    pinfo.SetValue(destination, value);

                    if (trace)
                    {
                        Trace.WriteLine($"    === {pinfo.Name} = {value}");
                    }
                }
            }
        }
    }
}
