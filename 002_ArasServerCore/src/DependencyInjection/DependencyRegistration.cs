/*
 * Registers two per-request Autofac services: the server config, obtained through
 * InnovatorServerConfig.GetServerConfig(), and FileSystem, exposed as IFileSystem.
 */
using Autofac;
using Aras.Server.Core.Abstractions.Internal;
namespace Aras.Server.Core.DependencyInjection
{
	internal static class DependencyRegistration
	{
		public static void RegisterInnovatorDependencies(this ContainerBuilder containerBuilder)
		{
			containerBuilder.Register<IInnovatorServerConfig>((ctx) => InnovatorServerConfig.GetServerConfig()).InstancePerRequest();
			containerBuilder.RegisterType<FileSystem>().As<IFileSystem>().InstancePerRequest();
		}
	}
}
