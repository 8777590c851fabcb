using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;

// Zone transfers with the server of the "Server" collection as the master of the test zones: a zone whose
// name server (127.0.0.1) holds this server's own QRP key is handed over QRP to this server's own Axfr task.
[Collection( "Server" )]
public class AxfrTests
{
  /// <summary>
  /// The public key in hex, then the port as four hex digits: port 40 gives "0028".
  /// </summary>
  static string Key( int Port ){ return BA.Hex( Crypt.PublicKey ) + Port.ToString( "X4" ); }

  // SOA, NS, the name server's A and its QRP DS (algorithm, digest type, key and port in Ds), then Rest.
  static List<DnsRecord> Records( string Zone, string Ds, string Rest )
  { return ZoneFile.Read( new StringReader( "$TTL 300\n@ SOA ns hostmaster 1 7200 900 86400 300\n@ NS ns\nns A 127.0.0.1\nns DS 0 " + Ds + "\n" + Rest ),
      ZoneFile.ParseName( Zone ) );
  }

  /// <summary>
  /// NextRun is private and read by reflection.
  /// </summary>
  static FieldInfo NextRun = typeof( Axfr ).GetField( "NextRun", BindingFlags.NonPublic | BindingFlags.Instance );

  // Loads the master zone, makes it a slave zone too, and lets the timer run its transfer now; the seconds to the next run.
  static int Transfer( Domain Z, List<DnsRecord> R )
  { Axfr A;
    lock ( Cache.Workers )
    { Loader.LoadZone( Z, R, ZoneSource.UnsignedFile );
      A = new Axfr( Z );
      // 0 makes the timer run the transfer now; once run, NextRun gets the next time.
      NextRun.SetValue( A, 0 );
    }
    // Waits up to 200 × 100 ms, 20 seconds.
    for ( int i = 0; i < 200 && (int)NextRun.GetValue( A ) == 0; i++ ) Thread.Sleep( 100 );
    return (int)NextRun.GetValue( A ) - Cache.GetClock();
  }

  [Fact]
  public void SlaveCopiesTheZoneFromItsMasterOverQrpAndSavesIt()
  { Domain Z = ZoneFile.ParseName( "axfr.test" );
    int Next = Transfer( Z, Records( "axfr.test", "204 201 " + Key( 40 ), "www A 192.0.2.1\nwww TXT \"two words\"" ) );
    Assert.Equal( ZoneSource.AXFR, Cache.Zone[ Z ].Source );
    // SOA, NS, ns A, ns DS, www A and www TXT.
    Assert.Equal( 6, Cache.Zone[ Z ].RecordList.Count );
    // Between 80% of REFRESH (5760) and REFRESH itself, with one second of slack each way.
    Assert.InRange( Next, 7200 * 4 / 5 - 1, 7201 );   // REFRESH
    Assert.True( File.Exists( @"dns\axfr.test.axfr" ) );
  }

  // An answer longer than 64 KB is paged over QRP like any other.
  [Fact]
  public void ZoneOfThousandsOfRecordsIsTransferred()
  { Domain Z = ZoneFile.ParseName( "big.test" );
    System.Text.StringBuilder Rest = new System.Text.StringBuilder();
    for ( int i = 0; i < 5000; i++ ) Rest.Append( "b" + i + " A 10.0." + ( i >> 8 ) + "." + ( i & 255 ) + "\n" );
    Transfer( Z, Records( "big.test", "204 201 " + Key( 40 ), Rest.ToString() ) );
    Assert.Equal( ZoneSource.AXFR, Cache.Zone[ Z ].Source );
    // 5000 records plus SOA, NS, A and DS.
    Assert.Equal( 5004, Cache.Zone[ Z ].RecordList.Count );
  }

  // A plain QRP client (algorithm NULL, here through the port-53 tunnel) shows no key: refused, tried again after RETRY.
  [Fact]
  public void RefusedTransferIsTriedAgainAfterRetry()
  { Domain Z = ZoneFile.ParseName( "refused.test" );
    int Next = Transfer( Z, Records( "refused.test", "205 201 " + Key( 53 ), "" ) );
    Assert.Equal( ZoneSource.UnsignedFile, Cache.Zone[ Z ].Source );
    // Between 720 and 900 seconds, with one second of slack each way.
    Assert.InRange( Next, 900 * 4 / 5 - 1, 901 );   // RETRY
    Assert.False( File.Exists( @"dns\refused.test.axfr" ) );
  }

  sealed class Client : Header
  { byte[] PK;
    public ExternalRequest E;
    public Client( byte[] _PK ){ PK = _PK; }
    public override EndPoint EP { get { return new IPEndPoint( IPAddress.Loopback, 4040 ); } }
    public override TP TP { get { return TP.QRP; } }
    public override void Read( DnsRx Rx ){ }
    public override int Write( DnsTx Tx ){ return 0; }
    public override byte[] GetPublicKey(){ return PK; }
    public override void SendResponse( ExternalRequest R ){ E = R; }
  }

  static ExternalRequest Ask( Domain Z, byte[] PK )
  { Client C = new Client( PK );
    // The response is caught by Client.SendResponse, so C.E is set only if it is sent while the
    // request is made.
    lock ( Cache.Workers ) new ExternalRequest( new DnsRecord( Z, QT.AXFR, 1, null ), new DnsRx( 0 ) { H = C, F = new FLAGBITS() } );
    return C.E;
  }

  [Fact]
  public void MasterServesOnlyAClientWithTheKeyOfOneOfItsNameServers()
  { Domain Z = ZoneFile.ParseName( "master.test" );
    lock ( Cache.Workers ) Loader.LoadZone( Z, Records( "master.test", "204 201 " + Key( 40 ), "www A 192.0.2.1" ), ZoneSource.UnsignedFile );
    ExternalRequest E = Ask( Z, Crypt.PublicKey );
    Assert.Equal( RC.Ok, E.F.Rcode );
    // The zone's four records and www A, between an opening and a closing SOA: 6.
    Assert.Equal( 6, E.Answers.L.Count );
    Assert.Equal( QT.SOA, E.Answers.L.First().T );
    Assert.Equal( QT.SOA, E.Answers.L.Last().T );
    Assert.Equal( RC.Refused, Ask( Z, new byte[ 32 ] ).F.Rcode );
    Assert.Equal( RC.Refused, Ask( Z, null ).F.Rcode );
  }

  // The QRP record that the DS makes at a name server's name has no wire form: an ANY answer leaves it out.
  [Fact]
  public void AnyAtANameServerLeavesOutItsQrpRecord()
  { lock ( Cache.Workers ) Loader.LoadZone( ZoneFile.ParseName( "any.test" ), Records( "any.test", "204 201 " + Key( 40 ), "" ), ZoneSource.UnsignedFile );
    DnsRx R = ServerFixture.Udp( "ns.any.test", QT.ANY, false, 1232 );
    // Sorted by type value so the order of the answer does not matter.
    Assert.Equal( new[] { QT.A, QT.DS }, R.Section[0].Select( r => r.T ).OrderBy( t => t ).ToArray() );
  }

  sealed class Caller : Task
  { public RC Got = RC.NotFound;
    public Caller( QT T, Domain Name ) : base( T, Name ) { }
    public override void Go( RC Status ){ Got = Status; }
    public override bool OkToContinue(){ return true; }
    public override bool Contains( QT T, Domain Q, DCAT M ){ return false; }
    public override void Log( string s ){ }
  }

  sealed class Quiet : NameServer   // Never resolves, so the MergeRequest sends nothing by itself.
  { public Quiet() : base( Domain.Root, ZoneFile.ParseName( "ns.quiet.test" ), 3600 ) { IP = new byte[] { 127, 0, 0, 78 }; }
    public override byte[] Resolve( MergeRequest Mr ){ return null; }
  }

  static DnsRx Message( Domain Z, params DnsRecord[] R )
  { DnsTx Tx = new DnsTx( 4096 );
    // ID 7; flags 0x8400 set QR and AA; one question and R.Length answers.
    Tx.Put16( 7 ); Tx.Put16( 0x8400 ); Tx.Put16( 1 ); Tx.Put16( R.Length ); Tx.Put16( 0 ); Tx.Put16( 0 );
    Tx.PutNameU( Z ); Tx.Put16( (int)QT.AXFR ); Tx.Put16( 1 );
    foreach ( DnsRecord r in R )
    { byte[] D = r.D.ToWire( false );
      Tx.PutNameU( r.Name ); Tx.Put16( (int)r.T ); Tx.Put16( 1 ); Tx.Put32( 300 ); Tx.Put16( D.Length ); Tx.PutBytes( D );
    }
    DnsRx Rx = new DnsRx( 0 );
    // Ix 2 starts past the ID, where Parse2 expects the flags.
    Rx.Buffer = Tx.TrimBuffer(); Rx.N = Rx.Buffer.Length; Rx.Ix = 2;
    return Rx;
  }

  /// <summary>
  /// TTL and wire data are included, so a changed TTL fails the comparison.
  /// </summary>
  static string Show( DnsRecord r ){ return r.Name + " " + r.T + " " + r.D.TTL + " " + BA.Hex( r.D.ToWire( false ) ); }

  // A transfer in several TCP messages (as nsd and bind send a larger zone) goes on until the closing SOA; nothing after it is taken.
  [Fact]
  public void TransferTakesMessagesUntilTheClosingSoa()
  { Domain Z = ZoneFile.ParseName( "list.test" );
    List<DnsRecord> R = Records( "list.test", "204 201 " + Key( 40 ), "www A 192.0.2.1" );
    Caller C = new Caller( QT.AXFR, Z );
    lock ( Cache.Workers )
    { MergeRequest M = new MergeRequest( new Quiet(), QT.AXFR, Z, C );
      SimpleQuery Q = new SimpleQuery( M );   // Its TCP query goes to this server (any-address), which refuses it: too late.
      // No closing SOA yet, so the task is not called back.
      Q.ProcessResponse( RC.Ok, Message( Z, R[0], R[1], R[2] ) );
      Assert.Equal( RC.NotFound, C.Got );
      // The SOA ends the transfer; the NS after it is dropped, leaving R exactly.
      Q.ProcessResponse( RC.Ok, Message( Z, R[3], R[4], R[0], R[1] ) );
      Assert.Equal( RC.Ok, C.Got );
      Assert.Equal( R.Select( Show ).ToArray(), M.AxfrResult.Records.Select( Show ).ToArray() );
    }
  }

  [Fact]
  public void SavedCopyReadsBackAsTheSameRecords()
  { Domain Z = ZoneFile.ParseName( "saved.test" );
    // A quoted TXT with a space, a wildcard, SRV, an explicit TTL of 600 and a delegation with
    // glue.
    List<DnsRecord> R = Records( "saved.test", "204 201 " + Key( 40 ),
      "www TXT \"two words\" x\n* MX 10 mail.other.test.\n_s._tcp SRV 1 2 3 www\nv6 600 AAAA 2001:db8::1\nsub NS ns.sub\nns.sub A 192.0.2.9" );
    Loader.SaveToFile( Z, R );
    List<DnsRecord> Back;
    using ( StreamReader f = SafeFile.OpenText( @"dns\saved.test.axfr" ) ) Back = ZoneFile.Read( f, Z );
    Assert.Equal( R.Select( Show ).ToArray(), Back.Select( Show ).ToArray() );
  }
}
