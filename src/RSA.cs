/*
 * Implements RSA signatures with PKCS#1 v1.5 style padding for DNSSEC. RSA.VerifyHash checks a
 * signature against a public key in the RFC 3110 layout. RSA_PrivateKey generates or loads a key,
 * signs using the Chinese remainder theorem, and exports its public key in that same layout. Both
 * sides build the block from a 0x01 byte, 0xff filler, a per-algorithm prefix and the hash.
 */
using System;
using System.Security.Cryptography;

class RSA
{
  static byte[] PrefixSHA1 =
    {
        0x00, 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2b, 0x0e, 0x03, 0x02, 0x1a, 0x05, 0x00, 0x04, 0x14
    };

  static byte[] PrefixSHA256 =
    {
        0x00, 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48,
        0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20
    };

  static byte[] PrefixSHA512 =
    {
        0x00, 0x30, 0x51, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01,
        0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00, 0x04, 0x40
    };

  public static byte[] GetPrefix(Algorithm Alg)
  {
    switch (Alg)
    {
      case Algorithm.RSASHA1:
      case Algorithm.NSEC3RSASHA1:
        return PrefixSHA1;
      case Algorithm.RSASHA256: return PrefixSHA256;
      case Algorithm.RSASHA512: return PrefixSHA512;
    }
    // Other algorithms return null.
    return null;
  }

  // Assuming the Algorithm enum is defined as per IANA,
  // this function could be used for other digest types.
  public static bool VerifyHash(byte[] Signature, byte[] PublicKey, byte[] Hash, Algorithm Alg)
  {
    byte[] Prefix = GetPrefix(Alg);

    // The exponent length is one byte, or a zero byte followed by a 2-byte length. For example, 03
    // 01 00 01 gives exponent 65537, and the modulus then runs from offset 4 to the end.
    int ExponentLength = 1;
    int ExponentRead = PublicKey[0];
    if (ExponentRead == 0)
    {
      ExponentLength = 3;
      ExponentRead = PublicKey[1] * 256 + PublicKey[2];
    }
    int ModulusLenStart = ExponentLength + ExponentRead;
    int ModulusLength = PublicKey.Length - ModulusLenStart;
    // The modulus must be 64 to 512 bytes (512 to 4096 bits) and at least as long as the exponent.
    if (ExponentRead > ModulusLength || ModulusLength < 64 || ModulusLength > 512)
      return false;
    vlong Exponent = (vlong)BA.Extract(PublicKey, ExponentLength, ExponentRead);
    vlong Modulus = (vlong)BA.Extract(PublicKey, ModulusLenStart, ModulusLength);
    byte[] Padded = (byte[])vlong.ModExp((vlong)Signature, Exponent, Modulus);
    int PaddingSize = Padded.Length - Hash.Length;
    int PrefixPos = PaddingSize - Prefix.Length;
    if (Padded[0] != 1)
    {
      return false;
    }
    int i = 1;
    for (; i < PrefixPos; i++)
      if (Padded[i] != 0xff)
      {
        return false;
      }
    i = PrefixPos;
    for (; i < PaddingSize; i++)
      if (Padded[i] != Prefix[i - PrefixPos])
      {
        return false;
      }
    i = 0;
    for (; i < Hash.Length; i++)
      if (Padded[PaddingSize + i] != Hash[i])
      {
        return false;
      }
    return true;
  }
}


class RSA_PrivateKey
{
  public vlong p;
  public vlong q;
  public vlong e;
  private vlong n;  // = p * q;
  private vlong d;  // = e % ((p - 1) * (q - 1));
  private vlong u;  // = p % q;
  private vlong dp;  // = d % (p - 1)
  private vlong dq;  // = d % (q - 1)
  private Montgomery pM;
  private Montgomery qM;
  static PrimeFactory pf;
  

  // Generate an RSA private key of N bytes (two primes of N / 2 bytes).
  public RSA_PrivateKey(int N)
  {
    if (pf == null)
      pf = new PrimeFactory();
    p = pf.find_prime(Rand(N / 2));
    q = pf.find_prime(Rand(N / 2));

    if (p > q)
    {
      vlong t = p;
      p = q;
      q = t;
    }
    e = 50001;
    // Starts at 50001 and steps through odd values until e shares no factor with p - 1 or q - 1,
    // so the inverse computed in Setup exists.
    while (vlong.Gcd(p - 1, e) != 1 || vlong.Gcd(q - 1, e) != 1)
      e += 2;

    Setup();
  }

  // Make a private RSA key from the big primes and exponent.
  public RSA_PrivateKey(vlong _p, vlong _q, vlong _e)
  {
    p = _p; q = _q; e = _e;
    if (p > q)
    {
      vlong t = p;
      p = q;
      q = t;
    }
    Setup();
  }

  vlong Rand(int N)
  {
    byte[] B = Random.Bytes(N);
    // Sets the highest bit and clears the one below it, so each prime search starts from an N / 2
    // byte value with its top bit set.
    B[0] &= 63;
    B[0] |= 128;
    return (vlong)B;
  }

  void Setup()
  {
    n = p * q;
    // d is the inverse of e modulo (p - 1)(q - 1), and u is the inverse of p modulo q. dp and dq
    // reduce d for the half-size exponentiations in Sign.
    d = vlong.ModInv(e, (p - 1) * (q - 1));
    u = vlong.ModInv(p, q);
    dp = d % (p - 1);
    dq = d % (q - 1);
    pM = new Montgomery(p);
    qM = new Montgomery(q);
  }

  public byte[] Sign(byte[] hash, Algorithm Alg)
  {
    vlong M = (vlong)Pad(hash, Alg);
    vlong m1 = pM.Exp(M % p, dp);
    vlong m2 = qM.Exp(M % q, dq);
    // Garner recombination: adding q keeps m2 - m1 non-negative. The result m1 + p * ((m2 - m1) *
    // u mod q) equals M to the power d mod n.
    if (m2 < m1)
      m2 += q;
    vlong Answer = m1 + p * ((m2 - m1) * u % q);
    byte[] S = (byte[])Answer;
    return BA.Concat(new byte[(n.Bits() + 7) / 8 - S.Length], S);  // As long as the modulus (RFC 8017 8.2.1).
  }

  // Generate the "Public Key" as per RFC3110
  public byte[] PublicKey()
  {
    byte[] E = (byte[])e;
    byte[] M = (byte[])n;
    byte[] PK = new byte[1 + E.Length + M.Length];
    int ModulusOffSet = 1 + E.Length;
    // Always uses the one-byte exponent length form.
    PK[0] = (byte)E.Length;
    for (int i = 0; i < E.Length; i++)
      PK[1 + i] = E[i];
    for (int i = 0; i < M.Length; i++)
      PK[ModulusOffSet + i] = M[i];
    return PK;
  }

  public byte[] Pad(byte[] hash, Algorithm Alg)
  {
    byte[] Prefix = RSA.GetPrefix(Alg);
    // One byte shorter than the modulus, so the padded value, read as an integer, stays below n. A
    // 2048-bit n gives 255 bytes.
    int ModulusBytes = (n.Bits() + 7) / 8 - 1;  // Bytes in Modulus (n).
    hash = BA.Concat(Prefix, hash);
    int HashLength = hash.Length;
    byte[] Padded = new byte[ModulusBytes];
    Padded[0] = 1;
    int i = 1;
    for (; i < ModulusBytes - HashLength; i++)
      Padded[i] = 0xff;
    i = 0;
    for (; i < HashLength; i++)
      Padded[ModulusBytes - HashLength + i] = hash[i];
    return Padded;
  }
}
