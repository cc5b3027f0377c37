// Stand-in for WinMX packet framing: a header of the type and the body length, two little-endian
// ushorts, then the body; the whole packet goes through the connection's cipher.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace WinMX.Core;

public static class ChatPacket
{
    public static byte[] Frame(ushort type, byte[] body)
    {
        byte[] packet = new byte[4 + body.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(packet, type);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), checked((ushort)body.Length));
        body.CopyTo(packet, 4);
        return packet;
    }
}

// One keyed connection, shared by the room and WPN clients and their stand-in servers.
internal sealed class PacketStream(TcpClient client, WinMxChatCipher cipher) : IDisposable
{
    private readonly NetworkStream stream = client.GetStream();
    private readonly SemaphoreSlim writing = new(1, 1);

    internal static async Task ClientHandshakeAsync(TcpClient client, WinMxChatCipher cipher, CancellationToken token)
    {
        await client.GetStream().WriteAsync(cipher.CreateClientBlock(), token);
        byte[] reply = new byte[WinMxChatCipher.BlockLength];
        await client.GetStream().ReadExactlyAsync(reply, token);
        cipher.AcceptServerBlock(reply);
    }

    internal static async Task ServerHandshakeAsync(TcpClient client, WinMxChatCipher cipher, CancellationToken token)
    {
        byte[] block = new byte[WinMxChatCipher.BlockLength];
        await client.GetStream().ReadExactlyAsync(block, token);
        await client.GetStream().WriteAsync(cipher.CreateChatServerReply(block), token);
    }

    // The keystream runs in write order, so encrypting and writing share one lock.
    internal async Task SendAsync(ushort type, byte[] body, CancellationToken token)
    {
        byte[] packet = ChatPacket.Frame(type, body);
        await writing.WaitAsync(token);
        try
        {
            cipher.Encrypt(packet);
            await stream.WriteAsync(packet, token);
        }
        finally
        {
            writing.Release();
        }
    }

    // Null once the other side has closed the connection.
    internal async Task<(ushort Type, byte[] Body)?> ReadAsync(CancellationToken token)
    {
        byte[] header = new byte[4];
        if (await stream.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false, token) < 4) return null;
        cipher.Decrypt(header);
        byte[] body = new byte[BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2))];
        await stream.ReadExactlyAsync(body, token);
        cipher.Decrypt(body);
        return (BinaryPrimitives.ReadUInt16LittleEndian(header), body);
    }

    public void Dispose() => client.Dispose();
}

// The listening side of the stand-in room server and WPN node: it serves each connection on
// loopback (port 0 takes a free one) until disposed.
public abstract class LoopbackServer : IDisposable
{
    private protected readonly CancellationTokenSource stop = new();
    private readonly TcpListener listener;

    private protected LoopbackServer(int port)
    {
        listener = new(IPAddress.Loopback, port);
        listener.Start();
        _ = AcceptAsync();
    }

    public ushort Port => (ushort)((IPEndPoint)listener.LocalEndpoint).Port;

    // Cancelling ends every connection's read, which closes it.
    public void Dispose()
    {
        stop.Cancel();
        listener.Stop();
    }

    private protected abstract Task ServeAsync(TcpClient client);

    private async Task AcceptAsync()
    {
        while (true) _ = ServeAsync(await listener.AcceptTcpClientAsync(stop.Token));
    }
}
