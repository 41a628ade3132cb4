/*
 * Holds four unsigned 32-bit words together as one value type inside this assembly.
 */
namespace Toolkit.Crypt
{
    internal struct ABCDStruct
    {
        public uint A;
        public uint B;
        public uint C;
        public uint D;
    }
}
