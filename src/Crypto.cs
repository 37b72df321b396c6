/*
 * Wraps BouncyCastle for Ed25519 identity keys, X25519 agreement, HKDF and SHA-256, plus
 * GcmChannel for authenticated frames. Keys travel as raw encoded bytes, except the ephemeral
 * X25519 private key, which stays a parameter object. GcmChannel holds a key, a direction byte and
 * a counter, and every Seal or Open consumes the next nonce. Two ends therefore stay in step only
 * when they process the same frames, in the same order, with matching direction and type bytes.
 */
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace ObvaLix;

/// <summary>
/// Primitives from BouncyCastle.Cryptography: Ed25519, X25519, HKDF, SHA-256, AES-GCM, CSPRNG.
/// </summary>
internal static class Crypto
{
    /// <summary>
    /// One generator serves all key creation.
    /// </summary>
    private static readonly SecureRandom random = new SecureRandom();

    public static (byte[] priv, byte[] pub) NewIdentity()
    {
        var priv = new Ed25519PrivateKeyParameters(random);
        return (priv.GetEncoded(), priv.GeneratePublicKey().GetEncoded());
    }

    /// <summary>
    /// Derives the 32-byte public key from a stored private key read from offset 0.
    /// </summary>
    public static byte[] PublicOf(byte[] identityPrivate) =>
        new Ed25519PrivateKeyParameters(identityPrivate, 0).GeneratePublicKey().GetEncoded();

    public static byte[] Sign(byte[] identityPrivate, byte[] message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(identityPrivate, 0));
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    public static bool Verify(byte[] identityPublic, byte[] message, byte[] signature)
    {
        try
        {
            // Wrong sizes are rejected up front, and any exception from a malformed key becomes
            // false instead of propagating.
            if (identityPublic == null || identityPublic.Length != 32) return false;
            if (signature == null || signature.Length != 64) return false;
            var v = new Ed25519Signer();
            v.Init(false, new Ed25519PublicKeyParameters(identityPublic, 0));
            v.BlockUpdate(message, 0, message.Length);
            return v.VerifySignature(signature);
        }
        catch { return false; }
    }

    public static (X25519PrivateKeyParameters priv, byte[] pub) NewEphemeral()
    {
        var p = new X25519PrivateKeyParameters(random);
        return (p, p.GeneratePublicKey().GetEncoded());
    }

    public static byte[] Agree(X25519PrivateKeyParameters mine, byte[] theirPublic)
    {
        var ag = new X25519Agreement();
        ag.Init(mine);
        var secret = new byte[ag.AgreementSize];
        ag.CalculateAgreement(new X25519PublicKeyParameters(theirPublic, 0), secret, 0);
        return secret;
    }

    /// <summary>
    /// The info string is UTF-8 encoded, and exactly length bytes are returned.
    /// </summary>
    public static byte[] Hkdf(byte[] secret, byte[] salt, string info, int length)
    {
        var kdf = new HkdfBytesGenerator(new Sha256Digest());
        kdf.Init(new HkdfParameters(secret, salt, System.Text.Encoding.UTF8.GetBytes(info)));
        var output = new byte[length];
        kdf.GenerateBytes(output, 0, length);
        return output;
    }

    public static byte[] Sha256(params byte[][] parts)
    {
        var s = new Sha256Digest();
        // Parts are hashed as one continuous stream, so splitting them differently gives the same
        // digest.
        foreach (var p in parts) s.BlockUpdate(p, 0, p.Length);
        var o = new byte[32];
        s.DoFinal(o, 0);
        return o;
    }

    public static byte[] Concat(params byte[][] parts)
    {
        // The total length is summed first; no parts yields an empty array.
        var buffer = new byte[parts.Length == 0 ? 0 : System.Linq.Enumerable.Sum(parts, p => p.Length)];
        int at = 0;
        foreach (var p in parts)
        {
            Buffer.BlockCopy(p, 0, buffer, at, p.Length);
            at += p.Length;
        }
        return buffer;
    }
}

/// <summary>
/// Per-direction AES-256-GCM with counter nonces - an attacker cannot forge, reorder or replay frames.
/// </summary>
internal sealed class GcmChannel
{
    private readonly KeyParameter key;
    /// <summary>
    /// Advances on every Seal and every Open.
    /// </summary>
    private ulong counter;
    private readonly byte dir;

    public GcmChannel(byte[] key32, byte direction) { key = new KeyParameter(key32); dir = direction; }

    private byte[] NextNonce()
    {
        var n = new byte[12];
        n[0] = dir;
        // Byte 0 holds the direction, bytes 1-3 stay zero, and bytes 4-11 hold the counter in the
        // machine's byte order.
        BitConverter.GetBytes(counter++).CopyTo(n, 4);
        return n;
    }

    public byte[] Seal(byte[] plain, byte type)
    {
        var g = new GcmBlockCipher(new AesEngine());
        // The frame type is authenticated as associated data but not encrypted; the 128-bit tag
        // makes the output 16 bytes longer than the plaintext.
        g.Init(true, new AeadParameters(key, 128, NextNonce(), new[] { type }));
        var o = new byte[g.GetOutputSize(plain.Length)];
        var n = g.ProcessBytes(plain, 0, plain.Length, o, 0);
        g.DoFinal(o, n);
        return o;
    }

    public byte[] Open(byte[] sealedFrame, byte type)
    {
        var g = new GcmBlockCipher(new AesEngine());
        g.Init(false, new AeadParameters(key, 128, NextNonce(), new[] { type }));
        var o = new byte[g.GetOutputSize(sealedFrame.Length)];
        var n = g.ProcessBytes(sealedFrame, 0, sealedFrame.Length, o, 0);
        // If the tag does not match, DoFinal throws, and the nonce has already been consumed.
        g.DoFinal(o, n);
        return o;
    }
}
