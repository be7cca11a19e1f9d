/*
 * Declares an asynchronous STUN query yielding a StunResult; overloads add a local address, a
 * socket factory, or a factory plus server endpoint, and each accepts a CancellationToken.
 */
using Platform.Stun.Models;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Stun.Interfaces;
public interface IStunClient
{
    Task<StunResult> QueryAsync(CancellationToken cancellationToken);
    Task<StunResult> QueryAsync(IPAddress localAddress, CancellationToken cancellationToken);
    Task<StunResult> QueryAsync(Func<Socket> socketFactory, CancellationToken cancellationToken);
    Task<StunResult> QueryAsync(Func<Socket> socketFactory, IPEndPoint server, CancellationToken cancellationToken);
}
