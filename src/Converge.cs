using System;
using System.Collections;
using System.Collections.Generic;

// The bookkeeping of MergeRequest.Converge: which responses agree on which RRsets.

namespace GdnsLib
{
  sealed class Response : IEnumerable<LocalRRset>
  { public RC Rcode;
    public Domain ReferTo;
    public int Unchecked;
    public int UncheckedOptional;
    public Response( MergeRequest Mr ){ throw new NotImplementedException( "Recursive resolution: Cache.Recurse, converging responses, caching" ); }
    public IEnumerator<LocalRRset> GetEnumerator(){ throw new NotImplementedException( "Recursive resolution: Cache.Recurse, converging responses, caching" ); }
    IEnumerator IEnumerable.GetEnumerator(){ return GetEnumerator(); }
  }

  sealed class LocalRRset : IEnumerable<RR>
  { public RRset S;
    public int Count;
    public int Unchecked;
    public static LocalRRset New( RRset S, Response R ){ throw new NotImplementedException( "Recursive resolution: Cache.Recurse, converging responses, caching" ); }
    public void Add( RR r ){ throw new NotImplementedException( "Recursive resolution: Cache.Recurse, converging responses, caching" ); }
    public IEnumerator<RR> GetEnumerator(){ throw new NotImplementedException( "Recursive resolution: Cache.Recurse, converging responses, caching" ); }
    IEnumerator IEnumerable.GetEnumerator(){ return GetEnumerator(); }
  }

  sealed class RRset
  { public CI_Set Check;
    public int Marked;
    public bool Optional;
    public Domain Name;
    public QT T;
    public static RRset New( QT T, Domain Owner, byte Section, bool Check, Set<RRset> Sets ){ throw new NotImplementedException( "Recursive resolution: Cache.Recurse, converging responses, caching" ); }
    public void Init( int ZeroBits ){ throw new NotImplementedException( "Recursive resolution: Cache.Recurse, converging responses, caching" ); }
  }

  sealed class RR
  { public int DupCheck;
    public Single D;
    public static RR New( RRset S, Single D, Set<RR> RRs ){ throw new NotImplementedException( "Recursive resolution: Cache.Recurse, converging responses, caching" ); }
    public void AddConfidence( int Entropy, Response R, LocalRRset L, bool Check ){ throw new NotImplementedException( "Recursive resolution: Cache.Recurse, converging responses, caching" ); }
  }

  sealed class CI_Set
  { public void AddConfidence( int Value, int Entropy, Response R, LocalRRset L, bool Optional ){ throw new NotImplementedException( "Recursive resolution: Cache.Recurse, converging responses, caching" ); }
  }
}
