using System.Collections;
using System.Collections.Generic;

// A set of unique elements. The indexer finds an element equal to the key,
// or inserts the key itself and returns it. Enumeration works on a snapshot,
// so elements may be removed (or added) inside a foreach.

sealed class Set<T> : IEnumerable<T>
{ Dictionary<T,T> D;

  public Set(){ D = new Dictionary<T,T>(); }
  public Set( IEqualityComparer<T> Eq ){ D = new Dictionary<T,T>( Eq ); }

  public int Count { get { return D.Count; } }

  public T this[ T Key ] // Lookup or Insert
  { get { bool found; return Lookup( Key, 0, out found ); }
  }

  public T Lookup( T Key, uint Hash, out bool found )
  { T x;
    found = D.TryGetValue( Key, out x );
    if ( found ) return x;
    D.Add( Key, Key );
    return Key;
  }

  public T Look( T Key ) // Lookup only
  { T x;
    return D.TryGetValue( Key, out x ) ? x : default(T);
  }

  public T Look( T Key, uint Hash ){ return Look( Key ); }

  // Returns true if an equal element was already present; the stored element is replaced by Key.
  public bool Include( T Key )
  { bool found = D.ContainsKey( Key );
    if ( found ) D.Remove( Key );
    D.Add( Key, Key );
    return found;
  }

  public void Remove( T Key ){ D.Remove( Key ); }

  public IEnumerator<T> GetEnumerator()
  { T[] A = new T[ D.Count ];
    D.Values.CopyTo( A, 0 );
    foreach ( T x in A ) yield return x;
  }

  IEnumerator IEnumerable.GetEnumerator(){ return GetEnumerator(); }
}
