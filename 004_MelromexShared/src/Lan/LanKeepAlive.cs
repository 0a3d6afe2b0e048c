/*
 * Turns on TCP keep-alive for a connected client with short timings: the first probe after 2
 * seconds idle, then one every second, with up to 3 retries, so a dead peer shows up within
 * seconds. Any failure while setting an option is ignored.
 */
using System.Net.Sockets;

namespace Melromex.Shared.Lan;

public static class LanKeepAlive
{
    public static void Configure(TcpClient client)
    {
        try
        {
            var socket = client.Client;
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 2);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 1);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3);
        }
        catch
        {
        }
    }
}
