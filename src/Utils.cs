/*
 * Hashed containers used by the server. BigSet spreads its entries over a fixed array of Set
 * buckets chosen by the low bits of the hash and keeps a running Count. Map and BigMap store
 * key/value pairs in a Set or BigSet whose equality looks only at the key, so a pair built with a
 * default value finds the stored pair for that key.
 */
using System;
using System.Collections;
using System.Collections.Generic;

sealed class BigSet<BT> : IEnumerable<BT>
{ const int Slots = 0x2000; // Must be power of 2 greater than 1 
  public int Count;
  Set<BT>[] A = new Set< BT >[Slots];
  IEqualityComparer<BT> Eq;
   
  public BigSet( IEqualityComparer<BT> _Eq ){ Eq = _Eq; }

  /// <summary>
  /// A missing bucket is created on first use; Count grows only when the bucket reports the key was
  /// not found before.
  /// </summary>
  public BT this[ BT Key ] // Lookup or Insert ( creates BT if not found, inserts, returns BT )
  { get
    { uint h = (uint)Eq.GetHashCode( Key );
      Set<BT> s = A[ h & (Slots-1) ];
      if ( s == null )
      { s = new Set< BT >( Eq );
        A[ h & (Slots-1) ] = s;
      }
      bool found;
      BT B = s.Lookup( Key, h, out found );
      if ( !found ) Count += 1;
      return B;
    }
  }


  public BT Look( BT Key ) // Lookup
  { uint h = (uint)Eq.GetHashCode( Key );
    Set<BT> s = A[ h & (Slots-1) ];
    // An unused bucket means the key is absent, so the default value is returned without creating
    // the bucket.
    if ( s == null ) return default(BT);
    return s.Look( Key, h );
  }

  public void Remove( BT Key )
  { uint h = (uint)Eq.GetHashCode( Key );
    Set<BT> s = A[ h & (Slots-1) ];
    if ( s == null ) return;
    int n = s.Count;
    s.Remove( Key );
    // Count falls by the bucket's actual shrink, so removing an absent key leaves it unchanged.
    Count -= n - s.Count;
  }

  /// <summary>
  /// Yields bucket by bucket, so order follows hash bits, not insertion order.
  /// </summary>
  public IEnumerator<BT> GetEnumerator()
  { for ( int i = 0; i < A.Length; i++ )
    { Set<BT> s = A[i];
      if ( s != null )
        foreach ( BT x in s ) yield return x;
    }
  }

  System.Collections.IEnumerator IEnumerable.GetEnumerator()
  { return GetEnumerator() ;
  }
}


sealed class Map< KT, BT >
{ public struct Pair : IEquatable<Pair>
  { public KT K;
    public BT V;
    public bool Equals( Pair x )
    { if ( K == null && x.K == null ) return true;
      if ( K == null ) return false;
      if ( x.K == null ) return false;
      return K.Equals( x.K );
    }
    public override int GetHashCode(){ return K.GetHashCode(); }
    public Pair( KT _K, BT _V ){ K = _K; V = _V; }
  }

  class PairComparer : IEqualityComparer< Pair >
  { IEqualityComparer<KT> Ec;

    public bool Equals( Pair x, Pair y )
    { if ( x.K == null && y.K == null ) return true;
      if ( x.K == null ) return false;
      if ( y.K == null ) return false;
      return Ec.Equals( x.K, y.K );
    }

    public int GetHashCode( Pair x ){ return Ec.GetHashCode( x.K ); }
    public PairComparer( IEqualityComparer<KT> _Ec ){ Ec = _Ec; }
  }

  public BT this[ KT K ] // Lookup
  { get
    { Pair p = new Pair( K, default(BT) );
      // The lookup pair carries a default value; the pair that comes back supplies the stored one.
      p = S.Look( p );
      return p.V;
    }
    set
    { S.Include( new Pair( K, value ) );
    }
  }
  public void Remove( KT K )
  { Pair p = new Pair( K, default(BT) );
    S.Remove( p );
  }
  public Set< Pair > S;
  public Map(){ S = new Set<Pair>(); }
  public Map( IEqualityComparer<KT> _Ec ){ S = new Set<Pair>( new PairComparer(_Ec) ); }
}

sealed class BigMap< KT, BT >
{ struct Pair : IEquatable<Pair>
  { public KT K;
    public BT V;
    public bool Equals( Pair x )
    { if ( K == null && x.K == null ) return true;
      if ( K == null ) return false;
      if ( x.K == null ) return false;
      return K.Equals( x.K );
    }
    public override int GetHashCode(){ return K.GetHashCode(); }
    public Pair( KT _K, BT _V ){ K = _K; V = _V; }
  }

  class PairComparer : IEqualityComparer< Pair >
  { IEqualityComparer<KT> Ec;

    public bool Equals( Pair x, Pair y )
    { if ( x.K == null && y.K == null ) return true;
      if ( x.K == null ) return false;
      if ( y.K == null ) return false;
      return Ec.Equals( x.K, y.K );
    }

    public int GetHashCode( Pair x ){ return Ec.GetHashCode( x.K ); }
    public PairComparer( IEqualityComparer<KT> _Ec ){ Ec = _Ec; }
  }

  public BT this[ KT K ] // Lookup
  { get
    { Pair p = new Pair( K, default(BT) );
      p = S.Look( p );
      return p.V;
    }
    set
    { Pair p = new Pair( K, value );
      // Removing the old pair first makes the lookup-or-insert indexer store this pair with its
      // new value rather than return the stored one.
      S.Remove( p );
      p = S[ p ];
    }
  }
  public void Remove( KT K )
  { Pair p = new Pair( K, default(BT) );
    S.Remove( p );
  }
  private BigSet< Pair > S;
  public BigMap( IEqualityComparer<KT> _Ec ){ S = new BigSet<Pair>( new PairComparer(_Ec) ); }
}
