/*
 * Hosts the pipe service as a Windows service, with the runtime config from the app folder, the
 * WireGuard controller and the provisioning coordinator shared as singletons.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RalriLia.Contracts.Runtime;
using RalriLia.Service;

try
{
    var builder = Host.CreateApplicationBuilder(args);
    builder.Services.AddWindowsService(options => options.ServiceName = VpnPipeService.ServiceName);
    builder.Services.AddSingleton(RuntimeConfigLoader.LoadFromBaseDirectory(AppContext.BaseDirectory));
    builder.Services.AddSingleton<IWireGuardController, WireGuardController>();
    builder.Services.AddSingleton<IVpnProvisioningCoordinator, AutomaticProvisioningCoordinator>();
    builder.Services.AddHostedService<VpnPipeService>();
    await builder.Build().RunAsync();
}
catch (Exception ex)
{
    // Any startup or run failure is logged, then rethrown.
    ServiceDiagnostics.WriteInfo($"Service failed: {ex}");
    throw;
}
