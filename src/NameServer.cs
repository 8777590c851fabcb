/*
 * Holds a name server's bailiwick, name and address, and resolves the address on demand for a
 * MergeRequest. The first call starts an InternalRequest and returns null; a later call reads its
 * answer and records the address. It switches to QRP when a QRP record is cached for the name.
 */
using System;

using GdnsLib;

class NameServer
{ public readonly Domain Bailiwick;
  public readonly Domain Name;
  public Single D;
  public byte[] IP;
  public Int64 Scope;
  InternalRequest Ir;
  
  public QRP QRPdata;
  public byte[] PublicKey;
  public readonly int TTL;
  TP SavedProtocol;
  
  public NameServer( Domain _Bailiwick, Domain _Name, int _TTL )
  { Bailiwick = _Bailiwick; Name = _Name;
    TTL = _TTL;
  }

  public TP Protocol
  { get { if ( SavedProtocol != 0 ) return SavedProtocol; return TP.UDP; }
    set { SavedProtocol = value; }
  }

  public virtual byte[] Resolve( MergeRequest Mr )
  { if ( IP == null )
    { if ( Ir == null )
      { Ir = new InternalRequest( Cache.Any_Address, Name, Mr );
        Ir.Go( RC.Ok );
        return null; 
      }
      // On failure Ir is kept and IP stays null, so each later call reports ServerFail again.
      if ( Ir.Rcode != RC.Ok ) 
      { Mr.Go( RC.ServerFail );
      } else if ( Ir.Answer == null )
      { Mr.Go( RC.ServerFail );
      } else
      { D = Ir.Answer;
        QRPdata = (QRP) Name.Pick( QT.QRP, DCAT.All );
        if ( QRPdata != null )
        { SavedProtocol = TP.QRP;
          if ( QRPdata.Alg == Algorithm.NACL ) PublicKey = QRPdata.Key;
        }
        IP = D.Bytes;
        if ( D is AAAA ) Scope = ( (AAAA) D ).Scope;
        Ir = null;
      }
    } return IP;
  }
}

sealed class RootNameServer : NameServer
{ byte[][] IP_List;
  public RootNameServer( byte[][] _IP_List ) : base( Domain.Root, null, 3456000 )
  { IP_List = _IP_List;
  }

  public override byte[] Resolve( MergeRequest Mr )
  { if ( IP == null )
    { IP = IP_List[ Random.Number( IP_List.Length ) ];
    } return IP;
  }
}
