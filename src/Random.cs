/*
 * Wraps a cryptographic random generator in helpers for byte arrays, fixed-width numbers and bit
 * streams. BitStream hands those bits out one at a time or compares them with another bit array.
 */
using System;
using System.Collections;
using System.Text;
using System.Security;
using System.Security.Cryptography;

sealed class Random
{
  static RNGCryptoServiceProvider Gen = new RNGCryptoServiceProvider();

  public static byte[] Bytes(int N)
  {
    byte[] A = new byte[N];
    Gen.GetBytes(A);
    return A;
  }

  public static UInt16 Number16()
  {
    byte[] A = Bytes(2);
    // Big-endian: the first byte is the high byte.
    return (UInt16)((A[0] << 8) + A[1]);
  }

  public static UInt64 Number64()
  {
    byte[] A = Bytes(8);
    UInt64 R = 0;
    for (int i = 0; i < 8; i++)
      R = (R << 8) + A[i];
    return R;
  }

  public static int Number(int M)
  {
    // The result lies in 0 to M - 1 and is drawn from 16 random bits; an M of 0 returns 0.
    return M == 0 ? 0 : (int)(Number16() % M);
  }

  public static BitStream Bits(int N)
  {
    // One byte more than N / 8 always covers N bits. Bit i comes from byte i / 8, least
    // significant bit first.
    int ByteCount = 1 + N / 8;
    byte[] R = Bytes(ByteCount);
    BitArray A = new BitArray(N);
    for (int i = 0; i < N; i++)
      A[i] = (R[i / 8] & (1 << (i % 8))) != 0;
    return new BitStream(A);
  }
}

sealed class BitStream
{
  BitArray A;
  int ix;

  public BitStream(BitArray _A)
  {
    A = _A;
  }

  public bool BitsEqual(BitArray B)
  {
    int N = A.Length;
    if (B.Length != N)
      return false;
    for (int i = 0; i < N; i++)
      if (A[i] != B[i])
        return false;
    return true;
  }

  public bool GetBit()
  {
    return A[ix++];
  }
}
