/*
 * Runs the server once for every test class in the "Server" collection. The constructor copies the
 * example directory's files into a new temporary directory, makes that directory current and
 * starts Cache. Dispose stops the server, restores the old directory and binds port 53 to show the
 * port was released. Query builds a query message. Udp and Tcp send it to the loopback server and
 * pass the reply bytes to Parse.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

// Starts the server once for the tests that need it, in a temporary working directory
// holding the example's settings and zone; stops it at the end and checks the ports are free.

public class ServerFixture : IDisposable
{
  public readonly string Dir = Path.Combine( Path.GetTempPath(), "valvimex-test-" + Guid.NewGuid().ToString( "N" ) );
  readonly string OldDir = Directory.GetCurrentDirectory();

  public ServerFixture()
  { string Example = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "../../../../example" );
    Directory.CreateDirectory( Dir );
    foreach ( string f in Directory.GetFiles( Example ) ) File.Copy( f, Path.Combine( Dir, Path.GetFileName( f ) ) );
    // The directory is changed before Cache.Start, so any relative path the server opens points at
    // the copied files.
    Directory.SetCurrentDirectory( Dir );
    Cache.Start();
  }

  public void Dispose()
  { Cache.Stop();
    Directory.SetCurrentDirectory( OldDir );
    // The pause gives the stopped server time to let go of its sockets; a Bind on a port that is
    // still held throws, and the fixture's teardown fails.
    System.Threading.Thread.Sleep( 200 );
    new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp ).Bind( new IPEndPoint( IPAddress.Any, 53 ) );
    new Socket( AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp ).Bind( new IPEndPoint( IPAddress.Loopback, 53 ) );
  }

  /// <summary>
  /// The ID is 4242, and the flags are 0x100 (recursion desired) only when Rd is set. The
  /// additional count is 1 when Edns &gt; 0, for the OPT written after the question, whose class is
  /// 1.
  /// </summary>
  internal static byte[] Query( string Name, QT T, bool Rd = false, int Edns = 0, bool Do = false )
  { DnsTx Tx = new DnsTx( 512 );
    Tx.Put16( 4242 );
    Tx.Put16( Rd ? 0x100 : 0 );
    Tx.Put16( 1 ); Tx.Put16( 0 ); Tx.Put16( 0 ); Tx.Put16( Edns > 0 ? 1 : 0 );
    Tx.PutNameU( ZoneFile.ParseName( Name ) );
    Tx.Put16( (int)T ); Tx.Put16( 1 );
    if ( Edns > 0 ) { OPT O = new OPT(); O.UdpLimit = (ushort)Edns; O.DO = Do; O.Write( Tx ); }
    return Tx.TrimBuffer();
  }

  internal static DnsRx Parse( byte[] B, int N )
  { DnsRx Rx = new DnsRx( 0 );
    // Reading starts at offset 2, past the two-byte ID, as Reply in the recursion tests does.
    Rx.Buffer = B; Rx.N = N; Rx.Ix = 2;
    Rx.Parse2();
    return Rx;
  }

  internal static DnsRx Udp( string Name, QT T, bool Rd = false, int Edns = 0, bool Do = false )
  { using ( Socket S = new Socket( AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp ) )
    { S.ReceiveTimeout = 5000;
      S.SendTo( Query( Name, T, Rd, Edns, Do ), new IPEndPoint( IPAddress.Loopback, 53 ) );
      byte[] B = new byte[ 65536 ];
      return Parse( B, S.Receive( B ) );
    }
  }

  // Several queries on one TCP connection.
  internal static DnsRx[] Tcp( QT T, params string[] Names )
  { using ( TcpClient C = new TcpClient( "127.0.0.1", 53 ) )
    { NetworkStream S = C.GetStream();
      S.ReadTimeout = 5000;
      DnsRx[] R = new DnsRx[ Names.Length ];
      for ( int i = 0; i < Names.Length; i++ )
      { byte[] Q = Query( Names[i], T );
        // This is the two-byte big-endian length prefix; for a 300-byte query it is 1, 44.
        S.Write( new byte[] { (byte)( Q.Length >> 8 ), (byte)Q.Length }, 0, 2 );
        S.Write( Q, 0, Q.Length );
        byte[] L = ReadAll( S, 2 );
        byte[] B = ReadAll( S, L[0] << 8 | L[1] );
        R[i] = Parse( B, B.Length );
      }
      return R;
    }
  }

  /// <summary>
  /// Read may return fewer bytes than asked for, so the loop keeps reading until N bytes arrive. A
  /// return of 0 means the peer closed, and that becomes EndOfStreamException.
  /// </summary>
  internal static byte[] ReadAll( Stream S, int N )
  { byte[] B = new byte[ N ];
    for ( int i = 0, n; i < N; i += n )
      if ( ( n = S.Read( B, i, N - i ) ) == 0 ) throw new EndOfStreamException();
    return B;
  }
}

/// <summary>
/// xUnit creates one ServerFixture for all classes marked [Collection("Server")], so they share one
/// running server and its cache.
/// </summary>
[CollectionDefinition( "Server" )]
public class ServerCollection : ICollectionFixture<ServerFixture> { }
