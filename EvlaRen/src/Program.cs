using EvlaRen;
using EvlaRen.Core;
using EvlaRen.Database;

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddWindowsService(options => options.ServiceName = "EvlaRen");

AppSettings.Lang = builder.Configuration["Lang"] ?? AppSettings.Lang;

Worker.AddServices(builder.Services, ThreatRepository.DefaultPath);

builder.Build().Run();
