using System;
using System.IO;
using System.Security.Cryptography;
using NaCl;

class SecurityArg
{ public byte[] PublicKey;  // The client's.
  public byte[] ID;         // The request's, for the reply's nonce.
}

/* NaCl boxes for encrypted QRP; the nonce is the request ID (12) followed by a BoxNonce (12).
   Request:  [QRM.Encrypt 2][ID 12][ServerToken 4][client public key 32][BoxNonce 12][Box]
   Response: [QRM.Encrypt 2][ID 12][BoxNonce 12][Box]

   The server's key pair is kept in qrp.key (secret and public key in hex, a line each), made on first start.
   Its public key is written to qrp.ds.txt as a DS record of digest type QRP (201), the digest being the
   32 byte key followed by the 2 byte port, for the operator to copy into a zone at the name server's name. */

static class Crypt
{ public static byte[] SecretKey, PublicKey;

  public const string KeyFile = "qrp.key";
  public const string DsFile = "qrp.ds.txt";

  // Called by Cache.Start: load the key pair, or make it.
  public static void Start()
  { StreamReader f = SafeFile.OpenText( KeyFile );
    if ( f != null )
      using ( f )
      { SecretKey = BA.HexDecode( "", f.ReadLine() );
        PublicKey = BA.HexDecode( "", f.ReadLine() );
      }
    else
    { Curve25519XSalsa20Poly1305.KeyPair( out SecretKey, out PublicKey );
      StreamWriter w = SafeFile.CreateText( KeyFile );
      w.WriteLine( BA.Hex( SecretKey ) );
      w.WriteLine( BA.Hex( PublicKey ) );
      SafeFile.Close( w, KeyFile, true );
      Cache.Log( "Made QRP key pair in " + KeyFile );
    }
    StreamWriter d = SafeFile.CreateText( DsFile );
    d.WriteLine( "; QRP key of this server: put the DS at the name of its name server. Algorithm 204 = NACL (encrypted), 205 = NULL (plain);" );
    d.WriteLine( "; the last 4 hex digits are the port: 0028 = 40, 0035 = 53 (the tunnel)." );
    d.WriteLine( "NAME. DS 0 " + (int)Algorithm.NACL + " " + (int)DigestType.QRP + " " + BA.Hex( PublicKey ) + "0028" );
    SafeFile.Close( d, DsFile, true );
    Cache.Log( "QRP public key " + BA.Hex( PublicKey ) );
  }

  static byte[] Nonce( byte[] ID, byte[] BoxNonce ){ return BA.Concat( ID, BoxNonce ); }

  static byte[] Seal( byte[] TheirPK, byte[] Plain, byte[] Nonce24 )
  { byte[] Box = new byte[ Plain.Length + 16 ];
    using ( Curve25519XSalsa20Poly1305 C = new Curve25519XSalsa20Poly1305( SecretKey, TheirPK ) )
      C.Encrypt( Box, Plain, Nonce24 );
    return Box;
  }

  static byte[] Open( byte[] TheirPK, byte[] Box, byte[] Nonce24 )
  { if ( Box.Length < 16 ) return null;
    byte[] Plain = new byte[ Box.Length - 16 ];
    using ( Curve25519XSalsa20Poly1305 C = new Curve25519XSalsa20Poly1305( SecretKey, TheirPK ) )
      return C.TryDecrypt( Plain, Box, Nonce24 ) ? Plain : null;
  }

  // Rx is just past the server token; afterwards Rx holds the plaintext, from the inner opcode on.
  public static SecurityArg DecodeQuery( DnsRx Rx, byte[] ID )
  { SecurityArg Sa = new SecurityArg();
    Sa.PublicKey = Rx.ReadBytes( 32 );
    Sa.ID = ID;
    byte[] BoxNonce = Rx.ReadBytes( 12 );
    byte[] Plain = Open( Sa.PublicKey, Rx.ReadBytes( Rx.N - Rx.Ix ), Nonce( ID, BoxNonce ) );
    if ( Plain == null ) throw new CryptographicException( "QRP box refused" );
    SetPlain( Rx, Plain );
    return Sa;
  }

  public static byte[] EncodeResponse( byte[] Plain, SecurityArg Sa )
  { byte[] BoxNonce = Random.Bytes( 12 );
    byte[] Box = Seal( Sa.PublicKey, Plain, Nonce( Sa.ID, BoxNonce ) );
    DnsTx Tx = new DnsTx( 26 + Box.Length );
    Tx.Put16( (int)QRM.Encrypt );
    Tx.PutBytes( Sa.ID );
    Tx.PutBytes( BoxNonce );
    Tx.PutBytes( Box );
    return Tx.Buffer;
  }

  public static byte[] EncodeQuery( byte[] ServerPK, byte[] Plain, byte[] ID, int ServerToken )
  { byte[] BoxNonce = Random.Bytes( 12 );
    byte[] Box = Seal( ServerPK, Plain, Nonce( ID, BoxNonce ) );
    DnsTx Tx = new DnsTx( 62 + Box.Length );
    Tx.Put16( (int)QRM.Encrypt );
    Tx.PutBytes( ID );
    Tx.Put32( ServerToken );
    Tx.PutBytes( PublicKey );
    Tx.PutBytes( BoxNonce );
    Tx.PutBytes( Box );
    return Tx.Buffer;
  }

  // False when the box fails; else Rx holds the plaintext, from the inner opcode on.
  public static bool DecodeResponse( DnsRx Rx, byte[] ID, byte[] BoxNonce, byte[] Box, byte[] ServerPK )
  { byte[] Plain = Open( ServerPK, Box, Nonce( ID, BoxNonce ) );
    if ( Plain == null ) return false;
    SetPlain( Rx, Plain );
    return true;
  }

  static void SetPlain( DnsRx Rx, byte[] Plain )
  { Rx.Buffer = Plain;
    Rx.N = Plain.Length;
    Rx.Ix = 0;
  }
}
