using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// Recursion through the server, with a root server of the test's own on 127.0.0.2;
// then the converge rules of MergeRequest, fed with responses built on the wire
// (their name server never resolves, so MergeRequest sends nothing by itself).
// In the server's collection: the cache and its trace are the server's, and Cache.Clock is running.

[Collection( "Server" )]
public class RecursionTests
{
  sealed class Quiet : NameServer
  { public Quiet() : base( Domain.Root, Domain.New( "ns", Domain.Root ), 3600 ) { IP = new byte[] { 127, 0, 0, 77 }; }
    public Quiet( IPAddress At ) : this() { IP = At.GetAddressBytes(); }
    public override byte[] Resolve( MergeRequest Mr ){ return null; }
  }

  sealed class Caller : Task
  { public RC Got = RC.NotFound;
    public Caller( QT T, Domain Name ) : base( T, Name ) { Mask = DCAT.W; }
    public override void Go( RC Status ){ Got = Status; }
    public override bool OkToContinue(){ return true; }
    public override bool Contains( QT T, Domain Q, DCAT M ){ return false; }
    public override void Log( string s ){ }
  }

  static Domain Name( string s )
  { Domain D = Domain.Root;
    foreach ( string l in s.Split( '.' ).Reverse() ) D = Domain.New( l, D );
    return D;
  }

  static MergeRequest Start( Domain N, QT T ){ return new MergeRequest( new Quiet(), T, N, new Caller( T, N ) ); }

  static Action<DnsTx> A( uint ip ){ return Tx => Tx.PutU32( ip ); }

  // A response (flags QR + Flags) to the question N T, with records (section, owner, type, data) and a Ping option.
  static DnsRx Reply( Domain N, QT T, int Flags, byte[] Ping, params (int S, Domain Owner, QT T, Action<DnsTx> D)[] RRs )
  { DnsTx Tx = new DnsTx( 4096 );
    Tx.Put16( 7 ); Tx.Put16( 0x8000 | Flags ); Tx.Put16( 1 );
    // Counts for the answer, authority and additional sections. The OPT record, when present, is
    // one more in the additional section.
    for ( int s = 0; s < 3; s++ ) Tx.Put16( RRs.Count( r => r.S == s ) + ( s == 2 && Ping != null ? 1 : 0 ) );
    Tx.PutNameU( N ); Tx.Put16( (int)T ); Tx.Put16( 1 );
    // OrderBy is stable, so records keep their given order inside a section.
    foreach ( var r in RRs.OrderBy( r => r.S ) )
    { Tx.PutNameU( r.Owner ); Tx.Put16( (int)r.T ); Tx.Put16( 1 ); Tx.Put32( 3600 );
      // Writes a 0 length first, then backfills it with the rdata size once the data is written.
      int At = Tx.Ix; Tx.Put16( 0 ); r.D( Tx );
      int End = Tx.Ix; Tx.Ix = At; Tx.Put16( End - At - 2 ); Tx.Ix = End;
    }
    if ( Ping != null ) { OPT O = new OPT(); O.Options.Add( new Option { Code = OC.Ping, Data = Ping } ); O.Write( Tx ); }
    DnsRx Rx = new DnsRx( 0 );
    // Ix = 2 skips the ID, as Parse2 expects.
    Rx.Buffer = Tx.TrimBuffer(); Rx.N = Rx.Buffer.Length; Rx.Ix = 2;
    return Rx;
  }

  static bool Converge( MergeRequest M, DnsRx Rx, int Entropy ){ Rx.Parse2(); return M.Converge( Rx, Entropy ); }

  // The query in B[0..n), its message from Start on, answered with A 192.0.2.Last: QR AA, the question and its case kept,
  // the answer after the question, then the rest (the OPT, its Ping).
  static byte[] WithAnswer( byte[] B, int Start, int n, byte Last )
  { int q = Start + 12;
    while ( B[q] != 0 ) q += B[q] + 1;
    // Past the root byte, the type and the class: q is the end of the question.
    q += 5;
    // The added answer is 16 bytes: a pointer to offset 12, type A, class IN, TTL 3600
    // (0,0,14,16), length 4 and the address.
    byte[] R = new byte[ n + 16 ];
    Array.Copy( B, R, q );
    // 0x84 is QR plus AA; the second flag byte, RA and rcode, is cleared. Byte 7 is the low byte
    // of ANCOUNT, set to 1.
    R[Start + 2] = 0x84; R[Start + 3] = 0; R[Start + 7] = 1;
    new byte[] { 0xC0, 12, 0, 1, 0, 1, 0, 0, 14, 16, 0, 4, 192, 0, 2, Last }.CopyTo( R, q );
    // Whatever followed the question, such as the OPT, is moved 16 bytes on, behind the answer.
    Array.Copy( B, q, R, q + 16, n - q );
    return R;
  }

  [Fact]
  public void RecursesFromTheRootHintsAndAnswersAgainFromTheCache()
  { using ( Socket Up = new Socket( AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp ) )
    { Up.Bind( new IPEndPoint( IPAddress.Parse( "127.0.0.2" ), 53 ) );
      new Thread( () => // Answers every query with A 192.0.2.7, echoing the question (its case) and the OPT (its Ping).
      { byte[] B = new byte[ 512 ];
        EndPoint From = new IPEndPoint( IPAddress.Any, 0 );
        try
        { while ( true ) Up.SendTo( WithAnswer( B, 0, Up.ReceiveFrom( B, ref From ), 7 ), From );
        } catch ( Exception ) { }
      } ){ IsBackground = true }.Start();
      // Recursion starts from the test's own root server.
      lock ( Cache.Workers ) Cache.RootHints.Add( new byte[] { 127, 0, 0, 2 } );
      DnsRx Rx = ServerFixture.Udp( "www.recursion.test", QT.A, Rd: true );
      Assert.Equal( "192.0.2.7", BA.DotDec( Rx.Section[0].Single().D.Bytes ) );
      int Sent = Cache.TotalQuerySent;
      Rx = ServerFixture.Udp( "www.recursion.test", QT.A, Rd: true ); // From the cache: no query sent.
      Assert.Equal( "192.0.2.7", BA.DotDec( Rx.Section[0].Single().D.Bytes ) );
      Assert.Equal( Sent, Cache.TotalQuerySent );
    }
  }

  [Fact]
  public void SpoofedDataIsNotAcceptedAndMatchingResponsesConverge()
  { lock ( Cache.Workers )
    { Domain N = Name( "www.spoof.test" );
      // With entropy 30, one response alone does not converge. With 80, as in the tests below, one
      // does.
      MergeRequest M = Start( N, QT.A );
      uint Good = 0xC0000201, Bad = 0x06060606;
      // The spoof carries the good address too, but its RRset has another size.
      Assert.False( Converge( M, Reply( N, QT.A, 0x400, null, ( 0, N, QT.A, A( Good ) ), ( 0, N, QT.A, A( Bad ) ) ), 30 ) );
      // The first response matching in full only counts; the second like it converges.
      Assert.False( Converge( M, Reply( N, QT.A, 0x400, null, ( 0, N, QT.A, A( Good ) ) ), 30 ) );
      Assert.True( Converge( M, Reply( N, QT.A, 0x400, null, ( 0, N, QT.A, A( Good ) ) ), 30 ) );
      Assert.Equal( RC.Ok, M.Rcode );
      Assert.Equal( new[] { Good }, N.Fetch( QT.A, DCAT.W ).L.Select( r => ( (A)r.D ).D ) );
    }
  }

  [Fact]
  public void NegativeAnswerIsCached()
  { lock ( Cache.Workers )
    { Domain N = Name( "nothere.neg.test" ), Zone = Name( "neg.test" );
      MergeRequest M = Start( N, QT.A );
      Action<DnsTx> Soa = Tx =>
      { Tx.PutNameU( Name( "ns.neg.test" ) ); Tx.PutNameU( Name( "hostmaster.neg.test" ) );
        foreach ( int x in new[] { 1, 7200, 900, 1209600, 300 } ) Tx.Put32( x );
      };
      Assert.True( Converge( M, Reply( N, QT.A, 0x400 | (int)RC.NameError, null, ( 1, Zone, QT.SOA, Soa ) ), 80 ) );
      // A name error covers every type of the name, so MX is negative too without being asked.
      Assert.Equal( RC.NameError, N.Test( QT.A, DCAT.W ) );
      Assert.Equal( RC.NameError, N.Test( QT.MX, DCAT.W ) );
    }
  }

  [Fact]
  public void ReferralIsCachedWithItsGlueOnly()
  { lock ( Cache.Workers )
    { Domain N = Name( "www.ref.test" ), Zone = Name( "ref.test" ), Ns = Name( "ns.ref.test" ), Evil = Name( "evil.test" );
      MergeRequest M = Start( N, QT.A );
      // Flags 0: no AA. This is a referral with NS in authority, glue for ns.ref.test, and an A
      // record for an unrelated name.
      Assert.True( Converge( M, Reply( N, QT.A, 0, null, ( 1, Zone, QT.NS, Tx => Tx.PutNameU( Ns ) ),
        ( 2, Ns, QT.A, A( 0xC6336432 ) ), ( 2, Evil, QT.A, A( 0x06060606 ) ) ), 80 ) );
      Assert.Same( Zone, M.Result.ReferTo );
      Assert.Equal( RC.Ok, M.Rcode );
      Assert.Equal( Ns, ( (NS)Zone.Pick( QT.NS, DCAT.ANY ) ).D );
      Assert.Equal( RC.Ok, Ns.Test( QT.A, DCAT.ANY ) );
      // The record outside the referred zone is not cached.
      Assert.Equal( RC.NotFound, Evil.Test( QT.A, DCAT.ANY ) );
    }
  }

  // An upstream over TCP on ::1 (the server holds TCP port 53 of every IPv4 address): its first answer comes with the length
  // split over two segments, then the connection closes inside a message; the next query opens a new connection and is answered.
  [Fact]
  public void TcpAnswerWithASplitLengthAndACloseMidMessage()
  { using ( Socket Up = new Socket( AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp ) )
    { Up.Bind( new IPEndPoint( IPAddress.IPv6Loopback, 53 ) );
      Up.Listen( 2 );
      new Thread( () =>
      { try
        { for ( int c = 0; c < 2; c++ )
            using ( Socket C = Up.Accept() )
            { C.NoDelay = true;
              byte[] B = new byte[ 512 ];
              byte[] R = WithAnswer( B, 2, C.Receive( B ), 8 );
              // Adds the answer's 16 bytes to the low byte of the length prefix.
              R[1] += 16;   // The length before the message.
              // The first byte of the length goes alone; the rest follows 200 ms later, so the
              // length arrives in two segments.
              C.Send( R, 1, SocketFlags.None );
              Thread.Sleep( 200 );
              C.Send( R, 1, R.Length - 1, SocketFlags.None );
              // On the first connection, a message of length 100 starts with only two of its bytes
              // before the close.
              if ( c == 0 ) C.Send( new byte[] { 0, 100, 0, 7 } );
            }
        } catch ( Exception ) { }
      } ){ IsBackground = true }.Start();
      foreach ( string s in new[] { "one.tcp.test", "two.tcp.test" } )
      { Domain N = Name( s );
        Caller C = new Caller( QT.A, N );
        lock ( Cache.Workers )
        { MergeRequest M = new MergeRequest( new Quiet( IPAddress.IPv6Loopback ), QT.A, N, C );
          M.NS.Protocol = TP.TCP;
          new SimpleQuery( M );
        }
        // Waits up to 2 s for the answer.
        for ( int i = 0; i < 20 && C.Got == RC.NotFound; i++ ) Thread.Sleep( 100 );
        Assert.Equal( RC.Ok, C.Got );
        Assert.Equal( RC.Ok, N.Test( QT.A, DCAT.W ) );
        Thread.Sleep( 300 );
      }
    }
  }

  // Bad IDs are counted over the last ten seconds: one second later the two before still count.
  [Fact]
  public void BadIdRateCountsTheWholeWindow()
  { lock ( Cache.Workers )
    { int Bits = Cache.RequiredBits;
      // Adding samples may change Cache.RequiredBits; it is put back afterwards so other tests see
      // the server's value.
      Sampler S = new Sampler( 0 );
      Cache.SetClock(); S.Add(); S.Add();
      Thread.Sleep( 1100 );
      Cache.SetClock(); S.Add();
      Cache.RequiredBits = Bits;
      Assert.Equal( 3, S.Rate );
    }
  }

  [Fact]
  public void TruncatedResponseLeadsToTcp()
  { lock ( Cache.Workers )
    { Domain N = Name( "big.tc.test" );
      MergeRequest M = Start( N, QT.TXT );
      SimpleQuery Sq = new SimpleQuery( M ); // One UDP query to 127.0.0.77, where nothing answers.
      Assert.Equal( TP.UDP, M.NS.Protocol );
      // 0x200 is TC. The Ping echoes the query's ExtID, so the reply is taken as the answer to
      // that query.
      Sq.ProcessResponse( RC.Ok, Reply( N, QT.TXT, 0x400 | 0x200, Sq.ExtID ) ); // TC, the Ping echoed.
      Assert.Equal( TP.TCP, M.NS.Protocol );
      Assert.False( M.Finished );
      // Ends the request, since nothing answers at 127.0.0.77.
      M.Finish( RC.ServerFail );
    }
  }
}
