/*
 * Signs a zone's records with DNSSEC keys and loads the result into the cache. Each ZoneSigner
 * registers itself in a static list; Run loops over that list calling Sign, which returns early
 * until the zone's re-sign time. A signing pass sets the shared DnssecClock, loads or creates
 * key-signing and zone-signing keys from files, picks the active ones, adds DNSKEY, CDS, a new SOA
 * serial and an NSEC or NSEC3 chain, signs each record set and replaces the zone under a lock. Key
 * ages and the rollover limits T1 to T3 are measured against DnssecClock, so it must be set before
 * keys are loaded.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;

class Key
{
  public bool Ksk;
  public Algorithm Alg;
  public ulong Created;
  public DNSKEY Pub;
  public RSA_PrivateKey Pri;

  public Key( bool _Ksk, Algorithm _Alg, RSA_PrivateKey _Pri )
  {
    Ksk = _Ksk;
    Alg = _Alg;
    Pri= _Pri;
    Pub = new DNSKEY( Alg, Pri, Ksk );
    // Keys read from file overwrite this with their stored creation time.
    Created = ZoneSigner.DnssecClock;
  }

  /// <summary>
  /// A key younger than T1 counts as active; when none is, LoadPrivateKeys creates a new one.
  /// </summary>
  public uint T1{ get{ return (uint)( Ksk ? 86400000 : 3456000 ); } } // When a new active key should be published.
  /// <summary>
  /// Past T2 a zone-signing key is no longer chosen by GetActive; key-signing keys are exempt.
  /// </summary>
  public uint T2{ get{ return (uint)( Ksk ? 86832000 : 3888000 ); } } // After this date the key is expired.
  /// <summary>
  /// Past T3 a zone-signing key is left out when keys are saved; key-signing keys are always kept.
  /// </summary>
  public uint T3{ get{ return (uint)( Ksk ? 87264000 : 4320000 ); } } // After this date the key can be deleted.
  public ulong Age{ get{ return ZoneSigner.DnssecClock - Created; } }

  public override string ToString()
  { return ( Ksk ? "KSK" : "ZSK" ) + " Created=" + Created + " Age=" + Age + " (" + Age/(24*60*60) + " days) Pub=" + Pub;
  }
}

class ZoneSigner
{
  static List< ZoneSigner > L = new List<ZoneSigner>(); // List of signed zones.

  public static ulong DnssecClock;

  Domain Zone;
  List<DnsRecord> Records;
  bool Loaded;
  int ReSign; // Clock value ( in seconds ) after which zone needs to be re-signed.

  public ZoneSigner( Domain _Zone, List<DnsRecord> _Records )
  {
    Zone = _Zone;
    Records = _Records;
    ReSign = Cache.Clock;
    L.Add( this );
    Log( "Created" );
  }

  string ToHex( vlong X ){ return BA.Hex((byte[])X); }

  vlong FromHex( string prefix, string s ){ return (vlong) BA.HexDecode( prefix, s ); }

  /// <summary>
  /// Each key is written as five lines: creation date, algorithm number, then p, q and e in hex
  /// with their prefixes, matching what LoadPrivateKeys reads back.
  /// </summary>
  void SaveKeys( List<Key> Keys, string Filename )
  { StreamWriter f = SafeFile.CreateText( Filename );
    bool ok = false;
    try
    { foreach ( Key k in Keys ) if ( k.Age <= k.T3 || k.Ksk )
      { f.WriteLine( DateConv.Format( k.Created ) );
        f.WriteLine( (int)k.Alg );
        f.WriteLine( "p=" + ToHex( k.Pri.p ) );
        f.WriteLine( "q=" + ToHex( k.Pri.q ) );
        f.WriteLine( "e=" + ToHex( k.Pri.e ) );
        Log( "Saved key " + k );
      }
      ok = true;      
    }
    finally{ SafeFile.Close( f, Filename, ok ); } 
  }

  Key[] LoadPrivateKeys( Domain Zone, bool KSK )
  { List<Key> LK = new List<Key>();
    // One file per zone and key kind, under the Dns folder.
    string Filename = "Dns\\" + Zone + "." + ( KSK ? "ksk" : "zsk" ) + ".txt";
    StreamReader f = SafeFile.OpenText( Filename );
    // No file yet: a single new key is created and saved, and no age checks follow.
    if ( f == null )
    { Key k = new Key( KSK, Algorithm.RSASHA256, new RSA_PrivateKey( KSK ? 256 : 128 ) );
      LK.Add(k);
      SaveKeys( LK, Filename );
    }
    else
    { try
      { while ( true )
        { string s = f.ReadLine();
          // Reading stops at end of file or a blank line, and each record must supply all five
          // lines.
          if ( s == null || s == "" ) break;
          
          ulong Created = DateConv.Parse( s );

          Algorithm Alg = (Algorithm)Int32.Parse( f.ReadLine() );
          vlong p = FromHex("p=",f.ReadLine());
          vlong q = FromHex("q=",f.ReadLine());
          vlong e = FromHex("e=",f.ReadLine());

          Key k = new Key( KSK, Alg, new RSA_PrivateKey( p, q, e ) );
          k.Created = Created;
          k.Alg = Alg;
          LK.Add(k);
          Log( "Read key " + k );
        }
      }
      finally{ f.Close(); } 

      bool ActiveExists = false;
      bool DeleteNeeded = false;
      foreach( Key k in LK )
      {
        if ( k.Age < k.T1 ) // This is an active key.
        { ActiveExists = true;
        }
        if ( k.Age > k.T3 ) // This key should be deleted.
        { DeleteNeeded = true;
        }
      }
      if ( !ActiveExists )
      { Key k = new Key( KSK, Algorithm.RSASHA256, new RSA_PrivateKey( KSK ? 192 : 128 ) );
        LK.Add(k);
      }
      // The file is rewritten only when a key was added or an old one will be dropped by SaveKeys.
      if ( !ActiveExists || DeleteNeeded ) SaveKeys( LK, Filename );
    }
    return LK.ToArray();
  }

  /// <summary>
  /// Among keys within T2 (any key-signing key qualifies), returns the one with the greatest Age,
  /// the later one on ties, or null if none qualifies.
  /// </summary>
  Key GetActive( Key[] keys )
  { Key ActiveKey = null;
    ulong Youngest = 0;
    foreach ( Key k in keys )
      if ( ( k.Age <= k.T2 || k.Ksk ) && k.Age >= Youngest )
      { ActiveKey = k;
        Youngest = k.Age;
      }
    return ActiveKey;
  }

  CDS SaveDS( Domain Zone, DNSKEY k, bool First )
  { CDS ds = new CDS( Zone, k );
    string Filename = "Dns\\" + Zone + ".ds.txt";
    // The first key-signing key starts a new file; the others are appended to it.
    StreamWriter f = First ? SafeFile.CreateText( Filename ) : File.AppendText( Filename );
    bool ok = false;
    try
    { f.WriteLine( Zone.ToString() + ". DS " +ds.KeyTag + " " + (int)ds.Alg + " " + (int)ds.DT + " " + BA.Hex(ds.Digest) );
      ok = true;            
    }
    finally{ SafeFile.Close( f, Filename, ok ); } 
   return ds;
  }

  SimpleRRset Sign( Domain Zone, SimpleRRset S, Key k )
  { SimpleRRset Sig = new SimpleRRset( S.Owner, QT.RRSIG );
    RRSIG rs = new RRSIG( S );
    rs.SignerName = Zone;
    rs.Alg = k.Pub.Alg;
    rs.KeyTag = k.Pub.KeyTag;
    // The signature covers the RRSIG fields set above plus the record set, so SignerName, Alg and
    // KeyTag must be set before this call.
    byte[] Norm = Auth.NormData( rs, S );
    byte[] HN = Hashing.Hash( Norm, k.Pub.Alg );
    rs.Signature = k.Pri.Sign( HN, k.Pub.Alg );
    Sig.Values.Add( rs );
    return Sig;
  }

  static SimpleRRset Singleton( Domain Owner, Single D )
  { SimpleRRset S = new SimpleRRset( Owner, D.GetT );
    S.Values.Add( D );
    return S;
  }

  int Sign()
  { 
   // Before the re-sign time the stored time is returned again, so Run can still use it to
   // schedule its sleep.
   if ( Loaded && Cache.GetClock() < ReSign ) return ReSign;
   DnssecClock = Cache.GetDnssecClock();
   Log( "Signing" );

   /* Load Signing Keys */
   List< SimpleRRset > Results = Loader.Group( Zone, Records );

   Key[] Ksks = LoadPrivateKeys( Zone, true ); // Key Signing Keys.
   Key[] Zsks = LoadPrivateKeys( Zone, false ); // Zone Signing Keys.

   Key ActiveKsk = GetActive( Ksks );
   Key ActiveZsk = GetActive( Zsks );
 
   /* Generate DS */ 
   SimpleRRset DSS = null;
   foreach ( SimpleRRset S in Results )
     if ( S.T == QT.CDS ) DSS = S;
   if ( DSS == null ) 
   { DSS = new SimpleRRset( Zone, QT.CDS );
     Results.Add( DSS );
   }

   /* Generate Zone Keys Set */
   SimpleRRset KSet = new SimpleRRset( Zone, QT.DNSKEY );
   Results.Add( KSet );
   // Only the active key-signing key is published, while every zone-signing key is.
   KSet.Values.Add( ActiveKsk.Pub );
   foreach ( Key k in Zsks ) KSet.Values.Add( k.Pub );

   foreach ( Key k in Ksks ) DSS.Values.Add( SaveDS( Zone, k.Pub, k == Ksks[0] ) );
   int DSTTL = DSS.Values[0].TTL;
   // All CDS values take the TTL of the first, since a record set shares one TTL.
   foreach ( Single v in DSS.Values ) v.TTL = DSTTL;

   /* Generate SOA with updated serial number */
   foreach ( SimpleRRset S in Results )
     if ( S.T == QT.SOA )
     { SOA soa = (SOA)S.Values[0];
       soa.SERIAL = (int)DnssecClock;
       break;
     }

   /* Calculate params */
   NSEC3PARAM p = null;
   Domain HZone = Zone;
   foreach ( SimpleRRset S in Results ) 
     if ( S.T == QT.NSEC3PARAM )
     { p = (NSEC3PARAM)S.Values[0];
       // A fresh salt of the same length is drawn on each pass, so every NSEC3 owner name changes
       // at each signing.
       p.Salt = Random.Bytes( p.Salt.Length );
       HZone = Hashing.Hash( p, Zone, Zone ); 
       break;
     }

   /* Generate NSEC records */
   Set<Domain> NodeNames = new Set<Domain>();
   Map< Domain, List<QT> > NodeTypes = new Map<Domain,List<QT>>();
   foreach ( SimpleRRset S in Results )
   { if ( S.Values[0].Category == DCAT.Glue ) continue;
     Domain Name = S.Owner;
     Domain HN = p == null ? Name : Hashing.Hash( p, Name, Zone );
     List<QT> Types = NodeTypes[ HN ];
     if ( Types == null ) 
     { Types = new List<QT>();
       NodeTypes[ HN ] = Types;
     }
     Types.Add( S.T );

     // For NSEC3 the loop also walks up toward the zone, adding a hashed name for each ancestor
     // not yet in the chain; these have no types, which gives them the empty bitmap. It stops once
     // a name is already included or the zone is reached; for NSEC it stops after the first name.
     while ( true )
     { if ( NodeNames.Include( HN ) ) break;
       Log( "Nsec name for " + Name + " = " + HN );
       if ( p == null || Name == Zone ) break;
       Name = Name.Parent;
       if ( Name == Zone ) break;
       HN = Hashing.Hash( p, Name, Zone );
     }
   }
   List<Domain> NL = Loader.Sort( NodeNames );
   for ( int i = 0; i < NL.Count; i++ )
   { Domain Name = NL[i];
     // The last name links back to the first, closing the chain.
     Domain NextName = NL[ ( i + 1 ) % NL.Count ];
     List<QT> Types = NodeTypes[ Name ];
     Single D;
     if ( p == null )
       D = new NSEC( NextName, Types );
     else
       D = new NSEC3( p, NextName, Types );
     Results.Add( Singleton( Name, D ) );
   }
   
   /* Generate RRSIGs */
   List<SimpleRRset> Sigs = new List<SimpleRRset>();
   foreach ( SimpleRRset S in Results )
   { DCAT Cat = S.Values[0].Category;
     // Delegation NS sets are left unsigned, as they belong to the child zone.
     if ( Cat == DCAT.Glue || Cat == DCAT.Data && S.T == QT.NS ) continue;
     bool ApexKey = S.T == QT.DNSKEY || S.T == QT.CDS;
     Sigs.Add( Sign( Zone, S, ApexKey ? ActiveKsk : ActiveZsk ) );
   }
   // Signatures are collected apart and appended afterwards, since adding to Results while
   // enumerating it would throw.
   foreach ( SimpleRRset S in Sigs ) Results.Add( S );

   /* Load up the signed set of records */
   lock( Cache.Workers )
   { Loader.LoadZone( Zone, Results, ZoneSource.Signer );
   }
   Loaded = true;
   // The random part spreads later passes of different zones apart.
   ReSign = Cache.GetClock() + 5*60*60 - Random.Number(60*60); // Resign time is 5 hrs from now, less a random 0-1hr.
   return ReSign;
  }

  public static void Run() // Signer Thread Run Method.
  { while ( true )
    { int ResignTime = Cache.GetClock() + 5*60*60; // 5 hours from now. It is also calculated randomly in Sign.
      foreach ( ZoneSigner s in L )
      { try 
        { int ThisZoneResignTime = s.Sign();
          if ( ThisZoneResignTime < ResignTime ) ResignTime = ThisZoneResignTime;
        }
        catch( Exception ex ){ Cache.Log( "ZoneSigner.Sign exception" + ex ); }
      }
      Thread.Sleep( ResignTime - Cache.GetClock() );
    }
  }

  void Log( string s )
  { Cache.Log( "[Sign " + Zone + "] " + s );
  }
}
