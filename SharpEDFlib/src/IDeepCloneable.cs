/*
 * Lets an object return a deep copy, either untyped or as T.
 */
namespace SharpEDFlib
{
    public interface IDeepCloneable
    {
        object DeepClone();
    }

    public interface IDeepCloneable<T> : IDeepCloneable
    {
        new T DeepClone();
    }
}
