// Stand-in for SIPSorcery's SRTP, written from RFC 3711 (AES_CM_128_HMAC_SHA1_80, key derivation
// rate 0) for keys exchanged by SDES (RFC 4568).
using System.Security.Cryptography;

namespace SIPSorcery.Net;

/// <summary>One direction of SRTP: protects what we send or unprotects what we receive.</summary>
internal sealed class SrtpContext
{
    public const string Suite = "AES_CM_128_HMAC_SHA1_80";
    private const int TagLength = 10;

    private readonly ICryptoTransform _cipher;
    private readonly HMACSHA1 _hmac;
    private readonly byte[] _salt;
    private uint _roc;
    private int _lastSeq = -1;

    /// <param name="masterKeyAndSalt">16 bytes of master key, then 14 of master salt.</param>
    public SrtpContext(byte[] masterKeyAndSalt)
    {
        var salt = masterKeyAndSalt.Skip(16).Take(14).ToArray();
        // RFC 3711 §4.3.1: session keys are AES-CM keystream of the master key over the salt with
        // the label at byte 7.
        var kdf = Ecb(masterKeyAndSalt.Take(16).ToArray());
        byte[] Derive(byte label, int length)
        {
            var iv = new byte[16];
            Array.Copy(salt, iv, 14);
            iv[7] ^= label;
            return Keystream(kdf, iv, length).Take(length).ToArray();
        }
        _cipher = Ecb(Derive(0, 16));
        _hmac = new HMACSHA1(Derive(1, 20));
        _salt = Derive(2, 14);
    }

    private static ICryptoTransform Ecb(byte[] key)
    {
        using var aes = Aes.Create();
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        return aes.CreateEncryptor(key, null);
    }

    /// <summary>AES in counter mode: the block counter runs in the last two bytes of the IV.</summary>
    private static byte[] Keystream(ICryptoTransform aes, byte[] iv, int length)
    {
        var stream = new byte[(length + 15) & ~15];
        for (var block = 0; block * 16 < length; block++)
        {
            iv[14] = (byte)(block >> 8);
            iv[15] = (byte)block;
            aes.TransformBlock(iv, 0, 16, stream, block * 16);
        }
        return stream;
    }

    public byte[] Protect(byte[] packet)
    {
        var seq = packet[2] << 8 | packet[3];
        if (_lastSeq > seq + 32768) _roc++;
        _lastSeq = seq;
        var output = new byte[packet.Length + TagLength];
        Buffer.BlockCopy(packet, 0, output, 0, packet.Length);
        Crypt(output, packet.Length, _roc);
        Buffer.BlockCopy(Tag(output, packet.Length, _roc), 0, output, packet.Length, TagLength);
        return output;
    }

    /// <summary>The plain RTP packet, or null when the authentication tag does not match.</summary>
    public byte[]? Unprotect(byte[] packet, int length)
    {
        if (length < 12 + TagLength) return null;
        var seq = packet[2] << 8 | packet[3];
        // RFC 3711 Appendix A: guess the rollover counter from the highest sequence number seen.
        var roc = _roc;
        if (_lastSeq >= 0 && _lastSeq < 32768 && seq - _lastSeq > 32768) roc--;
        else if (_lastSeq >= 32768 && _lastSeq - 32768 > seq) roc++;
        var end = length - TagLength;
        var tag = Tag(packet, end, roc);
        for (var i = 0; i < TagLength; i++)
            if (tag[i] != packet[end + i]) return null;
        if (_lastSeq < 0 || roc > _roc || roc == _roc && seq > _lastSeq)
        {
            _roc = roc;
            _lastSeq = seq;
        }
        var output = new byte[end];
        Buffer.BlockCopy(packet, 0, output, 0, end);
        Crypt(output, end, roc);
        return output;
    }

    /// <summary>XORs the payload with the keystream for IV = salt ^ SSRC ^ packet index (§4.1.1).</summary>
    private void Crypt(byte[] packet, int end, uint roc)
    {
        var offset = RtpHeaderLength(packet);
        var iv = new byte[16];
        Array.Copy(_salt, iv, 14);
        for (var i = 0; i < 4; i++)
        {
            iv[4 + i] ^= packet[8 + i];
            iv[8 + i] ^= (byte)(roc >> (24 - 8 * i));
        }
        iv[12] ^= packet[2];
        iv[13] ^= packet[3];
        var stream = Keystream(_cipher, iv, end - offset);
        for (var i = offset; i < end; i++) packet[i] ^= stream[i - offset];
    }

    /// <summary>HMAC-SHA1 over the packet and the rollover counter, cut to 80 bits.</summary>
    private byte[] Tag(byte[] packet, int length, uint roc)
    {
        _hmac.TransformBlock(packet, 0, length, null, 0);
        _hmac.TransformFinalBlock([(byte)(roc >> 24), (byte)(roc >> 16), (byte)(roc >> 8), (byte)roc], 0, 4);
        return _hmac.Hash;
    }

    /// <summary>Fixed header, CSRCs and the header extension (RFC 3550 §5.1, §5.3.1).</summary>
    public static int RtpHeaderLength(byte[] packet)
    {
        var offset = 12 + 4 * (packet[0] & 0x0F);
        if ((packet[0] & 0x10) != 0)
            offset += 4 + 4 * (packet[offset + 2] << 8 | packet[offset + 3]);
        return offset;
    }
}
