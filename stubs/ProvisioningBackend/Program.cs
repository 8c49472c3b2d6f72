// Stand-in for the provisioning backend that VpnProvisionUrl names: enrolls an installation that
// sends the right bootstrap secret and answers a WireGuard config for it. Bind it to 127.0.0.1 with --urls.
using System.Security.Cryptography;

var app = WebApplication.Create(args);
var settings = app.Configuration.GetSection("Provisioning");

app.MapPost("/enroll", (EnrollmentRequest request) =>
{
    if (request.BootstrapSecret != settings["BootstrapSecret"])
    {
        return Results.Unauthorized();
    }

    var id = Guid.Parse(request.InstallationId).ToByteArray();
    var configText = $"""
        [Interface]
        PrivateKey = {Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))}
        Address = 10.66.{id[0]}.{id[1] % 253 + 2}/32

        [Peer]
        PublicKey = {settings["PublicKey"]}
        AllowedIPs = {settings["AllowedIPs"]}
        Endpoint = {settings["Endpoint"]}
        """;
    return Results.Ok(new { PeerName = $"{request.Device.Hostname}-{request.InstallationId[..8]}", ConfigText = configText });
});

app.Run();

internal sealed record EnrollmentRequest(string BootstrapSecret, string InstallationId, EnrollmentDevice Device);

internal sealed record EnrollmentDevice(string Hostname);
