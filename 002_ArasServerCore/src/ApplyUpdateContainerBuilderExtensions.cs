/*
 * Adds to an Autofac builder, in one extension call, the types that ApplyUpdate resolves by
 * interface. Each concrete command, query, validator and logger is exposed only as the interface
 * named beside it, not as its own class.
 */
using System.Xml;
using Autofac;
using Aras.Server.Core.AppliedUpdate.Parse;
using Aras.Server.Core.AppliedUpdate.Parse.Csv;
using Aras.Server.Core.AppliedUpdate.Parse.Range;

namespace Aras.Server.Core
{
    internal static class ApplyUpdateContainerBuilderExtensions
    {
        /// <summary>
        /// Registers the commands and the query that ApplyUpdate runs: recording an applied update,
        /// running it, looking it up, parsing the iterations of a request, and the check of the update
        /// it reads.
        /// </summary>
        internal static void RegisterApplyUpdateDependencies(this ContainerBuilder builder)
        {
            // With InstancePerLifetimeScope, everything resolved in the same scope shares one
            // command object, and each new scope gets a new one.
            builder.RegisterType<AppliedUpdate.Create.Command>()
                .As<ICommand<AppliedUpdate.Create.Request, XmlDocument>>()
                .InstancePerLifetimeScope();
            builder.RegisterType<AppliedUpdate.RunUpdate.Command>()
                .As<ICommand<AppliedUpdate.RunUpdate.Request, XmlDocument>>()
                .InstancePerLifetimeScope();
            builder.RegisterType<AppliedUpdate.Get.Query>()
                .As<IQuery<AppliedUpdate.Get.Request, XmlDocument>>()
                .InstancePerLifetimeScope();
            // The three parse commands share ParseResult as output but take different request
            // types, so each is resolved through its own closed ICommand interface.
            builder.RegisterType<ParseIterationsTagCommand>()
                .As<ICommand<ParseIterationsTagRequest, ParseResult>>()
                .InstancePerLifetimeScope();
            builder.RegisterType<ParseCsvCommand>()
                .As<ICommand<ParseCsvRequest, ParseResult>>()
                .InstancePerLifetimeScope();
            builder.RegisterType<ParseRangeCommand>()
                .As<ICommand<ParseRangeRequest, ParseResult>>()
                .InstancePerLifetimeScope();
            builder.RegisterType<ApplyUpdateItemValidator>()
                .As<IApplyUpdateItemValidator>()
                .InstancePerLifetimeScope();
            builder.RegisterType<ApplyUpdateLogger>()
                .As<IApplyUpdateLogger>()
                .InstancePerLifetimeScope();
        }
    }
}
