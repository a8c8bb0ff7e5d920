/*
 * Abstract disposable base that holds a raw UIntPtr key handle; the constructor stores it, and
 * HKey lets it be read or replaced.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace RegistryKeys
{
    internal abstract partial class RegistryKeyBase : IDisposable
    {
        private UIntPtr hKey;

        public RegistryKeyBase(UIntPtr handle) => HKey = handle;

        public UIntPtr HKey
        {
            get => hKey;
            set => hKey = value;
        }
    }
}
