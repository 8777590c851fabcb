/*
 * Drives the QRP server side without sockets: each request is wrapped in the port-53 tunnel
 * header, handed to Cache.Respond, and the replies are captured by a UdpHeader subclass. The
 * static constructor loads qrp.test with a 16-string TXT set at big.qrp.test, large enough to need
 * several pages. The tests cover token setup, paging with cookies, encryption, the in-flight
 * estimate of QRP_LinkInfo, and resolution through a name server whose QRP record comes from a DS.
 * All of them share one ID and the token that the server gives the fixed remote endpoint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// QRP requests go through Cache.Respond in the port-53 tunnel; the replies are caught at the outer header.
[Collection( "Server" )]
public class QrpTests
{
  class Catch : UdpHeader
  { public List<byte[]> Out = new List<byte[]>();
    /// <summary>
    /// Every Catch has this same remote endpoint, which is what the server token is derived from.
    /// </summary>
    public Catch() : base( false ) { REP = new IPEndPoint( IPAddress.Parse( "198.51.100.70" ), 5300 ); }
    public override void SendBytes( byte[] b ) { Out.Add( b ); }
  }

  static Domain Name( string s )
  { Domain d = Domain.Root;
    foreach ( string l in s.Split( '.' ).Reverse() ) d = Domain.New( l, d );
    return d;
  }

  static Domain Zone = Name( "qrp.test" ), Big = Name( "big.qrp.test" ), Ns = Name( "ns.qrp.test" );
  /// <summary>
  /// Computed from the same endpoint as the server does, so requests that carry it pass the token
  /// check.
  /// </summary>
  static byte[] Token = Hashing.GetServerToken( new Catch().REP );
  static byte[] ID = Enumerable.Repeat( (byte)7, 12 ).ToArray();

  static QrpTests()
  { DnsTx s = new DnsTx( 100 );
    s.Put16( 0 ); s.PutNameU( Zone ); s.PutNameU( Zone );
    for ( int i = 0; i < 5; i++ ) s.Put32( 300 );
    s.Ix = 0; s.Put16( s.Buffer.Length - 2 );
    DnsRx r = new DnsRx( 0 ); r.Buffer = s.Buffer; r.N = s.Buffer.Length; r.RRDataStart();
    TXT t = new TXT();
    // 16 strings of 200 bytes ('a' to 'p'), over 3 KB, so with 1400 byte pages the answer takes 3
    // pages.
    for ( int i = 0; i < 16; i++ ) t.A.Add( Enumerable.Repeat( (byte)( 'a' + i ), 200 ).ToArray() );
    Single soa = new SOA( r ), ns = new NS( Ns ), a = new A( 0x7f000001 );
    soa.TTL = t.TTL = ns.TTL = a.TTL = 300;
    lock ( Cache.Workers )
      Loader.LoadZone( Zone, new List<DnsRecord> { new DnsRecord( Zone, soa ), new DnsRecord( Zone, ns ), new DnsRecord( Ns, a ), new DnsRecord( Big, t ) }, ZoneSource.UnsignedFile );
  }

  // Send a QRP packet in the tunnel; check the tunnel header of each reply and strip it.
  static List<DnsRx> Send( byte[] Qrp )
  { DnsTx t = new DnsTx( 27 + Qrp.Length );
    t.PutTunnelHeader( false );
    t.PutBytes( Qrp );
    DnsRx Rx = new DnsRx( 0 ) { Buffer = t.Buffer, N = t.Buffer.Length };
    Catch C = new Catch();
    Rx.H = C;
    Cache.Respond( Rx );
    List<DnsRx> L = new List<DnsRx>();
    foreach ( byte[] b in C.Out )
    { Assert.Equal( new byte[] { 0, 0, 0x80, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 41 }, b.Take( 15 ).ToArray() );
      // Bytes 23 to 26 are an EDNS option: code 200, and a length equal to the QRP payload after
      // the 27 byte header.
      Assert.Equal( new byte[] { 0, 200, (byte)( ( b.Length - 27 ) >> 8 ), (byte)( b.Length - 27 ) }, b.Skip( 23 ).Take( 4 ).ToArray() );
      L.Add( new DnsRx( 0 ) { Buffer = b, N = b.Length, Ix = 27 } );
    }
    return L;
  }

  // [opcode][ID][token][head][flags, one question for T at Q]
  static byte[] Request( QRM Op, byte[] Tok, byte[] Head, Domain Q, QT T )
  { DnsTx t = new DnsTx( 2000 );
    t.Put16( (int)Op ); t.PutBytes( ID ); t.PutBytes( Tok ); t.PutBytes( Head );
    t.Put16( 0 ); t.Put16( 1 ); t.Put16( 0 ); t.Put16( 0 ); t.Put16( 0 );
    t.PutNameU( Q ); t.Put16( (int)T ); t.Put16( 1 );
    return t.TrimBuffer();
  }

  /// <summary>
  /// The count byte, a zero, and the page size 1400 in big-endian order.
  /// </summary>
  static byte[] SingleHead( byte Count ){ return new byte[] { Count, 0, 1400 >> 8, 1400 & 255 }; }

  [Fact]
  public void SetupGivesTokenAndWrongTokenGetsItAgain()
  { DnsRx R = Send( new byte[] { 0, 1 }.Concat( ID ).ToArray() ).Single();
    Assert.Equal( QRM.Setup, (QRM)R.Read16() );
    Assert.Equal( ID, R.ReadBytes( 12 ) );
    Assert.Equal( Token, R.ReadBytes( 4 ) );
    Assert.Equal( QRS.Ok, (QRS)R.Read8() );

    // A request whose token does not match is answered with a Setup reply carrying the right token
    // and status ServerToken.
    R = Send( Request( QRM.Single, new byte[4], SingleHead( 4 ), Zone, QT.SOA ) ).Single();
    Assert.Equal( QRM.Setup, (QRM)R.Read16() );
    R.Ix += 12;
    Assert.Equal( Token, R.ReadBytes( 4 ) );
    Assert.Equal( QRS.ServerToken, (QRS)R.Read8() );

    R = Send( Request( QRM.Single, Token, SingleHead( 4 ), Zone, QT.SOA ) ).Single();
    Assert.Equal( QRM.Single, (QRM)R.Read16() );
    Assert.Equal( ID, R.ReadBytes( 12 ) );
    R.Parse2();
    Assert.True( R.F.AA );
    Assert.Equal( QT.SOA, R.Section[0].Single().T );
  }

  [Fact]
  public void PagesAreAssembledAndFollowUpsNeedTheCookie()
  { List<DnsRx> P = Send( Request( QRM.Single, Token, SingleHead( 2 ), Big, QT.TXT ) );
    Assert.Equal( 2, P.Count );
    AssemblyBuffer AB = null;
    int Page( DnsRx R )
    { Assert.Equal( QRM.Multi, (QRM)R.Read16() );
      Assert.Equal( ID, R.ReadBytes( 12 ) );
      // The trailer is 18 bytes: size 4, cookie 8, count 1, page 3, page size 2.
      int Start = R.Ix; R.Ix = R.N - 18;
      int Size = R.Read32(); ulong Cookie = R.Read64(); R.Read8(); int Num = R.Read24(); int PageSize = R.Read16();
      // A null socket is enough here: Put and Complete never use it.
      if ( AB == null ) AB = new AssemblyBuffer( null, Cookie, PageSize, Size );
      AB.Put( Num, R.Buffer, Start, R.N - 18 - Start );
      return Num;
    }
    Assert.Equal( new[] { 0, 1 }, P.Select( Page ) );
    Assert.False( AB.Complete );

    // The Multi follow-up head is 14 bytes: cookie, count 4 and first page 2; only page 2 exists,
    // so a single reply comes.
    DnsTx h = new DnsTx( 14 );
    h.Put64( AB.Cookie ); h.Put8( 4 ); h.Put24( 2 ); h.Put16( AB.PageSize );
    DnsRx Last = Send( Request( QRM.Multi, Token, h.Buffer, Big, QT.TXT ) ).Single();
    Assert.Equal( 2, Page( Last ) );
    Assert.True( AB.Complete );
    AB.Rx.Parse2();
    Assert.Equal( 16, ( (TXT)AB.Rx.Section[0].Single().D ).A.Count );

    // An unknown cookie is refused with a Setup reply whose last byte is the status Cookie.
    h.Ix = 0; h.Put64( AB.Cookie + 1 );
    DnsRx R2 = Send( Request( QRM.Multi, Token, h.Buffer, Big, QT.TXT ) ).Single();
    Assert.Equal( QRM.Setup, (QRM)R2.Read16() );
    Assert.Equal( QRS.Cookie, (QRS)R2.Buffer[ R2.N - 1 ] );
  }

  [Fact]
  public void EncryptedRoundTripAndTamperedBoxesRefused()
  { byte[] Plain = new byte[] { 0, 2 }.Concat( Request( QRM.Single, new byte[0], SingleHead( 4 ), Zone, QT.SOA ).Skip( 14 ) ).ToArray();
    byte[] Q = Crypt.EncodeQuery( Crypt.PublicKey, Plain, ID, (int)new DnsRx( 0 ) { Buffer = Token, N = 4 }.Read32() );
    DnsRx R = Send( Q ).Single();
    Assert.Equal( QRM.Encrypt, (QRM)R.Read16() );
    Assert.Equal( ID, R.ReadBytes( 12 ) );
    // The reply has a 12 byte nonce, then the box to the end.
    byte[] Nonce = R.ReadBytes( 12 ), Box = R.ReadBytes( R.N - R.Ix );
    DnsRx Bad = new DnsRx( 0 );
    // One flipped bit makes the authenticated decryption fail; flipped back, the box decrypts into
    // R.
    Box[5] ^= 1;
    Assert.False( Crypt.DecodeResponse( Bad, ID, Nonce, Box, Crypt.PublicKey ) );
    Box[5] ^= 1;
    Assert.True( Crypt.DecodeResponse( R, ID, Nonce, Box, Crypt.PublicKey ) );
    Assert.Equal( QRM.Single, (QRM)R.Read16() );
    R.Parse2();
    Assert.Equal( QT.SOA, R.Section[0].Single().T );

    // A tampered query gets no reply at all.
    Q[Q.Length - 3] ^= 1;
    Assert.Empty( Send( Q ) );
  }

  // Pages asked at once fill one round trip at the measured rate: 4 before a measure (packets outside a session are not one),
  // 255 at most when pages come together ten seconds after the query, few when they come a third of a round trip apart.
  [Fact]
  public void MaxInFlightFollowsWhatTheLinkCarries()
  { QRP_LinkInfo Fast = new QRP_LinkInfo(), Slow = new QRP_LinkInfo();
    QRP_Query Q = new QRP_Query( null, 0, 0 );
    // Ten seconds earlier (100,000,000 ticks of 100 ns); outside a session RecordPacket ignores
    // all three packets, so the default 4 holds.
    Q.StartTicks -= 100000000L;
    for ( int i = 0; i < 3; i++ ) Fast.RecordPacket( Q, 1400 );
    Assert.Equal( 4, Fast.GetMaxInFlight() );
    Fast.StartSession();
    for ( int i = 0; i < 3; i++ ) Fast.RecordPacket( Q, 1400 );
    // In the session the first packet sets a round trip of about 10 s; the next two come at once,
    // so GapTicks is about 0 (taken as at least 1) and the estimate clips to 255.
    Assert.Equal( 255, Fast.GetMaxInFlight() );
    Q = new QRP_Query( null, 0, 0 );
    Q.StartTicks -= 10000000L;
    Slow.StartSession();
    // A round trip of about 1 s, then packets 0.3 s apart: 2800 bytes in 0.6 s times 1 s divided
    // by 1400 gives about 3.
    for ( int i = 0; i < 3; i++ ) { Slow.RecordPacket( Q, 1400 ); Thread.Sleep( 300 ); }
    Assert.InRange( Slow.GetMaxInFlight(), 1, 3 );
  }

  class Waiter : Task
  { public RC Rc = RC.Timeout; public List<string> Logs = new List<string>(); public ManualResetEventSlim Done = new ManualResetEventSlim();
    /// <summary>
    /// Go records the status and releases Done; log lines are kept for the check on the transport.
    /// </summary>
    public Waiter( QT T, Domain N ) : base( T, N ) { Mask = DCAT.W; }
    public override void Go( RC Status ) { Rc = Status; Done.Set(); }
    public override bool OkToContinue() { return true; }
    public override bool Contains( QT T, Domain Q, DCAT M ) { return false; }
    public override void Log( string s ) { Logs.Add( s ); }
  }

  // The name server of qrp.test (127.0.0.1, this server) has a QRP record from a DS of digest type 201: the big TXT set comes over QRP, in pages.
  [Fact]
  public void ResolvesThroughQrpNameServer()
  { DS ds = new DS { Alg = Algorithm.NACL, DT = DigestType.QRP, Digest = Crypt.PublicKey.Concat( new byte[] { 0, 40 } ).ToArray(), Category = DCAT.Anchor };
    ds.SetTTL( 300 );
    Waiter W = new Waiter( QT.TXT, Big );
    lock ( Cache.Workers )
    { QRP.MakeFromDS( Ns, ds, null );
      Cache.Recurse( QT.TXT, Big, W );
    }
    Assert.True( W.Done.Wait( 10000 ) );
    Assert.Equal( RC.Ok, W.Rc );
    // The query log must show that the query went over QRP.
    Assert.Contains( W.Logs, l => l.Contains( "PR=QRP" ) );
    Assert.Equal( RC.Ok, Big.Test( QT.TXT, DCAT.W ) );
  }

  // far.test's name server 127.0.0.3 has QRP on port 4040, where nothing answers at first (port unreachable);
  // then a relay there passes packets to this server's port 40, and the query is answered when it is sent again.
  [Fact]
  public void ClientStillReceivesAfterAPortUnreachable()
  { Domain Far = Name( "far.test" ), Www = Name( "www.far.test" );
    DS ds = new DS { Alg = Algorithm.NULL, DT = DigestType.QRP, Digest = Crypt.PublicKey.Concat( new byte[] { 4040 >> 8, 4040 & 255 } ).ToArray(), Category = DCAT.Anchor };
    ds.SetTTL( 300 );
    Waiter W = new Waiter( QT.A, Www );
    lock ( Cache.Workers )
    { Loader.LoadZone( Far, ZoneFile.Read( new StringReader( "$TTL 300\n@ SOA ns hostmaster 1 7200 900 1209600 300\n@ NS ns\nns A 127.0.0.3\nwww A 192.0.2.44\n" ), Far ), ZoneSource.UnsignedFile );
      QRP.MakeFromDS( Name( "ns.far.test" ), ds, null );
      Cache.Recurse( QT.A, Www, W );
    }
    // Gives the first sends time to meet the closed port before the relay starts.
    Thread.Sleep( 300 );
    using ( Socket Relay = new Socket( AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp ) )
    using ( Socket Server = new Socket( AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp ) )
    { Relay.Bind( new IPEndPoint( IPAddress.Parse( "127.0.0.3" ), 4040 ) );
      Server.Connect( new IPEndPoint( IPAddress.Loopback, 40 ) );
      EndPoint Client = new IPEndPoint( IPAddress.Any, 0 );
      // Each thread copies one direction; the first remembers the client's endpoint for the
      // second, and both end on an exception once the sockets are disposed.
      new Thread( () => { try { byte[] b = new byte[ 2000 ]; while ( true ) Server.Send( b, Relay.ReceiveFrom( b, ref Client ), SocketFlags.None ); } catch ( Exception ) { } } ){ IsBackground = true }.Start();
      new Thread( () => { try { byte[] b = new byte[ 2000 ]; while ( true ) Relay.SendTo( b, Server.Receive( b ), SocketFlags.None, Client ); } catch ( Exception ) { } } ){ IsBackground = true }.Start();
      Assert.True( W.Done.Wait( 10000 ) );
    }
    Assert.Equal( RC.Ok, W.Rc );
    Assert.Equal( RC.Ok, Www.Test( QT.A, DCAT.W ) );
  }
}
