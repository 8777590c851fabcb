/*
 * Authenticated denial records and their type bitmaps. NSEC and NSEC3 either parse from the wire
 * or are built from a next name and the list of types present at a node; both encode that list
 * with BitMap.Create and answer type queries with BitMap.Test. NSEC3 extends NSEC3PARAM, so its
 * wire form is the parameter fields followed by the next hash and the bitmap, and its equality
 * also checks the parameters. KeyTagAcc sums bytes in 16-bit words and folds the carry, as in the
 * DNSSEC key tag checksum.
 */
using System;
using System.Collections.Generic;

class NSEC : Single, NSECX
{
  public Domain NextName;
  public byte[] TypeBitMap; 

  public NSEC( DnsDataInput Rx )
  { NextName = Rx.ReadName();
    TypeBitMap = Rx.ReadTypeBitMap();
  }

  public NSEC( Domain _NextName, List<QT> TL )
  { NextName = _NextName;
    // These two are added to the caller's list itself, so the same list must not be reused for
    // another node.
    TL.Add( QT.NSEC );
    TL.Add( QT.RRSIG );

    TypeBitMap = BitMap.Create( TL );
    // A node whose bitmap includes SOA is the zone apex, so its NSEC is filed with apex data.
    Category = Test( QT.SOA ) ? DCAT.Apex : DCAT.Data;
    TTL = 86400;
  }

  public bool Test( QT T ){ return BitMap.Test( TypeBitMap, T ); }

  public override QT GetT{ get{ return QT.NSEC; } }

  public override void Write( DnsTx Tx )
  { Tx.PutNameU( NextName );
    Tx.PutBytes( TypeBitMap );
  }

  public override bool EqualTo( Single _D )
  { NSEC o = (NSEC)_D;
    return o.NextName == NextName && BA.Equal( o.TypeBitMap, TypeBitMap );
  }

  public override int GetHashCode()
  { return NextName.GetHashCode();
  }

  public override string Dump{ get{ return "NextName=" + NextName + " TypeBitMap=" + BitMap.ToString(TypeBitMap) + base.Dump; } }
}

class NSEC3PARAM : Single
{
  public Nsec3Hash HashAlgorithm;
  public byte Flags;
  public ushort Iterations;
  public byte[] Salt;

  public NSEC3PARAM( DnsDataInput Rx )
  { HashAlgorithm = (Nsec3Hash)Rx.Read8();
    Flags = Rx.Read8();
    Iterations = Rx.Read16();
    Salt = Rx.ReadSalt();
  }

  public NSEC3PARAM( NSEC3PARAM p )
  { HashAlgorithm = p.HashAlgorithm;
    Flags = p.Flags;
    Iterations = p.Iterations;
    Salt = p.Salt;
  }

  public override QT GetT{ get{ return QT.NSEC3PARAM; } }

  public override void Write( DnsTx Tx )
  { Tx.Put8( (byte)HashAlgorithm );
    Tx.Put8( Flags );
    Tx.Put16( Iterations );
    Tx.PutBytes( Salt, null );
  }

  public override bool EqualTo( Single _D )
  { NSEC3PARAM o = (NSEC3PARAM)_D;
    return o.HashAlgorithm == HashAlgorithm && o.Flags == Flags && o.Iterations == Iterations && BA.Equal(o.Salt,Salt);
  }

  public override string Dump{ get{ return "HashAlgorithm=" + HashAlgorithm + " Flags=" + Flags + " Iterations=" + Iterations + " Salt=" + BA.Hex(Salt) + base.Dump; } }
}

class NSEC3 : NSEC3PARAM, NSECX
{
  public byte[] Hash;
  public byte[] TypeBitMap; 

  public NSEC3( DnsDataInput Rx ) : base(Rx)
  { Hash = Rx.ReadExtHex();
    TypeBitMap = Rx.ReadTypeBitMap();
  }

  public NSEC3( NSEC3PARAM p, Domain _NextName, List<QT> TL ) : base( p )
  {
    Hash = Hashing.FromBase32( p, _NextName.L );
    bool Signed = false;
    // A null list comes from a node that holds no records of its own, only names below it, which
    // gets an empty bitmap. A node holding only NS is an unsigned delegation and gets no RRSIG
    // bit.
    if ( TL != null ) foreach ( QT t in TL ) if ( t != QT.NS ) Signed = true;
    if ( Signed ) TL.Add( QT.RRSIG ); // Signed unless an insecure delegation (RFC 5155 7.1).
    TypeBitMap = TL == null ? new byte [0] : BitMap.Create( TL );
    Category = DCAT.Data;
    TTL = 86400;
    Flags = 0;
  }

  public bool Test( QT T ){ return BitMap.Test( TypeBitMap, T ); }

  public override QT GetT{ get{ return QT.NSEC3; } }

  public override void Write( DnsTx Tx )
  { base.Write( Tx );
    Tx.PutBytes( Hash, null );
    Tx.PutBytes( TypeBitMap );
  }

  public override bool EqualTo( Single _D )
  { NSEC3 o = (NSEC3)_D;
    return base.EqualTo( _D ) && BA.Equal( o.Hash, Hash ) && BA.Equal( o.TypeBitMap, TypeBitMap );
  }

  public override int GetHashCode()
  { return Hash[0];
  }

  public override string Dump{ get{ return "Hash=" + Hashing.ToExtHexStr(Hash) + " TypeBitMap=" + BitMap.ToString(TypeBitMap) + " " + base.Dump; } }

}

struct KeyTagAcc
{
  int ac;

  /// <summary>
  /// Bytes at even offsets count as the high half of a 16-bit word and bytes at odd offsets as the
  /// low half.
  /// </summary>
  public void Add(bool odd, byte b ){ ac += odd ? b : b<<8; }

  public void Add( int u ){ Add( false, (byte)(u>>8) ); Add( true, (byte)( u & 0xFF ) ); }

  /// <summary>
  /// Folds the carry above bit 15 back in: an accumulator of 0x1FFFF gives 0xFFFF + 0x1 = 0x10000,
  /// masked to 0x0000.
  /// </summary>
  public int Value(){ return ( ac + ( ac >> 16 ) ) & 0xFFFF; }
}


sealed class BitMap
{ public static bool Test( byte[] Map, QT T )
  { if ( T == QT.ANY ) return Map.Length != 0;
    int tc = (int)T;
    int hi = tc>>8;
    int i = 0;
    while ( i < Map.Length )
    { byte h = Map[i++];
      byte n = Map[i++];
      if ( h == hi ) // found window
      { int lo = tc & 0xFF;
        // A bit past the window's stored length is absent, as trailing zero octets are never
        // stored.
        if ( lo >= n*8 ) break;
        var b = Map[ i + lo/8 ] >> (7-(lo&7));
        return (b&1) != 0;
      }
      else if ( h > hi ) break;
      i += n;
    }
    return false;
  }

  public static byte[] Create( List<QT> TL )
  { TL.Sort();
    List<byte> Map = new List<byte>();
    int i = 0;
    int pwin = -1;
    foreach( QT T in TL )
    { int tc = (int)T;
      int win = tc >> 8;
      
      if ( pwin < 0 ) pwin = win;
      else if ( pwin != win ) // finish previous window
      { int len = Map.Count - i - 2;
        Map[i] = (byte)pwin;
        Map[i+1] = (byte)len;
        pwin = win;
        i += 2 + len;
      }
 
     // Calculate bit position
     int bit = tc & 0xFF;
     int pos = i + 2 + bit/8;
     while ( pos >= Map.Count ) Map.Add(0);
     // Example: codes 1 and 15 in window 0 set bit 6 of Map[2] (0x40) and bit 0 of Map[3] (0x01);
     // the closing header then writes window 0, length 2, giving {0, 2, 0x40, 0x01}.
     Map[pos] |= (byte) ( 1<<(7-(bit&7)) );
    }
    if ( pwin >= 0 )
    { int len = Map.Count - i - 2;
      Map[i] = (byte)pwin;
      Map[i+1] = (byte)len;
    }
    return Map.ToArray();
  }

  public static string ToString( byte[] Map )
  { string s = null;
    int i = 0;
    while ( i < Map.Length )
    { byte win = Map[i++];
      byte n = Map[i++];
      for ( int oct = 0; oct<n; oct++ )
      { byte b = Map[i++];
        byte bit = 0x80;
        for ( int k=0; k<8;k++ )
        { if ( (b & bit ) != 0 )
          { QT T = (QT)( win*256 + oct*8 + k );
            s += ( s == null ? "" : " " ) + T;
          }
          bit >>= 1;
        }
      }
    }   
    return s;
  }
}
