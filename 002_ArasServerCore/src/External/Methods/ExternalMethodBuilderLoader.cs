/*
 * Scans assemblies named by the executing assembly's InternalsVisibleTo attributes once, at
 * construction, and records a compiled parameterless constructor for each concrete, non-generic
 * IMethodFactory type. Each constructor is stored under a "type full name,simple assembly name"
 * key. Create looks a key up and runs the stored delegate, so each call yields a new factory
 * instance. Assemblies that cannot be found, loaded or read as valid images are skipped silently.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Aras.Server.Core.External.Methods
{
    /// <summary>
    /// Loads external methods from assemblies where the executing assembly has <see cref="InternalsVisibleToAttribute"/>.
    /// </summary>
    internal class ExternalMethodBuilderLoader
    {
        /// <summary>
        /// Concurrent so that Create can read from several threads; entries are only added in the
        /// constructor.
        /// </summary>
        private readonly ConcurrentDictionary<string, Func<IMethodFactory>> _builderMap = new ConcurrentDictionary<string, Func<IMethodFactory>>();

        public ExternalMethodBuilderLoader()
        {
            foreach (var assemblyName in GetAssemblyNames())
            {
                try
                {
                    var assembly = Assembly.Load(assemblyName);
                    var types = assembly
                        .GetTypes()
                        .Where(t => typeof(IMethodFactory).IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters);

                    foreach (var type in types)
                    {
                        var ci = type.GetConstructor(Array.Empty<Type>());
                        // Types without a public parameterless constructor are left out, so Create
                        // returns null for their keys.
                        if (ci == null)
                        {
                            continue;
                        }

                        // Equivalent of 'function() { new Ci() }'
                        var func = Expression
                            .Lambda<Func<IMethodFactory>>(Expression.New(ci))
                            .Compile();
                        var factoryKey = string.Format(
                            CultureInfo.InvariantCulture,
                            "{0},{1}",
                            type.FullName,
                            type.Assembly.FullName.Split(',')[0]);
                        // A repeated key, such as the same assembly named by two attributes,
                        // throws here; that exception is not caught and escapes the constructor.
                        if (!_builderMap.TryAdd(factoryKey, func))
                        {
                            throw new InvalidOperationException($"Unexpected 'try add' result for key={factoryKey}");
                        }
                    }
                }
                catch (FileNotFoundException)
                {
                }
                catch (FileLoadException)
                {
                }
                catch (BadImageFormatException)
                {
                }
            }
        }

        private static IList<string> GetAssemblyNames()
        {
            return Assembly.GetExecutingAssembly()
                .GetCustomAttributes(typeof(InternalsVisibleToAttribute), false)
                .Cast<InternalsVisibleToAttribute>()
                .Select(attribute => attribute.AssemblyName)
                .ToList();
        }

        public IMethodFactory Create(string factoryName)
        {
            // An unknown key yields null; a null key makes ConcurrentDictionary throw
            // ArgumentNullException.
            _builderMap.TryGetValue(factoryName, out var func);
            return func == null ? null : func();
        }
    }
}
