using System;
using System.Globalization;
using Autofac;
using Autofac.Core;

namespace Aras.Server.Core;

/// <summary>
///   Factory for creating <see cref="IInternalMethod" /> instances.
/// </summary>
internal class InternalMethodsFactory : Aras.Server.Core.Abstractions.Internal.IInternalMethodsFactory
{
  private readonly ILifetimeScope _container;
  private readonly IInternalMethodMap _methodMap;

  /// <summary>
  ///   Initializes a new instance of the <see cref="InternalMethodsFactory" /> class.
  /// </summary>
  /// <param name="container">The <see cref="ILifetimeScope" /> instance describing the dependency injection container.</param>
  /// <param name="methodMap">The <see cref="IInternalMethodMap" /> model object with information about internal methods.</param>
  public InternalMethodsFactory(
    ILifetimeScope container,
    IInternalMethodMap methodMap)
  {
    _container = container;
    _methodMap = methodMap;
  }

  /// <summary>
  ///   Creates a new instance of the <see cref="IInternalMethod" /> implementation, based on its .NET type name.
  /// </summary>
  /// <param name="method">The .NET type name to be created.</param>
  /// <returns>The <see cref="IInternalMethod" />.</returns>
  public IInternalMethod GetMethodByTypeName(
    string method)
  {
    return GetMethodByType(_methodMap.GetMethodType(method));
  }

  /// <summary>
  ///   Creates a new instance of the <see cref="IInternalMethod" /> implementation of type <typeparamref name="T" />.
  /// </summary>
  /// <typeparam name="T">The .NET type of the method to create.</typeparam>
  /// <returns>The <see cref="IInternalMethod" />.</returns>
  public IInternalMethod GetMethodByType<T>()
    where T : IInternalMethod
  {
    return GetMethodByType(typeof(T));
  }

  private IInternalMethod GetMethodByType(
    Type methodType)
  {
    if (methodType is null)
    {
      // A method name the map does not know yields a null type and fails here.
      throw new ArgumentNullException("methodType");
    }

    // Checks by interface name so an unrelated type gives a clear argument error instead of a
    // failed cast.
    if (methodType.GetInterface(nameof(IInternalMethod)) is null)
    {
      throw new ArgumentException(
        string.Format(CultureInfo.CurrentCulture, "Type {0} does not implement {1} interface.",
          methodType.FullName, nameof(IInternalMethod)));
    }

    // Types must be registered in the Autofac container; resolving through it fills their
    // constructor dependencies.
    if (!_container.TryResolve(methodType, out var method))
    {
      throw new DependencyResolutionException(string.Format(CultureInfo.CurrentCulture, "Type {0} is not registered in the container.",
        methodType.FullName));
    }

    return (IInternalMethod)method;
  }
}
