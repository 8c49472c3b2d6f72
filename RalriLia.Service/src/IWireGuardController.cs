/*
 * Declares status, connect and disconnect operations, each returning a status snapshot.
 */
using RalriLia.Contracts.Vpn;

namespace RalriLia.Service;

public interface IWireGuardController
{
    VpnStatusSnapshot GetStatus();
    VpnStatusSnapshot Connect();
    VpnStatusSnapshot Disconnect();
}
