using System;
using System.Collections.Generic;

// The client side of QRP: the QRP record of a name server, and the asker.

class QRP : Single
{ public Algorithm Alg;
  public byte[] Key;
  public int Port;
  public override QT GetT{ get{ return QT.QRP; } }
  public override void Write( DnsTx Tx ){ }
  public override bool EqualTo( Single D ){ QRP o = (QRP)D; return o.Alg == Alg && o.Port == Port && BA.Equal( o.Key, Key ); }
  public static void MakeFromDS( Domain Owner, DS ds, List<DnsRecord> Records )
  { if ( ds.DT != DigestType.QRP ) return;
    throw new NotImplementedException( "QRP: server on port 40 and the port-53 tunnel, client resolution through QRP name servers, NaCl encryption" );
  }
}

sealed class QRP_Asker : Asker
{ public static QRP_Asker Instance = new QRP_Asker();
  public override void Ask( SimpleQuery Sq, NameServer NS ){ throw new NotImplementedException( "QRP: server on port 40 and the port-53 tunnel, client resolution through QRP name servers, NaCl encryption" ); }
  public override void CleanUp(){ }
}

class QRP_Query
{ public SimpleQuery Sq;
  public byte Requested;
  public long StartTicks;
  public QRP_Query( SimpleQuery _Sq, int FirstPage, byte Count ){ Sq = _Sq; StartTicks = DateTime.Now.Ticks; }
  public void ProcessResponse( RC Rc, DnsRx Rx ){ throw new NotImplementedException( "QRP: server on port 40 and the port-53 tunnel, client resolution through QRP name servers, NaCl encryption" ); }
  public bool ProcessPartialResponse( DnsRx Rx, QRP_Sock S ){ throw new NotImplementedException( "QRP: server on port 40 and the port-53 tunnel, client resolution through QRP name servers, NaCl encryption" ); }
}

class QRP_LinkInfo
{ public int ServerToken;
  public void StartSession(){ }
  public void EndSession(){ }
  public byte GetMaxInFlight(){ throw new NotImplementedException( "QRP: server on port 40 and the port-53 tunnel, client resolution through QRP name servers, NaCl encryption" ); }
  public void RecordPacket( QRP_Query Q, int Bytes ){ }
}

class AssemblyBuffer
{ public ulong Cookie;
  public int PageSize;
  public void RequestMore( SimpleQuery Sq ){ throw new NotImplementedException( "QRP: server on port 40 and the port-53 tunnel, client resolution through QRP name servers, NaCl encryption" ); }
  public bool ProgressOk(){ throw new NotImplementedException( "QRP: server on port 40 and the port-53 tunnel, client resolution through QRP name servers, NaCl encryption" ); }
}
