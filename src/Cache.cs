using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Collections.Generic;

/* The server's state and its start: settings, zones, listeners, the timer.

   Settings file (valvimex.conf in the working directory), one setting a line, # starts a comment:
     zone NAME FILE        serve the master zone NAME from the zone file FILE
     sign NAME             sign the zone NAME (keys and DS in Dns\NAME.*.txt)
     slave NAME            copy the zone NAME by AXFR from the master named in its SOA
     roothints IP ...      addresses of the root name servers, for recursion
     anchors FILE          trust anchors (DS records) in zone file form
   */

static class Cache
{ public static int Clock;                 // Seconds (UNIX time).
  public static long Version;              // Raised whenever data is saved.
  public static int RequiredBits = 50;     // Entropy needed before a response is accepted.
  public static volatile bool Stopping;
  public static QT Any_Address = QT.ANY_ADDRESS;
  public static Sampler BadID = new Sampler( 0 );
  public static Set<MergeRequest> Workers = new Set<MergeRequest>();
  public static Map<Domain,ZoneInfo> Zone = new Map<Domain,ZoneInfo>();
  public static List<byte[]> RootHints = new List<byte[]>();
  public static int TotalMergeRequest, TotalQuerySent, TotalTimeout;

  public const string SettingsFile = "valvimex.conf";
  public const string TraceFile = "trace.log";

  static StreamWriter Trace;
  static readonly object LogLock = new object();
  static readonly DateTime Epoch = new DateTime( 1970, 1, 1, 0, 0, 0, DateTimeKind.Utc );

  /// <summary>
  /// The int cast wraps once the seconds pass int.MaxValue; GetDnssecClock keeps the full unsigned
  /// value.
  /// </summary>
  public static int GetClock(){ return (int)GetDnssecClock(); }
  /// <summary>
  /// Ticks are 100 ns units, so dividing by 10,000,000 gives whole seconds since 1970 UTC.
  /// </summary>
  public static ulong GetDnssecClock(){ return (ulong)( DateTime.UtcNow - Epoch ).Ticks / 10000000UL; }
  public static void SetClock(){ Clock = GetClock(); }

  public static void Start()
  { Stopping = false;
    SetClock();
    Log( "Starting in " + Directory.GetCurrentDirectory() );
    Crypt.Start();
    bool Signing = false;
    // Respond and the timer take this lock too, so no request is handled until every setting is
    // read and the listeners are started.
    lock ( Workers )
    { foreach ( string Line in File.ReadAllLines( SettingsFile ) )
      { string[] W = Line.Split( new char[]{ ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries );
        if ( W.Length == 0 || W[0].StartsWith( "#" ) ) continue;
        // Null when the line has only a keyword.
        Domain Name = W.Length > 1 ? ZoneFile.ParseName( W[1] ) : null;
        switch ( W[0] )
        { case "zone":
            Loader.LoadZone( Name, ReadZoneFile( W[2], Name ), ZoneSource.UnsignedFile );
            break;
          case "sign":
            // Only a zone loaded by an earlier "zone" line can be found, so "sign" must follow its
            // "zone" line.
            ZoneInfo Z = Zone[ Name ];
            if ( Z == null ) { LogError( "sign: no zone " + Name ); break; }
            new ZoneSigner( Name, Z.RecordList );
            Signing = true;
            break;
          case "slave":
            StreamReader Saved = SafeFile.OpenText( @"dns\" + Loader.SlaveFilename( Name ) );
            // The copy saved by an earlier transfer is loaded before the Axfr task is made, so the
            // zone can be answered without waiting for a transfer.
            if ( Saved != null ) using ( Saved ) Loader.LoadZone( Name, ZoneFile.Read( Saved, Name ), ZoneSource.AXFR );
            new Axfr( Name );
            break;
          case "roothints":
            for ( int i = 1; i < W.Length; i++ ) RootHints.Add( IPAddress.Parse( W[i] ).GetAddressBytes() );
            break;
          case "anchors":
            Loader.LoadAnchors( ReadZoneFile( W[1], Domain.Root ) );
            break;
          default:
            LogError( "Unknown setting: " + Line );
            break;
        }
      }
      Listener.Start();
    }
    Thread T = new Thread( TimerLoop );
    T.IsBackground = true;
    T.Start();
    // The signer thread runs only if at least one "sign" line found its zone.
    if ( Signing ) { T = new Thread( ZoneSigner.Run ); T.IsBackground = true; T.Start(); }
    Log( "Started" );
    Tidyup();
  }

  static List<DnsRecord> ReadZoneFile( string Filename, Domain Origin )
  { StreamReader Safe = SafeFile.OpenText( Filename );
    // Falls back to File.OpenText when SafeFile gives null; that call throws if the file is
    // missing.
    using ( StreamReader f = Safe != null ? Safe : File.OpenText( Filename ) )
      return ZoneFile.Read( f, Origin );
  }

  public static void Stop()
  { Stopping = true;
    Log( "Stopping" );
    Listener.Stop();
    Tidyup();
  }

  // Called by the listeners for each request received.
  public static void Respond( DnsRx Rx )
  { if ( Rx.N == 0 ) return;
    lock ( Workers )
    { try
      { SetClock();
        // The header is read from the first byte, whatever an earlier read left in Ix.
        Rx.Ix = 0;
        Rx.H.Read( Rx );
        if ( Rx.H.TP == TP.UDP && !( Rx.H is QrpHeader ) && IsTunnel( Rx ) )
        { QrptHeader Q = new QrptHeader( Rx.H );
          Q.REP = ( (UdpHeader)Rx.H ).REP;
          // The QRP header follows the 27-byte tunnel prefix.
          Rx.Ix = 27;
          Q.Read( Rx );
          Rx.H = Q;
        }
        if ( !Rx.H.HasPayload ) { Rx.H.SendResponse( null ); return; }
        Rx.Parse2();
        // Responses and messages without exactly one question are dropped unanswered.
        if ( Rx.F.QR || Rx.Questions.Count != 1 ) return;
        new ExternalRequest( Rx.Questions[0], Rx );
      }
      catch ( Exception e ) { Log( "Respond exception " + e ); }
      finally { Tidyup(); }
    }
  }

  // A QRP packet wrapped in the tunnel header (DnsTx.PutTunnelHeader).
  static bool IsTunnel( DnsRx Rx )
  { byte[] B = Rx.Buffer;
    // Read as a DNS header: no questions (bytes 4-5), one additional record (byte 11), a root
    // owner (12) of type OPT (13-14), and QRPT as its first option code (23-24).
    return Rx.N > 27 && B[4] == 0 && B[5] == 0 && B[11] == 1 && B[12] == 0 && B[13] == 0 && B[14] == (int)QT.OPT
      && B[23] == 0 && B[24] == (int)OC.QRPT;
  }

  // Ask the closest enclosing name servers known (zone data or cache), else the root hints.
  // A name server inside the zone it serves is of use only when its address is known too.
  public static void Recurse( QT T, Domain Name, Task Cont )
  { NameServer Server = null;
    // A DS set lives in the parent zone, so the search for DS starts one level up, except at the
    // root.
    for ( Domain D = T == QT.DS && !Name.IsRoot ? Name.Parent : Name; D != null && Server == null; D = D.Parent )
    { NS X = (NS)D.Pick( QT.NS, DCAT.ANY );
      if ( X != null && ( !X.D.EndsWith( D ) || X.D.Test( Any_Address, DCAT.ANY ) == RC.Ok ) )
        Server = new NameServer( D, X.D, X.TTL );
    }
    if ( Server == null )
    { if ( RootHints.Count == 0 ) { Cont.Go( RC.ServerFail ); return; }
      Server = new RootNameServer( RootHints.ToArray() );
    }
    new MergeRequest( Server, T, Name, Cont );
  }

  // The timer: timeouts, transfers, clean-ups and the cache sweep.
  static void TimerLoop()
  { int LastSweep = GetClock();
    while ( !Stopping )
    { Thread.Sleep( 250 );
      try
      { lock ( Workers )
        { SetClock();
          // TimeoutEnd is compared in DateTime ticks, not in Clock seconds.
          long Now = DateTime.Now.Ticks;
          foreach ( MergeRequest M in Workers ) if ( Now > M.TimeoutEnd ) M.Timeout();
          UDP_Asker.Instance.CleanUp();
          TCP_Asker.Instance.CleanUp();
          QRP_Asker.Instance.CleanUp();
          QRP_Sock.CleanUp();
          // Expired data is swept at most once every 600 seconds.
          if ( Clock - LastSweep >= 600 )
          { LastSweep = Clock;
            foreach ( Domain D in Domain.Lookup ) D.CheckExpiry();
          }
        }
        // These two run outside the Workers lock.
        Listener.CheckTimeout( DateTime.Now.Ticks );
        Axfr.Run();
      }
      catch ( Exception e ) { Log( "Timer exception " + e ); }
      // Flushed on every tick, after an exception too.
      Tidyup();
    }
  }

  public static void Log( string s )
  { lock ( LogLock )
    { if ( Trace == null ) Trace = new StreamWriter( TraceFile, true );
      Trace.WriteLine( DateTime.Now.ToString( "HH:mm:ss.fff " ) + s );
    }
  }

  public static void LogError( string s ){ Log( "ERROR " + s ); }

  // Flush the trace (after each packet and timer tick).
  public static void Tidyup()
  { lock ( LogLock ) if ( Trace != null ) Trace.Flush();
  }

  public static void ShowStats()
  { Log( "Stats MergeRequests=" + TotalMergeRequest + " QueriesSent=" + TotalQuerySent + " Timeouts=" + TotalTimeout
      + " Workers=" + Workers.Count + " RequiredBits=" + RequiredBits );
  }
}
