using Autofac;
using Autofac.Extensions.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
builder.WebHost.UseKestrel(options =>
    options.Listen(System.Net.IPAddress.Loopback, builder.Configuration.GetValue("Server:Port", 5080)));

var app = builder.Build();
app.Run();

public partial class Program { }
