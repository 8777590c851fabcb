using System;
using System.Collections.Generic;

// The client side of QRP: the QRP record of a name server, and the asker.

// Kept at a name server's name (QT.QRP has no wire form); made from a DS record of digest type QRP (201)
// whose digest is the server's 32 byte public key followed by its 2 byte port (53 means the tunnel).
class QRP : Single
{ public Algorithm Alg;   // NACL: encrypted with Key; NULL: plain.
  public byte[] Key;
  public int Port;
  public override QT GetT{ get{ return QT.QRP; } }
  public override void Write( DnsTx Tx ){ }
  public override bool EqualTo( Single D ){ QRP o = (QRP)D; return o.Alg == Alg && o.Port == Port && BA.Equal( o.Key, Key ); }
  public override string Dump{ get{ return "Algorithm=" + Alg + " Port=" + Port + " Key=" + BA.Hex( Key ) + base.Dump; } }

  // Records (the zone's flat list, served by AXFR and signed) does not get the QRP record.
  public static void MakeFromDS( Domain Owner, DS ds, List<DnsRecord> Records )
  { if ( ds.DT != DigestType.QRP ) return;
    if ( ds.Digest.Length != 34 ) { Cache.LogError( "QRP DS digest of " + Owner + " is not 34 bytes" ); return; }
    QRP q = new QRP();
    q.Alg = ds.Alg;
    q.Key = BA.Extract( ds.Digest, 0, 32 );
    q.Port = ds.Digest[32] << 8 | ds.Digest[33];
    q.TTL = ds.TTL;
    q.AbsTTL = ds.AbsTTL;
    q.Category = ds.Category;
    Owner.Remove( QT.QRP, q.Category );
    Owner.Save( QT.QRP, q );
  }
}

sealed class QRP_Asker : Asker
{ public static QRP_Asker Instance = new QRP_Asker();

  Set<QRP_Sock> Sockets = new Set<QRP_Sock>();

  public override void Ask( SimpleQuery Sq, NameServer NS )
  { QRP_Sock S = Sockets[ new QRP_Sock( NS ) ];
    S.StartSession();
    S.Send( new QRP_Query( Sq, 0, 0 ), false );
  }

  public override void CleanUp()
  { foreach ( QRP_Sock S in Sockets )
      if ( Cache.Clock - S.LastActive > 120L )
      { Sockets.Remove( S );
        S.Close();
      }
  }
}

// One QRP request (a Single, or a Multi asking for Count pages from FirstPage) of a SimpleQuery.
class QRP_Query
{ public SimpleQuery Sq;
  public byte Requested;
  public long StartTicks;
  int FirstPage;
  int Received;   // Pages of this request received.

  public QRP_Query( SimpleQuery _Sq, int _FirstPage, byte Count ){ Sq = _Sq; FirstPage = _FirstPage; Requested = Count; StartTicks = DateTime.Now.Ticks; }

  public void ProcessResponse( RC Rc, DnsRx Rx ){ Sq.ProcessResponse( Rc, Rx ); }

  // A Multi page: [slice][ResponseSize 4][Cookie 8][count 1][page 3][PageSize 2]. True when this request is done with.
  public bool ProcessPartialResponse( DnsRx Rx, QRP_Sock S )
  { if ( Sq.GotResponse ) return true;
    int Start = Rx.Ix, End = Rx.N - 18;
    Rx.Ix = End;
    int Size = Rx.Read32();
    ulong Cookie = Rx.Read64();
    byte Count = Rx.Read8();
    int Page = Rx.Read24();
    int PageSize = Rx.Read16();
    AssemblyBuffer AB = Sq.AB;
    if ( AB == null || AB.Cookie != Cookie )
      Sq.AB = AB = new AssemblyBuffer( S, Cookie, PageSize, Size );
    AB.Put( Page, Rx.Buffer, Start, End - Start );
    if ( AB.Complete )
    { S.EndSession();
      Sq.ProcessResponse( RC.Ok, AB.Rx );
      return true;
    }
    if ( ++Received < Count ) return false;
    AB.Ask( Sq, FirstPage + Count );   // The server sends at most 8 pages a request, and says how many.
    return true;
  }
}

// What one link (a local address) carries, measured while a session is active: how fast the pages of an answer
// arrive, and the round trip from a query to its first packet; from these the pages to ask for at once.
class QRP_LinkInfo
{ public int ServerToken;
  bool Active;
  QRP_Query Last;     // The query of the packet before: a packet of another query, or one a round trip later, starts an answer.
  long LastTicks;
  long RoundTrip;     // Ticks, smoothed.
  long GapTicks, GapBytes;  // Between the packets of an answer: the time, and the bytes that came in it.
  int PageBytes;      // The largest packet seen.

  public void StartSession(){ Active = true; Last = null; }

  public void EndSession(){ Active = false; }

  // The pages that fill the link for one round trip: 4 until something has been measured, else 1 to 255.
  public byte GetMaxInFlight()
  { if ( RoundTrip == 0 || GapBytes == 0 ) return 4;
    double n = (double)GapBytes / ( GapTicks > 0 ? GapTicks : 1 ) * RoundTrip / PageBytes;
    return (byte)( n < 1 ? 1 : n > 255 ? 255 : n );
  }

  public void RecordPacket( QRP_Query Q, int Bytes )
  { if ( !Active ) return;
    long Now = DateTime.Now.Ticks;
    if ( Q != Last || Now - LastTicks >= RoundTrip )
    { long Rtt = Now - Q.StartTicks;
      if ( Rtt < 1 ) Rtt = 1;
      RoundTrip = RoundTrip == 0 ? Rtt : ( 7 * RoundTrip + Rtt ) / 8;
    }
    else
    { GapTicks += Now - LastTicks;
      GapBytes += Bytes;
    }
    if ( Bytes > PageBytes ) PageBytes = Bytes;
    Last = Q;
    LastTicks = Now;
  }
}

// Collects the pages of a multi-page answer: the message goes at offset 2, as DnsRx.Parse2 expects it.
class AssemblyBuffer
{ public ulong Cookie;
  public int PageSize;
  public DnsRx Rx;
  QRP_Sock S;
  bool[] Got;
  int Have, Seen;

  public AssemblyBuffer( QRP_Sock _S, ulong _Cookie, int _PageSize, int Size )
  { S = _S; Cookie = _Cookie; PageSize = _PageSize;
    Rx = new DnsRx( 2 + Size );
    Rx.N = 2 + Size;
    Rx.Ix = 2;
    Got = new bool[ ( Size + PageSize - 1 ) / PageSize ];
  }

  public bool Complete{ get{ return Have == Got.Length; } }

  public void Put( int Page, byte[] B, int Offset, int Length )
  { if ( Page >= Got.Length || Got[ Page ] ) return;
    int At = 2 + Page * PageSize;
    if ( Length > Rx.N - At ) Length = Rx.N - At;
    System.Buffer.BlockCopy( B, Offset, Rx.Buffer, At, Length );
    Got[ Page ] = true;
    Have++;
  }

  // Ask for up to GetMaxInFlight pages from First.
  public void Ask( SimpleQuery Sq, int First )
  { int n = Got.Length - First;
    if ( n <= 0 ) return;
    byte Max = S.LinkInfo.GetMaxInFlight();
    if ( n > Max ) n = Max;
    S.FollowUp( Sq, First, (byte)n );
  }

  // On a timeout: ask again from the first missing page.
  public void RequestMore( SimpleQuery Sq )
  { int First = 0;
    while ( First < Got.Length && Got[ First ] ) First++;
    Ask( Sq, First );
  }

  // Whether pages came in since the last call.
  public bool ProgressOk()
  { bool Ok = Have > Seen;
    Seen = Have;
    return Ok;
  }
}
