/*
 * Builds objects by reflection for the document layer. Create tries non-private constructors from
 * the most parameters to the fewest and uses the first one that TryBind can fill. TryBind takes
 * the caller's values in order, each only if it fits the next constructor parameter, and fills the
 * remaining parameters from the service provider or from their default values.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace ImageSystem.Document.Shared;

/// <summary>
/// Creates documents through their public or internal constructors: the given parameters fill the constructor's
/// parameters in order by type, and the parameters the caller does not pass come from the application's services.
/// </summary>
public sealed class LocalDocumentFactory : IDocumentFactory
{
    private readonly IServiceProvider _services;

    public LocalDocumentFactory(IServiceProvider services)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
    }

    public T Create<T>(params object[] parameters) where T : class
    {
        // A null params array means the caller passed a single null, so it is treated as one null
        // argument.
        parameters ??= [null!];
        // Private constructors are excluded; internal and protected ones are tried.
        var constructors = typeof(T).GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(constructor => !constructor.IsPrivate)
            .OrderByDescending(constructor => constructor.GetParameters().Length);
        foreach (ConstructorInfo constructor in constructors)
        {
            // Skips a constructor that cannot use every given value or fill every other parameter.
            if (TryBind(constructor.GetParameters(), parameters) is not { } arguments)
                continue;
            try
            {
                return (T)constructor.Invoke(arguments);
            }
            catch (TargetInvocationException exception) when (exception.InnerException is not null)
            {
                // Rethrows the constructor's own exception with its original stack trace instead
                // of the reflection wrapper, so the throw below is never reached.
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                throw;
            }
        }

        throw new InvalidOperationException(
            $"No constructor of {typeof(T).Name} accepts ({string.Join(", ", parameters.Select(item => item?.GetType().Name ?? "null"))}) with the remaining parameters from the application's services.");
    }

    private object?[]? TryBind(ParameterInfo[] parameters, object[] given)
    {
        var arguments = new object?[parameters.Length];
        int next = 0;
        for (int index = 0; index < parameters.Length; index++)
        {
            Type type = parameters[index].ParameterType;
            // Given values are tried before services, so a given value wins even when its type is
            // also registered. A value that does not fit is kept for the next parameter. Example:
            // ("Save", exception, null) fills (string, Exception, Func<Task>?) in order, because
            // null fits a reference type.
            if (next < given.Length && Fits(given[next], type))
            {
                arguments[index] = given[next++];
            }
            else if (_services.GetService(type) is { } service)
            {
                arguments[index] = service;
            }
            else if (parameters[index].HasDefaultValue)
            {
                arguments[index] = parameters[index].DefaultValue;
            }
            else
            {
                return null;
            }
        }

        // Every given value must be used; any value left over rejects the constructor.
        return next == given.Length ? arguments : null;
    }

    /// <summary>
    /// Null fits reference types and Nullable&lt;T&gt;, but never a plain value type.
    /// </summary>
    private static bool Fits(object? value, Type type) => value is null
        ? !type.IsValueType || Nullable.GetUnderlyingType(type) is not null
        : type.IsInstanceOfType(value);
}
