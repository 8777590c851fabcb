using System;
using System.Collections.Generic;

public class SigningTests
{
  [Fact]
  public void FindPrimeGivesTheNextPrime()
  { PrimeFactory pf = new PrimeFactory();
    for ( int n = 1; n < 3000; n++ )
    { int p = n;
      while ( !IsPrime( p ) ) p++;
      Assert.Equal( p, (int)pf.find_prime( n ) );
    }
    // 2^127 - 1 is prime, and none of the 22 numbers below it is.
    vlong m127 = vlong.Power( 2, 127 ) - 1;
    Assert.True( pf.find_prime( m127 - 22 ) == m127 );
  }

  static bool IsPrime( int n )
  { if ( n < 2 ) return false;
    for ( int d = 2; d * d <= n; d++ ) if ( n % d == 0 ) return false;
    return true;
  }

  [Fact]
  public void SignVerifiesAndAFlippedByteDoesNot()
  { RSA_PrivateKey K = new RSA_PrivateKey( 128 );
    for ( int i = 0; i < 20; i++ )
    { byte[] Hash = Hashing.Hash( Random.Bytes( 40 ), Algorithm.RSASHA256 );
      byte[] Sig = K.Sign( Hash, Algorithm.RSASHA256 );
      Assert.Equal( 128, Sig.Length );
      Assert.True( RSA.VerifyHash( Sig, K.PublicKey(), Hash, Algorithm.RSASHA256 ) );
      Sig[ i ] ^= 1;
      Assert.False( RSA.VerifyHash( Sig, K.PublicKey(), Hash, Algorithm.RSASHA256 ) );
    }
  }

  static DnsRx Wire( params byte[] B )
  { DnsRx Rx = new DnsRx( 0 );
    Rx.Buffer = B; Rx.N = B.Length;
    return Rx;
  }

  [Fact]
  public void Nsec3HashIsRfc5155AppendixA()
  { NSEC3PARAM p = new NSEC3PARAM( Wire( 1, 0, 0, 12, 4, 0xaa, 0xbb, 0xcc, 0xdd ) );
    Domain Ex = Domain.New( "example", Domain.Root );
    Assert.Equal( "0p9mhaveqvm6t7vbl5lop2u3t2rp3tom", Hashing.ToExtHexStr( Hashing.Hash( p, Ex ) ) );
    Domain H = Hashing.Hash( p, Domain.New( "a", Ex ), Ex );
    Assert.Equal( "35mthgpgcu1qg68fab165klnsnk3dpvl.example", H.ToString() );
    Assert.True( Hashing.Match( p, Domain.New( "a", Ex ), H ) );
  }

  [Fact]
  public void NsecBitmapIsRfc4034Example()
  { // RFC 4034 4.3: A MX RRSIG NSEC TYPE1234
    NSEC n = new NSEC( Domain.Root, new List<QT> { QT.MX, (QT)1234, QT.A } );
    byte[] Expect = new byte[ 37 ];
    new byte[] { 0, 6, 0x40, 1, 0, 0, 0, 3, 4, 0x1b }.CopyTo( Expect, 0 );
    Expect[ 36 ] = 0x20;
    Assert.Equal( Expect, n.TypeBitMap );
    Assert.True( n.Test( QT.MX ) && n.Test( (QT)1234 ) && n.Test( QT.NSEC ) );
    Assert.False( n.Test( QT.NS ) || n.Test( QT.AAAA ) || n.Test( (QT)1233 ) );
  }
}
