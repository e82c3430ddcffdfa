using System;

namespace Aras.Server.CustomizationsFramework.Autofac
{
    /// <summary>
    /// Chooses the class that implements a customizable service: a customization of the default
    /// class, or the default class itself.
    /// </summary>
    internal interface ICustomizationResolver
    {
        Type Resolve(Type defaultType);
    }
}
