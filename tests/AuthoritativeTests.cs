/*
 * Sends real UDP and TCP queries through ServerFixture to the shared server of the "Server"
 * collection and checks the flags, rcodes and sections of the parsed replies. The cases cover
 * loading seen in the trace file, a compressed answer owner, several queries on one TCP
 * connection, a split length prefix, negative answers, wildcards, CNAME, referral, refusal, and
 * EDNS with truncation. The expected addresses and counts are records of the test zones the
 * fixture loads.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

[Collection( "Server" )]
public class AuthoritativeTests
{
  readonly ServerFixture Server;
  public AuthoritativeTests( ServerFixture _Server ){ Server = _Server; }

  /// <summary>
  /// Formats the record data as dotted decimal, so the asserted strings are the IPv4 addresses of A
  /// records.
  /// </summary>
  static string A( DnsRecord R ){ return BA.DotDec( R.D.Bytes ); }

  [Fact]
  public void StartLoadsZonesAndListens()
  { Cache.Tidyup();
    string Trace = File.ReadAllText( Path.Combine( Server.Dir, Cache.TraceFile ) );
    Assert.Contains( "Loaded Zone example.test", Trace );
    Assert.Contains( "Started", Trace );
  }

  [Fact]
  public void UdpAnswersFromZone()
  { DnsRx R = ServerFixture.Udp( "www.example.test", QT.A );
    Assert.True( R.F.AA );
    Assert.Equal( RC.Ok, R.F.Rcode );
    Assert.Equal( "192.0.2.10", A( R.Section[0].Single() ) );
    // The question starts after the 12 byte header; the wire name is the text length plus 2 (the
    // first length byte and the root zero), then 4 bytes of type and class: 12 + 16 + 2 + 4 = 34.
    // The answer's owner there must be the pointer 0xC0 0x0C, back to offset 12.
    int Answer = 12 + "www.example.test".Length + 2 + 4;
    Assert.Equal( new byte[] { 0xC0, 12 }, R.Buffer.Skip( Answer ).Take( 2 ) ); // The owner points at the question.
  }

  [Fact]
  public void TcpAnswersSeveralQueriesOnOneConnection()
  { DnsRx[] R = ServerFixture.Tcp( QT.A, "www.example.test", "mail.example.test" );
    Assert.Equal( "192.0.2.10", A( R[0].Section[0].Single() ) );
    Assert.Equal( "192.0.2.25", A( R[1].Section[0].Single() ) );
  }

  // The length may come apart from its second byte; a client that closes in the middle of a message leaves no busy loop behind.
  [Fact]
  public void TcpLengthInTwoSegmentsAndCloseInsideAMessage()
  { byte[] Q = ServerFixture.Query( "www.example.test", QT.A );
    using ( TcpClient C = new TcpClient( "127.0.0.1", 53 ) )
    { C.NoDelay = true;
      NetworkStream S = C.GetStream();
      S.ReadTimeout = 5000;
      // With NoDelay and the pause, the high length byte goes in a segment of its own; the low
      // byte and the message follow.
      S.Write( new byte[] { 0 }, 0, 1 );
      Thread.Sleep( 300 );
      S.Write( new byte[] { (byte)Q.Length }.Concat( Q ).ToArray(), 0, Q.Length + 1 );
      byte[] L = ServerFixture.ReadAll( S, 2 );
      byte[] B = ServerFixture.ReadAll( S, L[0] << 8 | L[1] );
      Assert.Equal( "192.0.2.10", A( ServerFixture.Parse( B, B.Length ).Section[0].Single() ) );
    }
    using ( TcpClient C = new TcpClient( "127.0.0.1", 53 ) )
    { C.GetStream().Write( new byte[] { 0, (byte)Q.Length }.Concat( Q.Take( 5 ) ).ToArray(), 0, 7 );
      C.Client.Shutdown( SocketShutdown.Send );
      Thread.Sleep( 300 );
      // CPU time of the whole process over one second must stay under half a second; a server
      // thread spinning on the half-closed connection would use about all of it.
      System.TimeSpan Cpu = Process.GetCurrentProcess().TotalProcessorTime;
      Thread.Sleep( 1000 );
      Assert.InRange( ( Process.GetCurrentProcess().TotalProcessorTime - Cpu ).TotalSeconds, 0, 0.5 );
    }
  }

  [Fact]
  public void NegativeAnswersCarryTheSoa()
  { DnsRx Nx = ServerFixture.Udp( "nothere.example.test", QT.A );
    Assert.Equal( RC.NameError, Nx.F.Rcode );
    // Section[1] is the authority section; both NXDOMAIN and an empty answer for an existing name
    // need the SOA there.
    Assert.Contains( QT.SOA, Nx.Section[1].Select( r => r.T ) );
    DnsRx NoData = ServerFixture.Udp( "www.example.test", QT.MX );
    Assert.Equal( RC.Ok, NoData.F.Rcode );
    Assert.Empty( NoData.Section[0] );
    Assert.Contains( QT.SOA, NoData.Section[1].Select( r => r.T ) );
  }

  [Fact]
  public void WildcardCnameReferralAndRefused()
  { DnsRx W = ServerFixture.Udp( "any.wild.example.test", QT.A );
    Assert.Equal( "any.wild.example.test", W.Section[0].Single().Name.ToString() );
    // With recursion desired the CNAME is followed within the zone, so its target's A comes after
    // it.
    DnsRx C = ServerFixture.Udp( "web.example.test", QT.A, Rd: true );
    Assert.Equal( new[] { QT.CNAME, QT.A }, C.Section[0].Select( r => r.T ).ToArray() );
    // A name below a delegation gets a referral: AA clear, the NS in authority and its glue A in
    // additional.
    DnsRx Ref = ServerFixture.Udp( "host.sub.example.test", QT.A );
    Assert.False( Ref.F.AA );
    Assert.Equal( QT.NS, Ref.Section[1].Single().T );
    Assert.Equal( "192.0.2.53", A( Ref.Section[2].Single() ) );
    Assert.Equal( RC.Refused, ServerFixture.Udp( "www.example.org", QT.A ).F.Rcode );
  }

  [Fact]
  public void EdnsIsEchoedAndLargeUdpAnswersAreTruncated()
  { DnsRx E = ServerFixture.Udp( "www.example.test", QT.A, Edns: 1232 );
    Assert.NotNull( E.Opt );
    // Without EDNS the TXT set does not fit a 512 byte UDP reply, so TC is set and the answer
    // section stays empty; with 1232 or over TCP all 10 records come.
    DnsRx Small = ServerFixture.Udp( "big.example.test", QT.TXT );
    Assert.True( Small.F.TC );
    Assert.Empty( Small.Section[0] );
    DnsRx Big = ServerFixture.Udp( "big.example.test", QT.TXT, Edns: 1232 );
    Assert.False( Big.F.TC );
    Assert.Equal( 10, Big.Section[0].Count );
    Assert.Equal( 10, ServerFixture.Tcp( QT.TXT, "big.example.test" )[0].Section[0].Count );
  }
}
