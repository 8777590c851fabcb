/*
 * Computes the hashes the resolver needs: a short per-address server token, digests chosen by
 * algorithm or digest type, and NSEC3 owner-name hashes with base32hex text conversion in both
 * directions. The three digest engines are shared statics, so every use locks the engine it picked
 * around ComputeHash.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Net;

class Hashing
{
  static SHA1Managed SHA1 = new SHA1Managed();
  static SHA256Managed SHA256 = new SHA256Managed();
  static SHA512Managed SHA512 = new SHA512Managed();
  static byte[] ServerTokenSecret = Random.Bytes(32);

  /// <summary>
  /// The token is the first 4 bytes of SHA-1 over the process-wide secret plus the client address
  /// bytes. The port is not hashed, so every port of one address gets the same token.
  /// </summary>
  public static byte[] GetServerToken(EndPoint Client)
  {
    IPEndPoint IPC = (IPEndPoint)Client;
    byte[] DataIn = BA.Concat(ServerTokenSecret, IPC.Address.GetAddressBytes());
    lock (SHA1)
      return BA.Extract(SHA1.ComputeHash(DataIn), 0, 4);
  }

  public static byte[] Hash(byte[] data, Algorithm Alg)
  {
    HashAlgorithm Engine = null;
    switch (Alg)
    {
      case Algorithm.RSASHA512: Engine = SHA512; break;
      case Algorithm.RSASHA256: Engine = SHA256; break;
      // Any algorithm other than the two SHA-2 RSA algorithms falls back to SHA-1.
      default: Engine = SHA1; break;
    }
    lock (Engine)
      return Engine.ComputeHash(data);
  }

  public static byte[] Hash(byte[] data, DigestType dt)
  {
    HashAlgorithm Engine = null;
    switch (dt)
    {
      case DigestType.SHA1: Engine = SHA1; break;
      case DigestType.SHA256: Engine = SHA256; break;
      default: return null;
    }
    lock (Engine)
      return Engine.ComputeHash(data);
  }

  // Implement section 5 of RFC 5155.
  public static byte[] Hash(NSEC3PARAM p, Domain Name)
  {
    byte[] H = Name.ToWire();
    HashAlgorithm Engine = SHA1;
    // Runs Iterations + 1 rounds, each hashing the previous result plus the salt. The first round
    // starts from the wire name, so Iterations 0 hashes once.
    for (int i = p.Iterations + 1; i > 0; i--)
      lock (Engine)
        H = Engine.ComputeHash(BA.Concat(H, p.Salt));
    return H;
  }

  // RFC 5155 uses a special hex encoding, which is defined by RFC 4648.
  public static string ToExtHexStr(byte[] b)
  {
    b = ToExtHex(b);
    return System.Text.Encoding.ASCII.GetString(b);
  }


  public static byte[] ToExtHex(byte[] b)
  {
    int ilen = b.Length;
    // Rounds up to whole 40-bit groups of 8 characters. A 20-byte digest gives (160 + 39) / 40 * 8
    // = 32 characters with no padding, and one byte gives 8 characters with six '='.
    int olen = (ilen * 8 + 39) / 40 * 8;  // Whole groups of 8 characters.
    byte[] o = new byte[olen];

    int op = 0;
    int scratch = 0;
    int sp = 0;
    int ip = 0;
    for (; ip < ilen; ip++)
    {
      scratch = (scratch << 8) + b[ip];
      sp += 8;
      while (sp >= 5)
      {
        int Index = 31 & (scratch >> sp - 5);
        o[op++] = (byte)(Index < 10 ? '0' + Index : 'a' + Index - 10);
        sp -= 5;
      }
    }
    while (op < olen)
      o[op++] = (byte)'=';

    return o;
  }

  // Convert a textual base32hex number into binary.
  public static byte[] FromBase32(NSEC3PARAM p, byte[] a)
  {
    // The output is fixed at 20 bytes, the SHA-1 digest size, so decoding stops after 20 bytes.
    // Any character outside base32hex returns null.
    int Upper = 20;
    byte[] B = new byte[Upper];
    int ap = 0;
    int op = 0;
    int bits = 0;
    int scratch = 0;
    for (; ; )
    {
      while (bits < 8)
      {
        int c = a[ap++];
        if (c >= '0' && c <= '9')
          c -= '0';
        else if (c >= 'a' && c <= 'v')
          c -= 'a' - 10;
        else if (c >= 'A' && c <= 'V')
          c -= 'A' - 10;
        else
        {
          return null;
        }
        scratch = (scratch << 5) + c;
        bits += 5;
      }
      B[op++] = (byte)((scratch >> bits - 8) & 255);   // Convert bits into a byte.
      if (op == Upper)
        break;
      bits -= 8;
    }
    return B;
  }

  // RFC4648 specifies an altenative base32 encoding called extended hex.
  // Note: Use the canonical names for name arguments.
  // Zone is needed to guarantee that the returned name has correct case.
  public static Domain Hash(NSEC3PARAM p, Domain Name, Domain Zone)
  {
    byte[] Hex = Hashing.Hash(p, Name);
    return Domain.New(ToExtHex(Hex), Zone);
  }

  public static bool Match(NSEC3PARAM p, Domain UnhashedName, Domain HashedName)
  {
    byte[] MyHash = Hashing.Hash(p, UnhashedName);
    byte[] TheirHash = Hashing.FromBase32(p, HashedName.L);
    return BA.Equal(MyHash, TheirHash);
  }
}
