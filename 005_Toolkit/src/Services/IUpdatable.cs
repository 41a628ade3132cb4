/*
 * Declares an Update method that receives a value of type T.
 */
namespace Toolkit.Services
{
    public interface IUpdatable<T>
    {
        void Update(T obj);
    }
}
