/// <summary>
/// Counts Add calls per Cache.Clock tick in a ten-slot ring, with Rate as the total over recent
/// ticks. It sets Cache.RequiredBits to 50 plus twice Rate's bit length.
/// </summary>
struct Sampler
{ const int N = 10;
  int[] A;
  int Ix;
  int OldClock;
  public int Rate;

  public Sampler( int Dummy )
  { A = new int[ N ]; Ix = 0; OldClock = 0; Rate = 0;
  }

  public void Add()
  { int d = Cache.Clock - OldClock;
    if ( d > N ) d = N;
    while ( d-- > 0 )
    { Ix += 1; if ( Ix == N ) Ix = 0; Rate -= A[Ix]; A[Ix] = 0;
    }
    OldClock = Cache.Clock;
    A[Ix] += 1;
    Rate += 1;
    int RB = 50 + 2 * Log2( Rate );
    Cache.RequiredBits = RB;
  }

  static int Log2( int N )
  { int R = 0;
    while ( N > 0 ) { R += 1; N /= 2; }
    return R;
  }
}
