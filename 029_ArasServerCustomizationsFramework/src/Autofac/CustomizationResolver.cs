using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Aras.Server.CustomizationsFramework.Autofac
{
    /// <summary>
    /// A customization is a non-abstract class of one of the given assemblies that derives from the
    /// default class. Two customizations of one class are an error; with none, the default class is
    /// used.
    /// </summary>
    internal class CustomizationResolver : ICustomizationResolver
    {
        private readonly IReadOnlyCollection<Assembly> _customizationAssemblies;

        public CustomizationResolver(IEnumerable<Assembly> customizationAssemblies)
        {
            _customizationAssemblies = (customizationAssemblies ?? throw new ArgumentNullException(nameof(customizationAssemblies))).ToList();
        }

        public Type Resolve(Type defaultType)
        {
            var customizations = _customizationAssemblies
                .SelectMany(assembly => assembly.GetTypes())
                .Where(type => type.IsClass && !type.IsAbstract && type != defaultType && defaultType.IsAssignableFrom(type))
                .ToList();
            if (customizations.Count > 1)
            {
                throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0} has more than one customization: {1}.", defaultType.FullName, string.Join(", ", customizations.Select(type => type.FullName))));
            }

            return customizations.Count == 1 ? customizations[0] : defaultType;
        }
    }
}
