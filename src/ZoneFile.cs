/*
 * Turns master-file text into DnsRecords. NextEntry gathers the tokens of one entry, joining lines
 * inside parentheses, dropping comments and quote marks but keeping backslash escapes. Read
 * handles $ORIGIN and $TTL, takes the owner, TTL, class and type, then passes the ZoneFile itself
 * to Single.New, whose field reads consume tokens through Ix. RFC 3597 \# data is instead passed
 * in a DnsRx. Any failure is rethrown as a FormatException naming the entry's first line.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;

// Reads zone files (master file text form, RFC 1035 section 5).

sealed class ZoneFile : DnsDataInput
{ TextReader Input;
  Domain Origin;
  List<string> Tok = new List<string>();  // The tokens of one entry: quotes removed, escapes kept.
  int Ix;                                 // The next token.
  /// <summary>
  /// Line counts the newlines read so far; EntryLine is the line of the entry's first token, used
  /// in error messages.
  /// </summary>
  int Line = 1, EntryLine;

  ZoneFile( TextReader _Input, Domain _Origin ){ Input = _Input; Origin = _Origin; }

  public static List<DnsRecord> Read( TextReader Input, Domain Origin )
  { ZoneFile Z = new ZoneFile( Input, Origin );
    List<DnsRecord> Result = new List<DnsRecord>();
    Domain Owner = Origin;
    // DefaultTTL stays -1 until a $TTL is read; until then a record without a TTL takes the last
    // explicit one, starting from 0.
    int DefaultTTL = -1, LastTTL = 0;
    bool Indented;
    while ( Z.NextEntry( out Indented ) )
    { try
      { string First = Z.Tok[0];
        // Directives are recognized only when unindented; the $ORIGIN name is itself read relative
        // to the current origin.
        if ( !Indented && First == "$ORIGIN" ) { Z.Origin = ParseName( Z.Tok[1], Z.Origin ); continue; }
        if ( !Indented && First == "$TTL" ) { DefaultTTL = (int)uint.Parse( Z.Tok[1] ); continue; }
        Z.Ix = 0;
        // An indented entry keeps the previous owner, which starts as the origin.
        if ( !Indented ) Owner = Z.ReadName();
        int TTL = DefaultTTL >= 0 ? DefaultTTL : LastTTL;
        QT T = QT.Null;
        while ( T == QT.Null )   // Optional TTL and class, in either order, then the type.
        { string s = Z.Next();
          // A token beginning with a digit is a TTL and also becomes LastTTL; IN is skipped in any
          // case, and any other token is the type, which ends the loop. If the tokens run out
          // first, Next throws.
          if ( char.IsDigit( s[0] ) ) TTL = LastTTL = (int)uint.Parse( s );
          else if ( string.Compare( s, "IN", true ) != 0 ) T = ParseType( s );
        }
        Single S;
        if ( Z.Ix < Z.Tok.Count && Z.Tok[ Z.Ix ] == @"\#" )   // RFC 3597: \# LENGTH HEX
        { Z.Ix++;
          int Len = int.Parse( Z.Next() );
          byte[] D = Z.ReadHex();
          if ( D.Length != Len ) throw new FormatException( @"\# length " + Len + " but " + D.Length + " bytes" );
          // The data is laid out with its 2 byte length in front and Ix at that length, e.g. Len 4
          // gives 00 04 and then the 4 bytes.
          DnsRx Rx = new DnsRx( Len + 2 );
          Rx.Buffer[0] = (byte)( Len >> 8 );
          Rx.Buffer[1] = (byte)Len;
          System.Buffer.BlockCopy( D, 0, Rx.Buffer, 2, Len );
          Rx.N = Len + 2;
          Rx.Ix = 0;
          Rx.RRDataStart();
          S = Single.New( T, Rx );
          Rx.RRDataCheck();
        }
        else
        { Z.RRDataStart();
          // Single.New reads the fields through this class's overrides; RRDataCheck then refuses
          // leftover tokens.
          S = Single.New( T, Z );
          Z.RRDataCheck();
        }
        S.SetTTL( TTL );
        Result.Add( new DnsRecord( Owner, S ) );
      }
      catch ( Exception e ) { throw new FormatException( "Zone file line " + Z.EntryLine + ": " + e.Message, e ); }
    }
    return Result;
  }

  // Gather the tokens of the next entry (one line, or more within parentheses).
  // Indented tells that the entry starts with white space: the owner is the previous one.
  bool NextEntry( out bool Indented )
  { Tok.Clear();
    Indented = false;
    bool AtStart = true;
    int Depth = 0;
    while ( true )
    { int c = Input.Read();
      // At end of input a last entry without a final newline is still returned.
      if ( c < 0 ) return Tok.Count > 0;
      if ( c == '\n' )
      { Line++;
        // A newline inside parentheses does not end the entry.
        if ( Tok.Count > 0 && Depth == 0 ) return true;
        // A blank or comment-only line resets, so indentation is judged at the start of the next
        // line.
        if ( Tok.Count == 0 ) { AtStart = true; Indented = false; }
        continue;
      }
      bool First = AtStart;
      AtStart = false;
      // Only white space as the very first character, before any token, marks indentation; \r is
      // treated as white space so CRLF files read alike.
      if ( c == ' ' || c == '\t' || c == '\r' ) { if ( First && Tok.Count == 0 ) Indented = true; continue; }
      // The comment is skipped up to the newline but not through it, so the newline is still
      // counted and can end the entry.
      if ( c == ';' ) { while ( Input.Peek() >= 0 && Input.Peek() != '\n' ) Input.Read(); continue; }
      if ( c == '(' ) { Depth++; continue; }
      if ( c == ')' ) { Depth--; continue; }
      if ( Tok.Count == 0 ) EntryLine = Line;
      StringBuilder sb = new StringBuilder();
      // A quoted token may span lines; an escaped character is kept with its backslash, so \" does
      // not end the token.
      if ( c == '"' )
      { while ( ( c = Input.Read() ) >= 0 && c != '"' )
        { if ( c == '\n' ) Line++;
          sb.Append( (char)c );
          if ( c == '\\' && Input.Peek() >= 0 ) sb.Append( (char)Input.Read() );
        }
      }
      else
      { while ( true )
        { sb.Append( (char)c );
          if ( c == '\\' && Input.Peek() >= 0 ) sb.Append( (char)Input.Read() );
          c = Input.Peek();
          // The delimiter is only peeked, so the main loop still sees a following ;, ( or ).
          if ( c < 0 || " \t\r\n;()\"".IndexOf( (char)c ) >= 0 ) break;
          Input.Read();
        }
      }
      Tok.Add( sb.ToString() );
    }
  }

  string Next()
  { if ( Ix >= Tok.Count ) throw new FormatException( "Missing data" );
    return Tok[ Ix++ ];
  }

  /// <summary>
  /// Tokens are joined with nothing between them, so base64 or hex split by spaces or across lines
  /// reads as one string.
  /// </summary>
  string Rest()
  { StringBuilder sb = new StringBuilder();
    while ( Ix < Tok.Count ) sb.Append( Tok[ Ix++ ] );
    return sb.ToString();
  }

  // Text with \X and \DDD escapes to bytes.
  static byte[] Unescape( string s )
  { List<byte> B = new List<byte>();
    for ( int i = 0; i < s.Length; i++ )
    { char c = s[i];
      if ( c == '\\' && i + 1 < s.Length )
      { c = s[ ++i ];
        // \DDD takes three decimal digits as one byte, e.g. \046 gives 46; any other \X gives X
        // itself.
        if ( char.IsDigit( c ) && i + 2 < s.Length ) { B.Add( (byte)int.Parse( s.Substring( i, 3 ) ) ); i += 2; continue; }
      }
      // Characters beyond ASCII are stored as their UTF-8 bytes.
      if ( c < 128 ) B.Add( (byte)c ); else B.AddRange( Encoding.UTF8.GetBytes( new char[]{ c } ) );
    }
    return B.ToArray();
  }

  public static Domain ParseName( string s ){ return ParseName( s, Domain.Root ); }

  // A name relative to Origin unless it ends with a dot; @ is Origin.
  static Domain ParseName( string s, Domain Origin )
  { if ( s == "@" ) return Origin;
    if ( s == "<root>." ) return Domain.Root;   // As Loader.SaveToFile writes the root.
    List<string> Labels = new List<string>();
    int Start = 0;
    // The character after a backslash is skipped, so an escaped dot does not split a label.
    for ( int i = 0; i < s.Length; i++ )
    { if ( s[i] == '\\' ) i++;
      else if ( s[i] == '.' ) { Labels.Add( s.Substring( Start, i - Start ) ); Start = i + 1; }
    }
    Domain D = Origin;
    if ( Start < s.Length ) Labels.Add( s.Substring( Start ) ); else D = Domain.Root;
    for ( int i = Labels.Count - 1; i >= 0; i-- )
    { if ( Labels[i].Length == 0 ) continue;
      byte[] L = Unescape( Labels[i] );
      // Labels are lowercased.
      BA.LowerCase( L );
      D = Domain.New( L, D );
    }
    return D;
  }

  static QT ParseType( string s )
  { QT T;
    // RFC 3597 generic form, e.g. TYPE99 gives type 99.
    if ( s.Length > 4 && s.StartsWith( "TYPE", StringComparison.OrdinalIgnoreCase ) && char.IsDigit( s[4] ) )
      return (QT)ushort.Parse( s.Substring( 4 ) );
    // Requiring a leading letter keeps plain numbers from being accepted by Enum.TryParse as type
    // values.
    if ( char.IsLetter( s[0] ) && Enum.TryParse( s, true, out T ) ) return T;
    throw new FormatException( "Unknown type " + s );
  }

  static byte[] FromHex( string s )
  { if ( s.Length % 2 != 0 ) throw new FormatException( "Odd hex " + s );
    return BA.HexDecode( "", s );
  }

  // Base32 with the extended hex alphabet (RFC 4648), either case.
  static byte[] FromBase32Hex( string s )
  { List<byte> B = new List<byte>();
    int Acc = 0, Bits = 0;
    foreach ( char ch in s )
    { if ( ch == '=' ) break;
      int c = char.ToLower( ch );
      c = c <= '9' ? c - '0' : c - 'a' + 10;
      if ( c < 0 || c > 31 ) throw new FormatException( "Bad base32hex " + s );
      // At most 12 bits are ever pending before a byte is taken, so 13 bits of Acc suffice: two
      // characters give 10 bits, one byte goes out and 2 bits remain.
      Acc = ( Acc << 5 | c ) & 0x1FFF;
      Bits += 5;
      if ( Bits >= 8 ) { Bits -= 8; B.Add( (byte)( Acc >> Bits ) ); }
    }
    return B.ToArray();
  }

  public override void RRDataStart(){ }
  public override bool RRDataMore(){ return Ix < Tok.Count; }
  public override void RRDataCheck(){ if ( Ix != Tok.Count ) throw new FormatException( "Extra data " + Tok[ Ix ] ); }

  public override byte Read8(){ return byte.Parse( Next() ); }
  public override ushort Read16(){ return ushort.Parse( Next() ); }
  public override int Read32(){ return (int)uint.Parse( Next() ); }
  public override ulong Read64(){ return ulong.Parse( Next() ); }
  public override UInt32 ReadTime(){ return (uint)DateConv.Parse( Next() ); }
  public override Domain ReadName(){ return ParseName( Next(), Origin ); }
  public override int Pos(){ return Ix; }

  public override UInt32 ReadIpAddress()
  { string[] P = Next().Split( '.' );
    if ( P.Length != 4 ) throw new FormatException( "Bad IPv4 address" );
    uint x = 0;
    foreach ( string p in P ) x = x << 8 | byte.Parse( p );
    return x;
  }

  public override byte[] ReadAAAA( out long Scope )
  { IPAddress A = IPAddress.Parse( Next() );
    if ( A.AddressFamily != AddressFamily.InterNetworkV6 ) throw new FormatException( "Bad IPv6 address" );
    Scope = 0;
    return A.GetAddressBytes();
  }

  public override byte[] ReadString(){ return Unescape( Next() ); }
  public override byte[] ReadBase64(){ return Convert.FromBase64String( Rest() ); }
  public override byte[] ReadBase32DC(){ return FromBase32Hex( Rest() ); }
  public override byte[] ReadExtHex(){ return FromBase32Hex( Next() ); }
  public override byte[] ReadHex(){ return FromHex( Rest() ); }
  public override byte[] ReadBytes(){ return ReadHex(); }
  public override byte[] ReadTestData(){ return ReadHex(); }

  public override byte[] ReadBytes( int N )
  { string s = "";
    while ( s.Length < 2 * N ) s += Next();
    if ( s.Length != 2 * N ) throw new FormatException( "Expected " + N + " bytes of hex" );
    return FromHex( s );
  }

  public override byte[] ReadSalt()
  { string s = Next();
    // A single "-" stands for an empty salt.
    return s == "-" ? new byte[0] : FromHex( s );
  }

  public override QT ReadType(){ return ParseType( Next() ); }

  public override byte[] ReadTypeBitMap()
  { List<QT> TL = new List<QT>();
    while ( Ix < Tok.Count ) TL.Add( ParseType( Next() ) );
    return BitMap.Create( TL );
  }

  public override Algorithm ReadAlgorithm()
  { string s = Next();
    // Either the algorithm number or its name, in any case.
    return char.IsDigit( s[0] ) ? (Algorithm)byte.Parse( s ) : (Algorithm)Enum.Parse( typeof(Algorithm), s, true );
  }

  public override byte[] ReadDigest( Algorithm Alg, out DigestType DT )
  { DT = (DigestType)Read8();
    return ReadHex();
  }
}
