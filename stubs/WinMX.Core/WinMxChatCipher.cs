// Stand-in for the WinMX chat cipher: each side gives a random block, and the two blocks key one
// SHA-256 counter keystream each way. It only has to agree with itself.
using System.Security.Cryptography;

namespace WinMX.Core;

public sealed class WinMxChatCipher(bool peer = false)
{
    internal const int BlockLength = 16;
    private byte[] clientBlock = [];
    private Keystream? sending, receiving;

    public byte[] CreateClientBlock() => clientBlock = RandomNumberGenerator.GetBytes(BlockLength);

    public void AcceptServerBlock(byte[] serverBlock) => Start(clientBlock, serverBlock, isServer: false);

    // The server side of the exchange: the room server and the WPN node answer a client's block.
    internal byte[] CreateChatServerReply(byte[] block)
    {
        byte[] reply = RandomNumberGenerator.GetBytes(BlockLength);
        Start(block, reply, isServer: true);
        return reply;
    }

    public void Encrypt(Span<byte> data) => (sending ?? throw NotKeyed()).Apply(data);

    public void Decrypt(Span<byte> data) => (receiving ?? throw NotKeyed()).Apply(data);

    private static InvalidOperationException NotKeyed() => new("The cipher's key exchange has not finished.");

    // Peer (WPN) and chat ciphers derive different keys from the same blocks.
    private void Start(byte[] client, byte[] server, bool isServer)
    {
        Keystream Direction(byte toServer) =>
            new(SHA256.HashData([.. client, .. server, toServer, peer ? (byte)1 : (byte)0]));
        (sending, receiving) = isServer ? (Direction(0), Direction(1)) : (Direction(1), Direction(0));
    }

    private sealed class Keystream(byte[] key)
    {
        private long counter;
        private byte[] block = [];
        private int used;

        public void Apply(Span<byte> data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                if (used == block.Length)
                {
                    block = SHA256.HashData([.. key, .. BitConverter.GetBytes(counter++)]);
                    used = 0;
                }
                data[i] ^= block[used++];
            }
        }
    }
}
