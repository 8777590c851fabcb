using System;

sealed class DateConv
{ 
  // This code converts from canonical 14-digit decimal format YYYYMMDDHHMMSS
  // to an unsigned long which is seconds since 1970-01-01.
  // Any other size of decimal number is returned unchanged.

  public static UInt64 Parse( string s )
  { UInt64 r = UInt64.Parse( s );
    // Only a 14-character string is split into date fields. Example: "19700101000100" gives 60.
    if ( s.Length == 14 )
    { int s1 = (int) ( r % 100UL ); r /= 100UL;
      int mi = (int) ( r % 100UL ); r /= 100UL;
      int h = (int) ( r % 100UL ); r /= 100UL;
      int d = (int) ( r % 100UL ); r /= 100UL;
      int m = (int) ( r % 100UL ); r /= 100UL;
      int y = (int) r;
      DateTime t1 = new DateTime( y, m, d, h, mi, s1 );
      DateTime t2 = new DateTime( 1970, 1, 1 );
      // There are 10,000,000 ticks per second. Format reverses this, so 60 gives "19700101000100".
      r = (UInt64) ( ( t1 - t2 ).Ticks/10000000L );
    }
    return r;
  }

  public static string Format( UInt64 V )
  { DateTime t = new DateTime( 1970, 1, 1 );
    return t.AddTicks( (Int64) V * 10000000L ).ToString( "yyyyMMddHHmmss" );
  }
}
