/*
 * Supplies Autofac registrations on demand for any type whose namespace starts with "ASP",
 * ignoring case, so such types resolve without being registered ahead of time. Each offered
 * registration builds the type by reflection and then fills the properties picked by
 * InternalPropertySelector.Instance.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;

using Autofac;
using Autofac.Core;
using Autofac.Core.Activators.Reflection;
using Autofac.Builder;

namespace Aras.Server.Core.DependencyInjection
{
    internal class WebFormRegistrationSource : IRegistrationSource
    {
        public IEnumerable<IComponentRegistration> RegistrationsFor(
            Service service,
            Func<Service, IEnumerable<IComponentRegistration>> registrationAccessor)
        {
            // Services that carry no type give null here and so get no registration.
            var serviceType = (service as IServiceWithType)?.ServiceType;

            // A type with no namespace has a null Namespace, and no registration is offered for
            // it.
            if (serviceType != null && serviceType.Namespace != null &&
                serviceType.Namespace.StartsWith("ASP", true, CultureInfo.InvariantCulture))
            {
                return new IComponentRegistration[]
                {
                RegistrationBuilder
                    .ForType(serviceType)
                    .PropertiesAutowired(InternalPropertySelector.Instance)
                    .CreateRegistration()
                };
            }
            // Any other service gets an empty set, which leaves its resolution to other
            // registration sources.
            return Enumerable.Empty<IComponentRegistration>();
        }
        public bool IsAdapterForIndividualComponents
        {
            get { return true; }
        }
    }
}
