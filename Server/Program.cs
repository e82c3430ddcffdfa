using Autofac;
using Autofac.Extensions.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
builder.WebHost.UseKestrel(options =>
    options.Listen(System.Net.IPAddress.Loopback, builder.Configuration.GetValue("Server:Port", 5080)));

// The request context reads the current request through the accessor, and the session keeps the
// logged-on user between requests.
builder.Services.AddHttpContextAccessor();
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession();

var app = builder.Build();
app.UseSession();
app.Run();

public partial class Program { }
