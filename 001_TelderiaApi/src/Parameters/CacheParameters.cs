/*
 * Holds a single switch that asks for the cache to be skipped.
 */
namespace Telderia.Api.Parameters
{
    public class CacheParameters
    {
        public bool IsAvoidCache { get; set; }
    }
}
