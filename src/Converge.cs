using System;
using System.Collections;
using System.Collections.Generic;

// The bookkeeping of MergeRequest.Converge: which responses agree on which RRsets.
// Every response votes for values (its Rcode, the size of each RRset, each RR) with its entropy.
// A value is confirmed once the entropy of the responses giving it reaches Cache.RequiredBits;
// until then each response that gave it counts it as Unchecked.

namespace GdnsLib
{
  sealed class Response : IEnumerable<LocalRRset>
  { public RC Rcode;
    public Domain ReferTo;
    public int Unchecked;         // Values held by this response that are not yet confirmed.
    public int UncheckedOptional; // Those of them that are Optional.
    internal readonly List<LocalRRset> Sets = new List<LocalRRset>();
    public Response( MergeRequest Mr ){ }
    public IEnumerator<LocalRRset> GetEnumerator(){ return Sets.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator(){ return GetEnumerator(); }
  }

  // One response's view of an RRset.
  sealed class LocalRRset : IEnumerable<RR>
  { public RRset S;
    public int Count;
    public int Unchecked;
    readonly List<RR> RRs = new List<RR>();

    public static LocalRRset New( RRset S, Response R )
    { foreach ( LocalRRset x in R.Sets ) if ( x.S == S ) return x;
      LocalRRset L = new LocalRRset();
      L.S = S;
      R.Sets.Add( L );
      return L;
    }

    public void Add( RR r ){ RRs.Add( r ); Count++; }
    public IEnumerator<RR> GetEnumerator(){ return RRs.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator(){ return GetEnumerator(); }
  }

  sealed class RRset : IEquatable<RRset>
  { public CI_Set Check; // Values are RRset sizes.
    public int Marked;
    public bool Optional;
    public Domain Name;
    public QT T;
    byte Section;
    bool Initialised;

    public static RRset New( QT T, Domain Owner, byte Section, bool Check, Set<RRset> Sets )
    { RRset X = new RRset();
      X.T = T; X.Name = Owner; X.Section = Section; X.Optional = !Check;
      // Sets[X] gives the stored equal RRset or stores X itself; only a newly stored one gets a
      // fresh Check, so later responses vote into the same CI_Set.
      RRset S = Sets[ X ];
      if ( S == X ) S.Check = new CI_Set();
      return S;
    }

    public void Init( int ZeroBits ) // Responses before the first that carried this RRset said it was empty.
    { if ( Initialised ) return;
      Initialised = true;
      // This vote carries no response, so it adds entropy without counting anything as Unchecked.
      if ( ZeroBits > 0 ) Check.AddConfidence( 0, ZeroBits, null, null, Optional );
    }

    public bool Equals( RRset x )
    { return x.Name == Name && x.T == T && x.Section == Section; }

    public override int GetHashCode(){ return Name.GetHashCode() + (int)T + Section; }
  }

  sealed class RR : IEquatable<RR>
  { public int DupCheck; // Number of the response that last processed this RR.
    public Single D;
    RRset S;
    CI_Set Present;

    public static RR New( RRset S, Single D, Set<RR> RRs )
    { RR X = new RR();
      X.S = S; X.D = D;
      RR r = RRs[ X ];
      // Same pattern as RRset.New: one Present per distinct RR across all responses.
      if ( r == X ) r.Present = new CI_Set();
      return r;
    }

    public void AddConfidence( int Entropy, Response R, LocalRRset L, bool Check )
    { Present.AddConfidence( 1, Entropy, R, L, !Check ); }

    public bool Equals( RR x )
    { return x.S == S && D.EqualTo( x.D ); }

    /// <summary>
    /// All RRs of one RRset share a hash; Equals tells them apart by their data.
    /// </summary>
    public override int GetHashCode(){ return S.GetHashCode(); }
  }

  // The competing values of one thing (an Rcode, an RRset size, an RR's presence) and the entropy behind each.
  sealed class CI_Set
  { sealed class Vote { public Response R; public LocalRRset L; public bool Optional; }
    sealed class Value
    { public int V;
      public int Entropy;
      public List<Vote> Waiting = new List<Vote>(); // Null once confirmed.
    }

    readonly List<Value> Values = new List<Value>();

    public void AddConfidence( int V, int Entropy, Response R, LocalRRset L, bool Optional )
    { Value X = null;
      foreach ( Value x in Values ) if ( x.V == V ) X = x;
      if ( X == null ) { X = new Value(); X.V = V; Values.Add( X ); }
      // Entropy keeps adding up after confirmation; only the vote bookkeeping stops.
      X.Entropy += Entropy;
      if ( X.Waiting == null ) return; // Already confirmed.
      if ( R != null )
      { Vote W = new Vote();
        W.R = R; W.L = L; W.Optional = Optional;
        X.Waiting.Add( W );
        R.Unchecked++;
        if ( Optional ) R.UncheckedOptional++;
        if ( L != null ) L.Unchecked++;
      }
      // With RequiredBits 50, votes of 30 and 30 bits confirm on the second (60), and both voters
      // lose one Unchecked.
      if ( X.Entropy < Cache.RequiredBits ) return;
      foreach ( Vote w in X.Waiting )
      { w.R.Unchecked--;
        if ( w.Optional ) w.R.UncheckedOptional--;
        if ( w.L != null ) w.L.Unchecked--;
      }
      X.Waiting = null;
    }
  }
}
