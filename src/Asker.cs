/*
 * Sends DNS queries to name servers over UDP or TCP and matches each reply to its query by the
 * 16-bit message ID. UDP_Asker and TCP_Asker each keep a set of sockets, one per server, hand
 * every query to one of them, and close sockets whose LastActive lags too far behind Cache.Clock.
 * Before a query goes out, its socket draws a random unused ID from its Active map and writes it
 * into the message. On receipt the socket looks the ID up and calls ProcessResponse on the
 * matching query. Every asynchronous callback takes the Cache.Workers lock and calls Cache.Tidyup
 * when done, so socket state and Active maps are changed by one thread at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net;

abstract class Asker
{
  /// <summary>
  /// Ask hands one query to a socket for the given server; CleanUp closes sockets that have been
  /// idle too long.
  /// </summary>
  public abstract void Ask( SimpleQuery Sq, NameServer NS );
  public abstract void CleanUp();
}

class Sock
{
  public NameServer NS;
  public long LastActive;
  public Socket Socket;

  public override int GetHashCode()
  {
    // Hashes only the server's address bytes, so sockets for the same server share a hash.
    return BA.GetHashCode( NS.IP );
  }

  public bool IPv6
  {
    // A 4-byte address is IPv4; anything longer is treated as IPv6.
    get { return NS.IP.Length > 4; }
  }

  public EndPoint GetEndPoint( int Port )
  {
    // IPv6 addresses carry the server's scope id, so a scoped address is sent out through the
    // right interface.
    IPAddress Address = IPv6 ? new IPAddress( NS.IP, NS.Scope ) : new IPAddress( NS.IP );
    return new IPEndPoint( Address, Port );
  }

  public EndPoint GetAnyEndPoint( bool RandomPort )
  {
    // Uses a random local port when asked; otherwise port 0, which lets the operating system pick
    // one.
    int Port = RandomPort ? 10000 + Random.Number( 50000 ) : 0;
    return new IPEndPoint( IPv6 ? IPAddress.IPv6Any : IPAddress.Any, Port );
  }

  public Socket GetSocket( bool Tcp )
  {
    return new Socket( 
      IPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork, 
      Tcp ? SocketType.Stream : SocketType.Dgram, 
      Tcp ? ProtocolType.Tcp : ProtocolType.Udp );
  }

  public byte[] GetLocalIP
  {
    get { return ((IPEndPoint)Socket.LocalEndPoint).Address.GetAddressBytes(); }
  }
} // Sock

class Sock16 : Sock
{
  /// <summary>
  /// Maps each outstanding message ID to the query waiting for it; incoming replies are looked up
  /// here by their first two bytes.
  /// </summary>
  protected Map<ushort,SimpleQuery> Active = new Map<ushort,SimpleQuery>();

  public int GetID(SimpleQuery Question)
  {
    // Draws random IDs until it finds one not in use, then reserves it for this query so the reply
    // can be matched.
    while (true)
    {
      ushort Key = Random.Number16();
      if (Active[Key] == null)
      {
        Active[Key] = Question;
        return Key;
      }
    }
  }
} // Sock16

sealed class UDP_Asker : Asker
{
  public static UDP_Asker Instance = new UDP_Asker();
  
  private Set<UDP_Sock> Sockets = new Set<UDP_Sock>();

  public override void Ask( SimpleQuery Question, NameServer NS )
  {
    UDP_Sock S = new UDP_Sock( NS );
    // The set's indexer is called with the new instance as the key, and the socket it returns is
    // the one used from here on.
    S = Sockets[S];
    int Key = S.GetID(Question);
    DnsTx Tx = new DnsTx( 2, Question );
    // Writes the ID as the message's first field; ReceiveCallback reads it back with Read16 to
    // find the query.
    Tx.Put16( Key );
    S.Send( Tx.Buffer ); 
  } // Ask

  public override void CleanUp()
  {
    foreach ( UDP_Sock S in Sockets )
    {
      // A UDP socket idle for more than 2 clock units is dropped and closed; a later Ask opens a
      // new one.
      if ( Cache.Clock - S.LastActive > 2L )
      {
        Sockets.Remove( S ); 
        if ( S.Socket != null )
        {
          S.Socket.Close();
          // Nulling Socket makes a pending ReceiveCallback return early instead of touching the
          // closed socket.
          S.Socket = null;
        }
      } // if
    } // foreach
  } // CleanUp
} // UDP_Asker

sealed class TCP_Asker : Asker
{
  public static TCP_Asker Instance = new TCP_Asker(); // Singleton

  private Set<TCP_Sock> Sockets = new Set<TCP_Sock>();

  public override void Ask( SimpleQuery Question, NameServer NS )
  {
    TCP_Sock S = new TCP_Sock( NS );
    S = Sockets[S];
    // The query goes out at once if the connection is ready; otherwise it waits in the queue until
    // ConnectCallback runs.
    S.Queue( Question ); 
  }

  public override void CleanUp()
  {
    foreach ( TCP_Sock S in Sockets )
    {
      // TCP connections are kept until they have been idle for 120 clock units, so repeated
      // queries can reuse one connection.
      if ( Cache.Clock - S.LastActive > 120L )
      {
        Sockets.Remove(S);
        S.Close();
      } // if
    } // foreach
  } // CleanUp
} // TCP_Asker

sealed class TCP_Sock : Sock16, IEquatable<TCP_Sock>
{
  /// <summary>
  /// Holds the queries waiting to be sent; SendNext takes them off one at a time.
  /// </summary>
  Queue<SimpleQuery> Q = new Queue<SimpleQuery>();
  
  DnsRx Rx;
  bool Connected = false;
  /// <summary>
  /// Connected is set by ConnectCallback. Sending stays true while a BeginSend is outstanding, so
  /// frames never interleave on the stream.
  /// </summary>
  bool Sending = false;

  public bool Equals( TCP_Sock x )
  {
    return BA.Equal( NS.IP, x.NS.IP ); 
  }

  public TCP_Sock( NameServer NS )
  {
    this.NS = NS;
  }

  public void Queue( SimpleQuery Question )
  {
    Q.Enqueue( Question ); 
    Init();
    SendNext();
  }

  void Init()
  {
    // Connects only when there is no socket; Close nulls Socket so that the next Queue reconnects.
    if ( Socket == null )
    {  
      LastActive = Cache.Clock;
      Socket = GetSocket( true );
      Socket.BeginConnect( GetEndPoint( 53 ), new AsyncCallback( ConnectCallback ), this );
    }
  }

  static void ConnectCallback( IAsyncResult ar )
  {
    TCP_Sock Sock = (TCP_Sock) ar.AsyncState;
    lock ( Cache.Workers )
    {
      try
      {
        Sock.Socket.EndConnect( ar );
        Sock.Connected = true;
        // This 2-byte buffer holds just the length header of the first reply.
        Sock.Rx = new DnsRx(2);
        Sock.Listen();
        // Sends whatever was queued while the connection was still pending.
        Sock.SendNext();
      }
      catch ( Exception e )
      {
        Cache.Log( "ConnectCallback Exception " + e.ToString() );
        Sock.Close();
      }
      finally
      {
        Cache.Tidyup();
      }
    }
  } // ConnectCallback

  void SendNext()
  {
    // Does nothing until connected, while a send is in flight, or when the queue is empty;
    // SendCallback calls back in to continue.
    if ( !Connected || Sending || Q.Count == 0 ) return;
    SimpleQuery sq = Q.Dequeue();
    int key = GetID(sq);
    DnsTx Tx = new DnsTx( 4, sq );

    int N = Tx.Buffer.Length;
    // For a 34-byte buffer the length header is 32, which counts everything after the header
    // itself; the ID is written next.
    Tx.Put16( N - 2 );
    Tx.Put16( key );
    byte[] Raw = Tx.Buffer;
    Sending = true;
    LastActive = Cache.Clock;
    Socket.BeginSend( Raw, 0, Raw.Length, SocketFlags.None, new AsyncCallback( SendCallback ), this );
  } // SendNext

  static void SendCallback( IAsyncResult ar )
  {
    TCP_Sock Sock = (TCP_Sock) ar.AsyncState;
    lock ( Cache.Workers )
    {
      try
      {
        Sock.Socket.EndSend(ar);
        // Clearing Sending before calling SendNext lets the next queued query go out.
        Sock.Sending = false;
        Sock.SendNext();
      }
      catch ( Exception e )
      {
        Cache.Log( "SendCallback Exception "+e.ToString() );
        Sock.Close();
      }
      finally
      {
        Cache.Tidyup();
      }
    }
  } // SendCallback

  void Listen()
  {
    // Reads the 2-byte length header, resuming at Rx.N if an earlier receive delivered only one
    // byte.
    Socket.BeginReceive( Rx.Buffer, Rx.N, 2 - Rx.N, SocketFlags.None, new AsyncCallback( ReceiveCallback1 ), this );
  }

  void Listen2()
  {
    // Reads the rest of the message body, starting after the bytes already received.
    Socket.BeginReceive( Rx.Buffer, Rx.N, Rx.Buffer.Length - Rx.N, SocketFlags.None, new AsyncCallback( ReceiveCallback2 ), this );
  }

  static void ReceiveCallback1( IAsyncResult ar )
  {
    TCP_Sock Sock = (TCP_Sock) ar.AsyncState;
    int Expect;
    lock ( Cache.Workers )
    {
      try
      {
        // A null Socket means Close has already run, so the callback just returns.
        if ( Sock.Socket == null ) return;
        int Got = Sock.Socket.EndReceive(ar);
        Sock.Rx.N += Got;
        // Only one header byte has arrived so far, so it receives again for the second.
        if ( Got > 0 && Sock.Rx.N < 2 ) { Sock.Listen(); return; }
        Sock.Rx.Ix = 0;
        Expect = Sock.Rx.Read16();
        // A header of 42 gives a new 42-byte buffer, which Listen2 then fills.
        Sock.Rx.Buffer = new byte[Expect];
        Sock.Rx.Ix = 0;
        Sock.Rx.N = 0;
        Sock.Listen2();
      }
      catch ( Exception )
      {
        Sock.Close();
      }
      finally
      {
        Cache.Tidyup();
      }
    }
  }

  // This is the logic for recieving TCP data
  // which is sent with two-byte length header.
  // Data is received with Begin/EndReceive, if EndReceive
  // does not deliver all the bytes, another receive
  // is started for the remaining bytes.

  static void ReceiveCallback2( IAsyncResult ar )
  {
    TCP_Sock Sock = (TCP_Sock) ar.AsyncState;
    
    lock ( Cache.Workers )
    {
      try
      {
        if ( Sock.Socket == null ) return;
        
        int Got = Sock.Socket.EndReceive(ar);
        Sock.Rx.N += Got;
        
        if ( Sock.Rx.N == Sock.Rx.Buffer.Length ) 
        {
          // The first two bytes of a complete message are its ID, which is matched against Active.
          ushort Key = Sock.Rx.Read16();
          SimpleQuery sq = Sock.Active[Key];
          if ( sq != null ) // Should always be non-null.
          {
            sq.ProcessResponse( RC.Ok, Sock.Rx );
            if ( sq.T != QT.AXFR || sq.Mr == null ) Sock.Active.Remove( Key ); // The messages of a transfer share the query's ID.
          }
          // Resetting N and calling Listen reads the next header into the start of the current
          // buffer; ReceiveCallback1 then allocates a fresh body buffer.
          Sock.Rx.N = 0;
          Sock.Listen();
        }
        else if ( Got == 0 )
        {
          // Receiving zero bytes while the message is incomplete means the server closed the
          // connection.
          Sock.Close();
        }
        else
        {
          Sock.Listen2();
        }
      }
      catch ( Exception e )
      {
        Cache.Log( "ReceiveCallback2 Exception " + e.ToString() );
        Sock.Close();
      }
      finally
      {
        Cache.Tidyup();
      }
    }
  } // ReceiveCallback2

  public void Close()
  {
    // Resetting the flags and Rx returns the socket to its unconnected state, so Init can open a
    // new connection.
    if ( Socket != null )
    {
      Cache.Log( "Closing TCP Socket to " + BA.DotDec(NS.IP) );
      Socket.Close();
      Socket = null;
      Connected = false;
      Sending = false;
      Rx = null;
    }
  }
} // TCP_Sock

sealed class UDP_Sock : Sock16, IEquatable<UDP_Sock>
{
  public UDP_Sock( NameServer NS )
  {
    LastActive = Cache.Clock;
    this.NS = NS;
  }

  public bool Equals( UDP_Sock x ) 
  { 
    // Equality here is by reference, unlike TCP_Sock, which compares server addresses.
    return x == this;
  }

  DnsRx Rx;

  public void Send( byte[] Query )
  {
    EndPoint EP = GetEndPoint( 53 );
    Init();
    // Init binds a random local port and starts listening before the first datagram goes out, so
    // the reply can be caught.
    Socket.SendTo( Query, EP );
  }

  void Init()
  {
    if ( Socket == null ) 
    {
      Socket = GetSocket( false );
      EndPoint Local = GetAnyEndPoint( true );
      Socket.Bind( Local );    
      Listen();
    }
  }

  void Listen()
  {
    // Each receive gets a new buffer, so the datagram being processed in ReceiveCallback is not
    // overwritten by the next one.
    Rx = new DnsRx(4096);
    EndPoint EP = GetAnyEndPoint( false );
    // EP is a wildcard endpoint, so datagrams from any sender are accepted and matched by ID
    // alone.
    Socket.BeginReceiveFrom( Rx.Buffer, 0, Rx.Buffer.Length, SocketFlags.None, ref EP, new AsyncCallback( ReceiveCallback ), this );
  }

  static void ReceiveCallback( IAsyncResult ar )
  {
    UDP_Sock S;
    DnsRx Rx;
    ushort Key;
    SimpleQuery sq;
    
    lock ( Cache.Workers )
    {
      try
      {
        S = (UDP_Sock) ar.AsyncState;        
        if ( S.Socket == null ) return;
        S.LastActive = Cache.Clock;
        Rx = S.Rx;
        Rx.N = S.Socket.EndReceive(ar); 
        // Listening again before processing keeps the socket receiving; the local Rx still holds
        // this datagram.
        S.Listen();  
        Key = Rx.Read16();
        sq = S.Active[Key];
        if ( sq != null )
        {
          S.Active.Remove( Key );
          sq.ProcessResponse( RC.Ok, Rx );
        }
        else
        {
          // A reply whose ID matches no outstanding query is only counted.
          Cache.BadID.Add();
        }
      }
      catch ( Exception e)
      {
        // Errors are logged and the socket stays open.
        Cache.Log( "ReceiveCallback Exception "+e.ToString() );
      }
      finally
      {
        Cache.Tidyup();
      }
    }
  } // ReceiveCallback
} // UDP_Sock
