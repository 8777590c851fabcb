/*
 * Static helpers on byte arrays. ByteComparer hands its comparison to BA so byte arrays can serve
 * as dictionary or sort keys. BA also converts between hex text, strings and bytes, joins and
 * slices arrays, lowercases ASCII letters in place and formats dotted decimal.
 */
using System.Text;
using System.Collections.Generic;

sealed class ByteComparer : IEqualityComparer<byte[]>, IComparer<byte[]>
{ public static ByteComparer Instance = new ByteComparer();
  public bool Equals( byte[] A, byte[] B ) 
  { int N = A.Length; if ( B.Length != N ) return false;
    for ( int i = 0; i < N; i ++ ) if ( A[i] != B[i] ) return false;
    return true;
  }
  public int GetHashCode( byte[] x )
  { int i = 0;
    foreach ( byte b in x ) i = ( i * 257 ) | b;
    return i;
  }
  public int Compare( byte[] a, byte[] b )
  { return BA.Compare( a, b );
  }
}

sealed class BA
{ 
  public static bool Equal( byte[] A, byte[] B ) 
  { int N = A.Length; if ( B.Length != N ) return false;
    for ( int i = 0; i < N; i ++ ) if ( A[i] != B[i] ) return false;
    return true;
  }

  public static int GetHashCode( byte[] x )
  { int i = 0;
    foreach ( byte b in x ) i = ( i * 257 ) | b;
    return i;
  }

  /// <summary>
  /// Lexicographic unsigned byte order. When one array is a prefix of the other, the shorter sorts
  /// first, e.g. {1,2} before {1,2,0}.
  /// </summary>
  public static int Compare( byte[] A, byte[] B )
  { int al = A.Length;
    if ( al > B.Length ) al = B.Length;
    for ( int i = 0; i < al; i ++ ) if ( A[i] != B[i] ) return A[i] < B[i] ? -1 : +1;
    return ( A.Length == B.Length ) ? 0 : ( A.Length < B.Length ) ? -1 : +1;
  }

  /// <summary>
  /// True when Name lies strictly between Before and After. If Before is not less than After the
  /// range wraps round, so with Before "x" and After "c" both "z" and "a" are covered.
  /// </summary>
  public static bool Covers( byte[] Before, byte[] Name, byte[] After )
  { return Compare( Before, After ) < 0 ? Compare( Before, Name ) < 0 && Compare( Name, After ) < 0 : Compare( Before, Name ) < 0 || Compare( Name, After ) < 0;
  }

  // Input : an ascii representation of a hex encoded binary string. Output : the decoded binary string.
  // e.g "#HEXADECIMAL(ABCD)" is input, and the binary string { 0xAB, 0xCD } is output.

  public static byte[] HexDecode( string prefix, string data )
  { if ( ! data.StartsWith( prefix ) ) return null;
    // A data string without the prefix has already returned null; otherwise the text after the
    // prefix is narrowed to bytes and decoded two digits at a time.
    byte[] b = ToBytes( data, prefix.Length );
    return HexDecode( b );
  }

  static string HexAlphabet = "0123456789ABCDEF";

  static byte HexDecode( byte b )
  { if ( b >= '0' && b <= '9' ) return (byte) ( b - '0' );
    if ( b >= 'a' && b <= 'f' ) return (byte) ( b + 10 - 'a' );
    if ( b >= 'A' && b <= 'F' ) return (byte) ( b + 10 - 'A' ); 
    return 0; // should not happen. Badly formed hex code.
  }

  static byte[] HexDecode( byte[] b )
  { byte[] result = new byte[ b.Length / 2 ];
    for ( int i = 0; i < result.Length; i ++ )
    { result[i] = (byte) ( HexDecode( b[i*2] ) * 16 + HexDecode( b[i * 2 + 1] ) );
    }
    return result;
  }

  public static string Hex( byte[] x )
  { char[] r = new char[ x.Length * 2 ];
    for ( int i = 0; i < x.Length; i ++ )
    { byte z = x[i];
      // High nibble first and uppercase, so 0xAB gives "AB".
      r[ i * 2 ]     = HexAlphabet[ z / 16 ];
      r[ i * 2 + 1 ] = HexAlphabet[ z % 16 ];
    }
    return new string( r );
  }

  public static byte[] ToBytes( string s, int Offset )
  { int length = s.Length - Offset;
    byte[] result = new byte[ length ];
    // Each char is cast to byte, keeping only its low eight bits.
    for ( int i = 0; i < length; i ++ ) result[i] = (byte) s[ Offset + i ];
    return result;
  }

  public static byte[] Concat( byte[] a, byte[] b )
  { int al = a.Length;
    int bl = b.Length;
    byte[] ab = new byte[ al + bl ];
    System.Buffer.BlockCopy( a, 0, ab, 0, al );
    System.Buffer.BlockCopy( b, 0, ab, al, bl );
    return ab;
  }

  public static byte[] Extract( byte[] a, int start, int length )
  { byte[] b = new byte[ length ];
    System.Buffer.BlockCopy( a, start, b, 0, length );
    return b;
  }

  public static void LowerCase( byte[] L )
  { for ( int i = 0; i < L.Length; i ++ )
    { byte b = L[ i ];
      // Only ASCII 'A' to 'Z' are shifted by 32 to lowercase; other bytes stay as they are.
      if ( b >= 65 && b <= 90 )
      { b += 32;
        L[ i ] = b;
      }
    }
  }

  public static string DotDec( byte[] a )
  { StringBuilder sb = new StringBuilder();
    for ( int i = 0; i < a.Length; i ++ )
    { if ( i > 0 ) sb.Append( '.' );
      // e.g. {1,2,3} gives "1.2.3".
      sb.Append( a[i].ToString() );
    }
    return sb.ToString();
  }
}
