using System;
using System.Collections;
using System.Collections.Generic;

// A packet being written: the wire form writer.

sealed class DnsTx
{ public byte[] Buffer;
  public int Ix;
  public bool Canon;              // Canonical form (RFC 4034 6.2): no compression, and RRSIG without its signature.
  public bool CanOverflow = true; // False: the response is paged by the caller, so it is neither truncated nor flagged TC.
  bool Grows;                     // The buffer grows as the message needs: the scratch message of a paged response.

  Dictionary<Domain,int> Names;   // Compression targets, only while writing a message.
  int Base;                       // Where the message (its ID) starts.

  public DnsTx( int size ){ Buffer = new byte[ size ]; }

  public DnsTx( Domain D ) : this( D.IoLength ){ PutNameU( D ); }

  public DnsTx( RRSIG S, bool canon ) : this( 18 + S.SignerName.IoLength + ( canon ? 0 : S.Signature.Length ) )
  { Canon = canon;
    S.Write( this );
  }

  // A query: reserve bytes for the caller, then the message from the flags word on.
  public DnsTx( int reserve, SimpleQuery Sq )
  { DnsTx M = new DnsTx( 1024 );
    M.Put16( Sq.Edns ? 0x10 : 0 ); // CD: this server validates for itself.
    M.Put16( 1 ); M.Put16( 0 ); M.Put16( 0 ); M.Put16( Sq.Edns ? 1 : 0 );
    M.PutName( Sq.Name, Sq.Case, false );
    M.Put16( (int)Sq.T );
    M.Put16( (int)QC.IN );
    if ( Sq.Edns )
    { OPT O = new OPT();
      O.UdpLimit = (ushort)Sq.EdnsResponseBufferSize;
      O.DO = true;
      if ( Sq.ExtID == null ) Sq.ExtID = Random.Bytes( 8 );
      Option P = new Option();
      P.Code = OC.Ping;
      P.Data = Sq.ExtID;
      O.Options.Add( P );
      O.Write( M );
    }
    Buffer = new byte[ reserve + M.Ix ];
    System.Buffer.BlockCopy( M.Buffer, 0, Buffer, reserve, M.Ix );
  }

  public byte[] TrimBuffer()
  { int n = Ix < Buffer.Length ? Ix : Buffer.Length;
    if ( n == Buffer.Length ) return Buffer;
    byte[] b = new byte[ n ];
    System.Buffer.BlockCopy( Buffer, 0, b, 0, n );
    return b;
  }

  public void Put8( byte b ){ Room( 1 ); Buffer[ Ix++ ] = b; }
  public void Put16( int x ){ Put8( (byte)( x >> 8 ) ); Put8( (byte)x ); }
  public void Put24( int x ){ Put8( (byte)( x >> 16 ) ); Put16( x ); }
  public void Put32( int x ){ Put16( x >> 16 ); Put16( x ); }
  public void PutU32( uint x ){ Put32( (int)x ); }
  public void Put64( ulong x ){ Put32( (int)( x >> 32 ) ); Put32( (int)x ); }
  public void PutTime( uint x ){ Put32( (int)x ); }

  public void PutBytes( byte[] b ){ PutSlice( b, 0, b.Length ); }

  // Length byte, then the bytes.
  public void PutBytes( byte[] b, BitStream Case ){ Put8( (byte)b.Length ); PutBytes( b ); }

  public void PutString( byte[] b ){ PutBytes( b, null ); }

  void Room( int n )
  { if ( Grows && Ix + n > Buffer.Length ) Array.Resize( ref Buffer, 2 * Buffer.Length + n );
  }

  public void PutSlice( byte[] b, int Offset, int Length )
  { Room( Length );
    System.Buffer.BlockCopy( b, Offset, Buffer, Ix, Length );
    Ix += Length;
  }

  public void PutName( Domain D ){ PutName( D, null, Names != null ); }

  public void PutNameU( Domain D ){ PutName( D, null, false ); }

  public void PutName( Domain D, BitStream Case, bool Compress )
  { for ( ; !D.IsRoot; D = D.Parent )
    { int Offset;
      if ( Compress && Names != null )
      { if ( Names.TryGetValue( D, out Offset ) ) { Put16( 0xC000 | Offset ); return; }
        if ( Ix - Base < 0x3FFF ) Names[ D ] = Ix - Base;
      }
      byte[] L = D.L;
      Put8( (byte)L.Length );
      foreach ( byte b in L )
      { bool Letter = b >= 'a' && b <= 'z';
        Put8( Letter && Case != null && Case.GetBit() ? (byte)( b - 32 ) : b );
      }
    }
    Put8( 0 );
  }

  // The 27 byte header that carries a QRP packet on port 53: a DNS header and an OPT record with one QRPT option.
  public void PutTunnelHeader( bool isResponse )
  { Put16( 0 );
    Put16( isResponse ? 0x8000 : 0 );
    Put16( 0 ); Put16( 0 ); Put16( 0 ); Put16( 1 );
    Put8( 0 );
    Put16( (int)QT.OPT );
    Put16( 1400 );
    Put32( 0 );
    int Payload = Buffer.Length - 27;
    Put16( 4 + Payload );
    Put16( (int)OC.QRPT );
    Put16( Payload );
  }

  // The response: the header's prefix, then the message from the flags word on, less the first skip bytes.
  public void PutResponse( ExternalRequest E )
  { int skip = E.H.Write( this );
    int Prefix = Ix;
    DnsTx M = new DnsTx( 65537 );
    M.Grows = !CanOverflow;
    M.PutMessage( E, false );
    if ( CanOverflow && Prefix + M.Ix - 2 - skip > Buffer.Length )
    { M = new DnsTx( 65537 );
      M.PutMessage( E, true );
    }
    int n = M.Ix - 2 - skip;
    if ( n < 0 ) n = 0;
    int Copy = Buffer.Length - Prefix;
    if ( Copy > n ) Copy = n;
    if ( Copy > 0 ) System.Buffer.BlockCopy( M.Buffer, 2 + skip, Buffer, Prefix, Copy );
    Ix = Prefix + n;
  }

  static bool IsDnssec( QT T ){ return T == QT.RRSIG || T == QT.NSEC || T == QT.NSEC3; }

  // The whole message at offset 2 (0 and 1 are for the ID); Truncated keeps only the question and OPT, with TC.
  void PutMessage( ExternalRequest E, bool Truncated )
  { Names = new Dictionary<Domain,int>();
    Base = 0;
    Ix = 2;
    FLAGBITS F = E.F;
    int rc = (int)F.Rcode;
    if ( rc < 0 || rc > 15 ) rc = (int)RC.ServerFail;
    Put16( ( F.QR ? 0x8000 : 0 ) | ( F.AA ? 0x400 : 0 ) | ( Truncated ? 0x200 : 0 ) | ( F.RD ? 0x100 : 0 )
      | 0x80 | ( F.AD ? 0x20 : 0 ) | ( F.CD ? 0x10 : 0 ) | rc );
    int CountAt = Ix;
    Put16( 1 ); Put16( 0 ); Put16( 0 ); Put16( 0 );
    PutName( E.Question, E.Case == null ? null : new BitStream( E.Case ), true );
    Put16( (int)E.T );
    Put16( (int)QC.IN );
    RecordList[] Sections = { E.Answers, E.AuthSect, E.AdditionalSect };
    int[] Count = new int[ 4 ];
    if ( !Truncated )
      for ( int s = 0; s < 3; s++ )
        foreach ( DnsRecord R in Sections[s].L )
        { if ( !F.DO && IsDnssec( R.T ) && R.T != E.T ) continue;
          PutRR( R );
          Count[s]++;
        }
    OPT O = E.Opt;
    if ( O == null && E.UdpLimit != 0 ) { O = new OPT(); O.DO = F.DO; }
    if ( O != null ) { O.Write( this ); Count[2]++; }
    int End = Ix;
    Ix = CountAt + 2;
    for ( int s = 0; s < 3; s++ ) Put16( Count[s] );
    Ix = End;
  }

  void PutRR( DnsRecord R )
  { PutName( R.Name );
    Put16( (int)R.T );
    Put16( (int)QC.IN );
    int TTL = R.D.LiveTTL;
    Put32( TTL < 0 ? 0 : TTL );
    int LenAt = Ix;
    Put16( 0 );
    R.D.Write( this );
    int End = Ix;
    Ix = LenAt;
    Put16( End - LenAt - 2 );
    Ix = End;
  }
}
