/*
 * Creates an object of a requested reference type from a loose argument list.
 */
namespace ImageSystem.Document.Shared;

public interface IDocumentFactory
{
    T Create<T>(params object[] parameters) where T : class;
}
