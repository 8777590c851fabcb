using System;
using System.Collections.Generic;

// Finds probable primes for RSA keys: a sieve over a window of candidates by the small primes,
// then Fermat tests ( Montgomery exponentiation ) on the candidates the sieve leaves.
class PrimeFactory
{ const int Limit = 1 << 20;  // Sieve by the primes below this.
  const int Window = 4096;    // Candidates sieved at a time.
  static int[] SmallPrimes;
  static int[] Bases = { 2, 3 };

  public PrimeFactory()
  { if ( SmallPrimes != null ) return;
    bool[] Composite = new bool[ Limit ];
    List<int> P = new List<int>();
    for ( int i = 2; i < Limit; i++ ) if ( !Composite[i] )
    { P.Add( i );
      for ( long j = (long)i * i; j < Limit; j += i ) Composite[j] = true;
    }
    SmallPrimes = P.ToArray();
  }

  // The first probable prime >= start ( start > 0 ).
  public vlong find_prime( vlong start )
  { while ( true )
    { byte[] B = (byte[])start;
      bool Small = start.Bits() <= 26; // Below Limit squared the sieve alone decides.
      int Low = Small ? (int)start : 0;
      bool[] Composite = new bool[ Window ];
      foreach ( int p in SmallPrimes )
      { int r = 0;
        foreach ( byte b in B ) r = ( r * 256 + b ) % p;
        for ( int i = ( p - r ) % p; i < Window; i += p )
          if ( !Small || Low + i != p ) Composite[i] = true;
      }
      for ( int i = 0; i < Window; i++ )
      { if ( Composite[i] ) continue;
        if ( Small )
        { if ( Low + i >= 2 ) return Low + i;
          continue;
        }
        vlong c = start + i;
        if ( Probable( c ) ) return c;
      }
      start = start + Window;
    }
  }

  // Fermat tests: b^(c-1) = 1 mod c for a few bases b.
  static bool Probable( vlong c )
  { Montgomery M = new Montgomery( c );
    vlong e = c - 1;
    foreach ( int b in Bases )
      if ( M.Exp( b, e ) != 1 ) return false;
    return true;
  }
}
