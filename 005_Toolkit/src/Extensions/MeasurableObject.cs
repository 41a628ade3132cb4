using System.Runtime.Serialization;

namespace Toolkit.Extensions
{
    /// <summary>
    /// An object that estimates the memory its useful fields take, so cached lists can be trimmed.
    /// </summary>
    [DataContract]
    public abstract class MeasurableObject
    {
        public int UsefulMemorySize
        {
            get { return CalculateUsefulMemorySize(); }
        }

        protected abstract int CalculateUsefulMemorySize();

        protected static int GetMemorySize(string value)
        {
            return value == null ? 0 : value.Length * sizeof(char);
        }

        protected static int GetMemorySize(int value)
        {
            return sizeof(int);
        }

        protected static int GetMemorySize(int? value)
        {
            return value.HasValue ? sizeof(int) : 0;
        }

        protected static int GetMemorySize(long value)
        {
            return sizeof(long);
        }
    }
}
