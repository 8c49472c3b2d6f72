// Sends one command to the running service over its pipe and prints the answer.
using System.IO.Pipes;
using System.Text.Json;
using RalriLia.Contracts.Pipes;
using RalriLia.Contracts.Vpn;

// Takes exactly one argument, matched to a VpnCommand name without regard to case. IsDefined also
// rejects numeric text that TryParse accepts but that names no member.
if (args.Length != 1 || !Enum.TryParse<VpnCommand>(args[0], ignoreCase: true, out var command) || !Enum.IsDefined(command))
{
    Console.Error.WriteLine($"Usage: PipeClient <{string.Join('|', Enum.GetNames<VpnCommand>())}>");
    return 1;
}

await using var pipe = new NamedPipeClientStream(".", RalriLiaPipeConstants.ServicePipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
// Throws TimeoutException if the service pipe is not available within the shared timeout.
await pipe.ConnectAsync(RalriLiaPipeConstants.DefaultTimeoutMs);
await PipeMessageSerializer.WriteAsync(pipe, new VpnCommandRequest { Command = command });
var response = await PipeMessageSerializer.ReadAsync<VpnCommandResponse>(pipe);
Console.WriteLine(JsonSerializer.Serialize(response, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }));
return 0;
