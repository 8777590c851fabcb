/*
 * Reads a received DNS message from Buffer, whose first N bytes are valid, advancing Ix as it
 * goes. The Header reads the ID; Parse2 then takes the flags word, the questions and the three
 * record sections, building each record through Single.New with the DnsDataInput reads here.
 * RRDataStart marks where each record's data ends, so ReadBytes() and RRDataMore know where to
 * stop, and RRDataCheck throws when the data ends anywhere else. A read past N throws rather than
 * returning short data.
 */
using System;
using System.Collections;
using System.Collections.Generic;

// A received packet: the wire form reader and parser.

sealed class DnsRx : DnsDataInput
{ public byte[] Buffer;
  public int N;        // Bytes received.
  public int Ix;       // Read position.
  public Header H;
  public FLAGBITS F;
  public OPT Opt;
  public List<DnsRecord>[] Section = { new List<DnsRecord>(), new List<DnsRecord>(), new List<DnsRecord>() };
  public List<DnsRecord> Questions = new List<DnsRecord>();

  int Base;            // Where the message (its ID) starts: compression pointers count from here.
  int RREnd;           // End of the current record data.

  public DnsRx( int size ){ Buffer = new byte[ size ]; }

  // Parse the message from the flags word on (the ID belongs to the Header).
  public void Parse2()
  { Base = Ix - 2;
    // Base is two bytes back, where the ID begins, so compression offsets are taken from there
    // even when bytes precede the message.
    int w = Read16();
    F = new FLAGBITS();
    // E.g. the word 0x8180 gives QR and RD with Rcode 0; the 0x80 bit and the opcode bits are not
    // kept.
    F.QR = ( w & 0x8000 ) != 0;
    F.AA = ( w & 0x400 ) != 0;
    F.TC = ( w & 0x200 ) != 0;
    F.RD = ( w & 0x100 ) != 0;
    F.AD = ( w & 0x20 ) != 0;
    F.CD = ( w & 0x10 ) != 0;
    F.Rcode = (RC)( w & 15 );
    int QD = Read16();
    int[] Count = { Read16(), Read16(), Read16() };
    Questions = new List<DnsRecord>();
    for ( int i = 0; i < QD; i++ )
    { BitArray Case;
      Domain Name = ReadName( out Case );
      QT T = (QT)Read16();
      Read16(); // Class
      // Questions carry no data and a null Single.
      Questions.Add( new DnsRecord( Name, T, (int)QC.IN, null, Case ) );
    }
    for ( int s = 0; s < 3; s++ )
    { Section[s] = new List<DnsRecord>();
      for ( int i = 0; i < Count[s]; i++ ) ReadRecord( Section[s] );
    }
  }

  void ReadRecord( List<DnsRecord> L )
  { Domain Name = ReadName();
    QT T = (QT)Read16();
    if ( T == QT.OPT )
    { Opt = new OPT( this );
      F.DO = Opt.DO;
      return;
    }
    Read16(); // Class
    int TTL = Read32();
    // Read32 is signed, so a TTL with the top bit set comes out negative and is taken as 0.
    if ( TTL < 0 ) TTL = 0;
    RRDataStart();
    Single S = Single.New( T, this );
    RRDataCheck();
    S.SetTTL( TTL );
    S.Category = DCAT.PW;
    L.Add( new DnsRecord( Name, T, (int)QC.IN, S ) );
  }

  void Need( int n ){ if ( Ix + n > N ) throw new IndexOutOfRangeException( "Short packet" ); }

  /// <summary>
  /// RREnd is set before Need, which then makes sure all n data bytes lie within the packet.
  /// </summary>
  public override void RRDataStart(){ int n = Read16(); RREnd = Ix + n; Need( n ); }
  public override bool RRDataMore(){ return Ix < RREnd; }
  public override void RRDataCheck(){ if ( Ix != RREnd ) throw new FormatException( "Bad record length" ); }

  public override byte Read8(){ Need( 1 ); return Buffer[ Ix++ ]; }
  /// <summary>
  /// Network byte order: bytes 0x01 0x02 give 258.
  /// </summary>
  public override ushort Read16(){ Need( 2 ); Ix += 2; return (ushort)( Buffer[Ix-2] << 8 | Buffer[Ix-1] ); }
  public int Read24(){ int x = Read8(); return x << 16 | Read16(); }
  public override int Read32(){ int x = Read16(); return x << 16 | Read16(); }
  /// <summary>
  /// The uint casts keep the low word's sign bit out of the high half.
  /// </summary>
  public override ulong Read64(){ ulong x = (uint)Read32(); return x << 32 | (uint)Read32(); }
  public override uint ReadTime(){ return (uint)Read32(); }
  public override uint ReadIpAddress(){ return (uint)Read32(); }
  public override int Pos(){ return Ix; }

  public override byte[] ReadBytes( int n )
  { Need( n );
    byte[] b = new byte[ n ];
    System.Buffer.BlockCopy( Buffer, Ix, b, 0, n );
    Ix += n;
    return b;
  }

  public override byte[] ReadBytes(){ return ReadBytes( RREnd - Ix ); }     // The rest of the record data.
  public override byte[] ReadString(){ return ReadBytes( Read8() ); }
  public override byte[] ReadSalt(){ return ReadBytes( Read8() ); }
  public override byte[] ReadExtHex(){ return ReadBytes( Read8() ); }
  public override byte[] ReadBase64(){ return ReadBytes(); }
  public override byte[] ReadBase32DC(){ return ReadBytes(); }
  public override byte[] ReadHex(){ return ReadBytes(); }
  public override byte[] ReadTypeBitMap(){ return ReadBytes(); }
  public override byte[] ReadTestData(){ return ReadBytes(); }
  public override QT ReadType(){ return (QT)Read16(); }
  public override Algorithm ReadAlgorithm(){ return (Algorithm)Read8(); }
  public override byte[] ReadAAAA( out long Scope ){ Scope = 0; return ReadBytes( 16 ); }

  public override byte[] ReadDigest( Algorithm Alg, out DigestType DT )
  { DT = (DigestType)Read8();
    return ReadBytes();
  }

  public override Domain ReadName(){ BitArray Case; return ReadName( out Case ); }

  // Read a (possibly compressed) name; Case gets one bit for each letter, set for upper case.
  public Domain ReadName( out BitArray Case )
  { List<byte[]> Labels = new List<byte[]>();
    List<bool> Bits = new List<bool>();
    int p = Ix, Jumps = 0;
    bool Jumped = false;
    while ( true )
    { if ( p >= N ) throw new IndexOutOfRangeException( "Short name" );
      int len = Buffer[ p++ ];
      if ( len == 0 ) break;
      if ( len >= 0xC0 )
      { if ( p >= N || ++Jumps > 64 ) throw new FormatException( "Bad compression" );
        int Target = Base + ( ( len & 0x3F ) << 8 | Buffer[ p++ ] );
        if ( !Jumped ) Ix = p;
        Jumped = true;
        p = Target;
        continue;
      }
      if ( p + len > N ) throw new IndexOutOfRangeException( "Short label" );
      byte[] L = new byte[ len ];
      for ( int i = 0; i < len; i++ )
      { byte b = Buffer[ p + i ];
        // Letters are folded to lower case so names compare alike; only letters add a bit,
        // matching the letters DnsTx.PutName takes bits for when it writes the case back.
        bool Upper = b >= 'A' && b <= 'Z';
        if ( Upper || b >= 'a' && b <= 'z' ) Bits.Add( Upper );
        L[i] = Upper ? (byte)( b + 32 ) : b;
      }
      Labels.Add( L );
      p += len;
    }
    if ( !Jumped ) Ix = p;
    Domain D = Domain.Root;
    // Labels are read leftmost first, so the name is built from the root outward.
    for ( int i = Labels.Count - 1; i >= 0; i-- ) D = Domain.New( Labels[i], D );
    Case = new BitArray( Bits.ToArray() );
    return D;
  }
}
