/*
 * Tests DNSSEC signing against the running server. A zone is loaded, ZoneSigner's private Sign is
 * invoked through reflection, and the answers over UDP with EDNS and DO are checked for DNSKEYs, a
 * verifying RRSIG and NSEC denial. A second pass checks that the saved keys are reused. Further
 * tests check the prime search, vlong subtraction, RSA signing with one flipped bit, NSEC3 hashing
 * and NSEC type bitmaps against fixed expected values.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;

[Collection( "Server" )]
public class SigningTests
{
  public SigningTests( ServerFixture _Server ){ }

  /// <summary>
  /// The line that starts with a space keeps the owner www, so www has two A records, which is why
  /// 348 expects 2.
  /// </summary>
  const string ZoneText = "$ORIGIN signed.test.\n$TTL 3600\n@ SOA ns1 hostmaster 1 7200 900 1209600 300\n NS ns1\n"
    + "ns1 A 127.0.0.1\nwww A 192.0.2.10\n A 192.0.2.11\n";

  // One signing pass of a new ZoneSigner, as ZoneSigner.Run makes it on a start.
  static void SignPass( Domain Z, List<DnsRecord> Unsigned )
  { typeof( ZoneSigner ).GetMethod( "Sign", BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null )
      .Invoke( new ZoneSigner( Z, Unsigned ), null );
  }

  static DnsRx Ask( string Name, QT T ){ return ServerFixture.Udp( Name, T, false, 4096, true ); }

  [Fact]
  public void SignedZoneServesVerifyingRrsigsAndKeepsItsKeys()
  { Domain Z = ZoneFile.ParseName( "signed.test" );
    List<DnsRecord> Unsigned;
    // The cache belongs to the running server, so the load holds its lock.
    lock ( Cache.Workers )
    { Loader.LoadZone( Z, ZoneFile.Read( new StringReader( ZoneText ), Z ), ZoneSource.UnsignedFile );
      // The unsigned record list is taken before any signing, and both passes get the same list.
      Unsigned = Cache.Zone[ Z ].RecordList;
    }
    SignPass( Z, Unsigned );
    Assert.True( File.Exists( "Dns\\signed.test.ksk.txt" ) && File.Exists( "Dns\\signed.test.ds.txt" ) );

    List<DnsRecord> Keys = Ask( "signed.test", QT.DNSKEY ).Section[0].Where( r => r.T == QT.DNSKEY ).ToList();
    Assert.Equal( 2, Keys.Count );
    List<DnsRecord> Answer = Ask( "www.signed.test", QT.A ).Section[0];
    RRSIG Sig = (RRSIG)Answer.Single( r => r.T == QT.RRSIG ).D;
    SimpleRRset S = new SimpleRRset( ZoneFile.ParseName( "www.signed.test" ), QT.A );
    foreach ( DnsRecord r in Answer ) if ( r.T == QT.A ) S.Values.Add( r.D );
    Assert.Equal( 2, S.Values.Count );
    // The DNSKEY used for verification is the one whose tag matches the signature's KeyTag.
    DNSKEY K = (DNSKEY)Keys.Single( r => ( (DNSKEY)r.D ).KeyTag == Sig.KeyTag ).D;
    // The hash is rebuilt from the RRSIG fields and the RRset, then checked against the signature
    // with that key's public part.
    byte[] Hash = Hashing.Hash( Auth.NormData( Sig, S ), Sig.Alg );
    Assert.True( RSA.VerifyHash( Sig.Signature, K.PublicKey, Hash, Sig.Alg ) );
    Assert.Contains( Ask( "nope.signed.test", QT.A ).Section[1], r => r.T == QT.NSEC );

    // A restart reads the saved keys back: the same key tags.
    SignPass( Z, Unsigned );
    // Both tag lists are sorted before comparing, so only the set of key tags counts, not the
    // order they are served in.
    Assert.Equal( Keys.Select( r => ( (DNSKEY)r.D ).KeyTag ).OrderBy( t => t ),
      Ask( "signed.test", QT.DNSKEY ).Section[0].Where( r => r.T == QT.DNSKEY ).Select( r => ( (DNSKEY)r.D ).KeyTag ).OrderBy( t => t ) );
  }

  [Fact]
  public void FindPrimeGivesTheNextPrime()
  { PrimeFactory pf = new PrimeFactory();
    // Each round starts just past the last prime found, so find_prime(n) must return the smallest
    // prime at or above n: n=1 gives 2, n=3 gives 3, n=4 gives 5.
    for ( int n = 1, p; n < 1000; n = p + 1 )
    { p = pf.find_prime( n );
      Assert.True( IsPrime( p ) );
      for ( int c = n; c < p; c++ ) Assert.False( IsPrime( c ) );
    }
    // 2^127 - 1 is prime, and none of the 22 numbers below it is.
    vlong m127 = vlong.Power( 2, 127 ) - 1;
    Assert.True( pf.find_prime( m127 - 22 ) == m127 );
  }

  // Subtract of a larger number of as many digits: the result has no leading zero digit.
  [Fact]
  public void SubtractOfALargerNumberIsExact()
  { vlong y = (vlong)new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
    // y is 2^64−1 and the operand is 2^64 (the byte arrays are big-endian), so the difference is
    // −1.
    y.Subtract( (vlong)new byte[] { 1, 0, 0, 0, 0, 0, 0, 0, 0 } );
    Assert.True( y == (vlong)( -1 ) );
    // The byte form holds only the magnitude, with no leading zero bytes.
    Assert.Equal( new byte[] { 1 }, (byte[])y );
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
      // Each round flips the low bit of a different byte, i = 0..19, so verification must fail.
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
    // With the zone given, the hashed label becomes a child of that zone, as the expected string
    // shows.
    Domain H = Hashing.Hash( p, Domain.New( "a", Ex ), Ex );
    Assert.Equal( "35mthgpgcu1qg68fab165klnsnk3dpvl.example", H.ToString() );
    Assert.True( Hashing.Match( p, Domain.New( "a", Ex ), H ) );
    // Test reports RRSIG for a type list that holds A, but not for one that holds only NS.
    Assert.True( new NSEC3( p, H, new List<QT> { QT.A } ).Test( QT.RRSIG ) );
    Assert.False( new NSEC3( p, H, new List<QT> { QT.NS } ).Test( QT.RRSIG ) );
  }

  [Fact]
  public void NsecBitmapIsRfc4034Example()
  { // RFC 4034 4.3: A MX RRSIG NSEC TYPE1234
    // The types are given out of order. The bitmap must still match the expected bytes, and NSEC
    // must be reported present even though it is not listed.
    NSEC n = new NSEC( Domain.Root, new List<QT> { QT.MX, (QT)1234, QT.A } );
    byte[] Expect = new byte[ 37 ];
    new byte[] { 0, 6, 0x40, 1, 0, 0, 0, 3, 4, 0x1b }.CopyTo( Expect, 0 );
    Expect[ 36 ] = 0x20;
    Assert.Equal( Expect, n.TypeBitMap );
    Assert.True( n.Test( QT.MX ) && n.Test( (QT)1234 ) && n.Test( QT.NSEC ) );
    // Neighbouring type 1233 must stay clear, so bits in the second window are not off by one.
    Assert.False( n.Test( QT.NS ) || n.Test( QT.AAAA ) || n.Test( (QT)1233 ) );
  }
}
