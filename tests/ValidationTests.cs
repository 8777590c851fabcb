using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

// Validation of recursive answers (Auth, FullRequest.AuthenticationComplete) over records in the cache
// as a signing upstream's answers leave them there (Category W), signed here as ZoneSigner signs;
// the anchor is read from a DS line like the Dns\ZONE.ds.txt that ZoneSigner writes, with Loader.LoadAnchors.
// In the server's collection: the cache is the server's, and the tests hold its lock.

[Collection( "Server" )]
public class ValidationTests
{
  /// <summary>
  /// Taking the collection's fixture here makes these tests run with the shared server that owns
  /// the cache; the parameter is not kept.
  /// </summary>
  public ValidationTests( ServerFixture _Server ){ }

  sealed class Zone
  { public readonly Domain Name;
    readonly RSA_PrivateKey Pri = new RSA_PrivateKey( 64 );
    readonly DNSKEY Key;
    public Zone( string n ){ Name = ZoneFile.ParseName( n ); Key = new DNSKEY( Algorithm.RSASHA256, Pri, true ); }
    /// <summary>
    /// The "8 2" fields must agree with the key's algorithm (RSASHA256) and with the SHA256 digest
    /// hashed here, or the anchor matches no key.
    /// </summary>
    public string Ds{ get{ return Name + ". DS " + Key.KeyTag + " 8 2 " + BA.Hex( Auth.Hash( Name, Key, DigestType.SHA256 ) ); } }
    public string Dnskey{ get{ return Name + ". DNSKEY 257 3 8 " + Convert.ToBase64String( Key.PublicKey ); } }

    // The records of Text as received, each RRset followed by its signature (unless !Signed) valid for Expire seconds.
    public List<DnsRecord> Wire( string Text, bool Signed = true, int Expire = 86400 )
    { List<DnsRecord> L = ZoneFile.Read( new StringReader( Text ), Name );
      // Every record gets the same TTL before signing, because the signature is computed over the
      // data as it is stored.
      foreach ( DnsRecord r in L ) { r.D.Category = DCAT.W; r.D.SetTTL( 3600 ); }
      if ( Signed )
        foreach ( var g in L.GroupBy( r => Tuple.Create( r.Name, r.T ) ).ToList() )
        { SimpleRRset S = new SimpleRRset( g.Key.Item1, g.Key.Item2 );
          S.Values.AddRange( g.Select( r => r.D ) );
          // This must be set before the RRSIG is built, since its times come from this clock.
          // Reading the cache's clock keeps the validity window relative to the time the validator
          // checks against.
          ZoneSigner.DnssecClock = Cache.GetDnssecClock();
          RRSIG Sig = new RRSIG( S );
          Sig.SignerName = Name; Sig.Alg = Key.Alg; Sig.KeyTag = Key.KeyTag;
          // The cast to long lets a negative Expire subtract: with a clock of 1000 and Expire -60,
          // expiration is 940, already past.
          Sig.SignatureExpiration = (uint)( (long)ZoneSigner.DnssecClock + Expire );
          // The signature is made last, because NormData covers the header fields set above.
          Sig.Signature = Pri.Sign( Hashing.Hash( Auth.NormData( Sig, S ), Sig.Alg ), Sig.Alg );
          Sig.SetTTL( 3600 );
          // Each RRSIG follows its RRset's records. The tests rely on this order: for a single
          // record, L[1] is its signature.
          L.Add( new DnsRecord( S.Owner, Sig ) );
        }
      return L;
    }
  }

  /// <summary>
  /// Keys are made once per run, because the anchor loaded below is tied to Valid's key.
  /// </summary>
  static readonly Zone Valid = new Zone( "valid.test" ), Free = new Zone( "free.test" );

  /// <summary>
  /// This runs once and holds the cache lock. It installs Valid's DS as an anchor and caches
  /// Valid's DNSKEY RRset signed by that same key.
  /// </summary>
  static ValidationTests()
  { lock ( Cache.Workers )
    { Loader.LoadAnchors( ZoneFile.Read( new StringReader( Valid.Ds ), Domain.Root ) );
      Store( Valid.Wire( Valid.Dnskey ) );
    }
  }

  static void Store( List<DnsRecord> L )
  { foreach ( var g in L.GroupBy( r => Tuple.Create( r.Name, r.T ) ).ToList() )
      Loader.Save( g.Key.Item1, g.Key.Item2, g.Select( r => r.D ).ToList() );
  }

  // A cached negative answer, with the NSEC or NSEC3 records behind it.
  static void Nx( string Name, RC Rc, QT T, params DnsRecord[] Proof )
  { ZoneFile.ParseName( Name ).SaveNx( T, Rc, 300, Proof.Select( r => new CacheKey( r.Name, r.D ) ).ToList() ); }

  sealed class Caller : Task
  { public bool Done;
    public Caller( QT T, Domain N ) : base( T, N ) { }
    public override void Go( RC Status ){ Done = true; }
    public override bool OkToContinue(){ return true; }
    public override bool Contains( QT T, Domain Q, DCAT M ){ return false; }
    public override void Log( string s ){ Cache.Log( s ); }
  }

  static FullRequest Request( string Name, QT T, Caller C = null, bool Cd = false )
  { FLAGBITS F = new FLAGBITS(); F.RD = true; F.DO = true; F.CD = Cd;
    Domain N = ZoneFile.ParseName( Name );
    return new InternalFullRequest( T, N, F, C ?? new Caller( T, N ) );
  }

  // The response to a recursive query with DO (and CD), answered from the cache.
  static FLAGBITS Ask( string Name, QT T, bool Cd = false )
  { Caller C = new Caller( T, ZoneFile.ParseName( Name ) );
    FullRequest R = Request( Name, T, C, Cd );
    // C.Done being set right after Go shows the answer came entirely from the cache.
    R.Go( RC.Ok );
    Assert.True( C.Done );
    return R.F;
  }

  static AS Check( string Name, QT T, List<DnsRecord> L )
  { RecordList S = new RecordList( null, true );
    foreach ( DnsRecord r in L ) S.Add( r );
    return Auth.CheckRRset( ZoneFile.ParseName( Name ), T, S, Request( Name, T ), false );
  }

  [Fact]
  public void SecureAnswersUnderTheAnchorGetAdAndTamperedOnesServerFail()
  { lock ( Cache.Workers )
    { List<DnsRecord> L = Valid.Wire( "www A 192.0.2.1\nforged A 192.0.2.9" );
      ( (RRSIG)L.Last().D ).Signature[ 9 ] ^= 1;
      Store( L );
      FLAGBITS F = Ask( "www.valid.test", QT.A );
      Assert.True( F.Rcode == RC.Ok && F.AD );
      Assert.Equal( RC.ServerFail, Ask( "forged.valid.test", QT.A ).Rcode );
      F = Ask( "forged.valid.test", QT.A, Cd: true );
      Assert.True( F.Rcode == RC.Ok && !F.AD );
      // free.test is signed too, but its DS came from the wire, not from an anchor.
      Store( Free.Wire( Free.Ds, false ) );
      Store( Free.Wire( Free.Dnskey + "\nwww A 192.0.2.2" ) );
      F = Ask( "www.free.test", QT.A );
      Assert.True( F.Rcode == RC.Ok && !F.AD );
    }
  }

  [Fact]
  public void ChangedDataIsBogusAndAnotherTypesSignatureProvesNothing()
  { lock ( Cache.Workers )
    { List<DnsRecord> L = Valid.Wire( "bad A 192.0.2.5" );
      ( (A)L[0].D ).D ^= 1;
      Assert.Equal( AS.Bogus, Check( "bad.valid.test", QT.A, L ) );
      // The TXT RRset is unsigned; the A RRset's signature must not vouch for it.
      L = Valid.Wire( "two A 192.0.2.6" ).Concat( Valid.Wire( "two TXT forged", false ) ).ToList();
      Assert.Equal( AS.Secure, Check( "two.valid.test", QT.A, L ) );
      Assert.NotEqual( AS.Secure, Check( "two.valid.test", QT.TXT, L ) );
      // A signature that fails before one that verifies: the RRset is Secure, checked again too.
      L = Valid.Wire( "more A 192.0.2.8" );
      ( (RRSIG)L[1].D ).Signature[ 9 ] ^= 1;
      // Element [1] is a fresh, valid signature over the same data.
      L.Add( Valid.Wire( "more A 192.0.2.8" )[1] );
      Assert.Equal( AS.Secure, Check( "more.valid.test", QT.A, L ) );
      Assert.Equal( AS.Secure, Check( "more.valid.test", QT.A, L ) );
    }
  }

  [Fact]
  public void ExpiredSignatureIsNotSecure()
  { lock ( Cache.Workers )
      Assert.NotEqual( AS.Secure, Check( "old.valid.test", QT.A, Valid.Wire( "old A 192.0.2.7", Expire: -60 ) ) );
  }

  [Fact]
  public void NsecProvesNxDomainAndNoData()
  { lock ( Cache.Workers )
    { List<DnsRecord> P = Valid.Wire( "@ NSEC www.valid.test. NS SOA RRSIG NSEC DNSKEY\nwww NSEC valid.test. A RRSIG NSEC" );
      Store( P );
      Nx( "nope.valid.test", RC.NameError, QT.A, P[0] );
      FLAGBITS F = Ask( "nope.valid.test", QT.A );
      Assert.True( F.Rcode == RC.NameError && F.AD );
      Nx( "www.valid.test", RC.NoData, QT.TXT, P[1] );
      F = Ask( "www.valid.test", QT.TXT );
      Assert.True( F.Rcode == RC.Ok && F.AD );
      Nx( "nope2.valid.test", RC.NameError, QT.A, P[1] ); // An NSEC that does not cover the name.
      Assert.Equal( RC.ServerFail, Ask( "nope2.valid.test", QT.A ).Rcode );
    }
  }

  [Fact]
  public void Nsec3ProvesNxDomainAndNoData()
  { lock ( Cache.Workers )
    { NSEC3PARAM p = (NSEC3PARAM)ZoneFile.Read( new StringReader( "@ NSEC3PARAM 1 0 2 AB" ), Valid.Name )[0].D;
      // The hashes use the same parameters as the NSEC3 records below, so the two records form a
      // closed ring.
      string[] H = new[] { "valid.test", "www.valid.test" }.Select( n => Hashing.ToExtHexStr( Hashing.Hash( p, ZoneFile.ParseName( n ) ) ) ).ToArray();
      List<DnsRecord> P = Valid.Wire( H[0] + " NSEC3 1 0 2 AB " + H[1] + " NS SOA RRSIG DNSKEY NSEC3PARAM\n"
        + H[1] + " NSEC3 1 0 2 AB " + H[0] + " A RRSIG" );
      Store( P );
      Nx( "nope3.valid.test", RC.NameError, QT.A, P[0], P[1] );
      FLAGBITS F = Ask( "nope3.valid.test", QT.A );
      Assert.True( F.Rcode == RC.NameError && F.AD );
      Nx( "www.valid.test", RC.NoData, QT.MX, P[1] );
      F = Ask( "www.valid.test", QT.MX );
      Assert.True( F.Rcode == RC.Ok && F.AD );
    }
  }

  [Fact]
  public void MissingDsProvenByNsecIsInsecure()
  { lock ( Cache.Workers )
    { List<DnsRecord> P = Valid.Wire( "sub NSEC www.valid.test. NS RRSIG NSEC\nflat NSEC sub.valid.test. A RRSIG NSEC" );
      Store( P );
      Nx( "sub.valid.test", RC.NoData, QT.DS, P[0] );
      Nx( "flat.valid.test", RC.NoData, QT.DS, P[1] );
      Store( Valid.Wire( "host.sub A 192.0.2.4\nflat TXT unsigned", false ) );
      FLAGBITS F = Ask( "host.sub.valid.test", QT.A );
      Assert.True( F.Rcode == RC.Ok && !F.AD );
      // flat.valid.test is no delegation (its NSEC has no NS): its unsigned data is Bogus.
      Assert.Equal( RC.ServerFail, Ask( "flat.valid.test", QT.TXT ).Rcode );
    }
  }
}
