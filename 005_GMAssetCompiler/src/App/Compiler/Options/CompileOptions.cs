/*
 * Holds six public boolean switches, each false until a caller sets it.
 */
namespace App.Compiler.Options
{
    sealed class CompileOptions
    {
        public bool Flag1;
        public bool Flag2;
        public bool Flag3;
        public bool Flag4;
        public bool Flag5;
        public bool Flag6;
    }
}
