/*
 * DS and CDS record data: each is read from the wire, written back in the same field order (key
 * tag, algorithm, digest type, digest), compared field by field and dumped as text. CDS keeps the
 * DS layout and adds a constructor that builds a SHA-256 digest of a zone's DNSKEY for the zone
 * apex.
 */
using System;
using System.Net.Sockets;

class DS : Single
{
  public int  KeyTag;
  public Algorithm Alg;
  public DigestType DT;
  public byte[] Digest;

  public DS( DnsDataInput Rx )
  { KeyTag = Rx.Read16();
    Alg = Rx.ReadAlgorithm();
    // The digest type is not read on its own line; ReadDigest reads it together with the digest
    // and returns it through DT.
    Digest = Rx.ReadDigest( Alg, out DT );
  }

  public DS()
  {
  }

  public override QT GetT{ get{ return QT.DS; } }

  public override void Write( DnsTx Tx )
  { Tx.Put16( KeyTag );
    Tx.Put8( (byte)Alg );
    Tx.Put8( (byte)DT );
    Tx.PutBytes( Digest );
  }

  public override bool EqualTo( Single _D )
  { DS o = (DS)_D;
    return o.KeyTag == KeyTag && o.Alg == Alg && o.DT == DT && BA.Equal( o.Digest, Digest );
  }

  public override string Dump{ get{ return "KeyTag=" + KeyTag + " Algorithm=" + Alg + " DigestType=" + DT + " Digest=" + BA.Hex(Digest) + base.Dump; } }
}

class CDS : DS
{
  public override QT GetT{ get{ return QT.CDS; } }

  public CDS( DnsDataInput Rx ) : base(Rx) { }

  public CDS( Domain Zone, DNSKEY k )
  { KeyTag = k.KeyTag;
    Alg = k.Alg;
    DT = DigestType.SHA256;
    Digest = Auth.Hash( Zone, k, DT );
    // Used by the zone signer for each key-signing key, so the CDS values match the DS lines it
    // also writes to file.
    Category = DCAT.Apex; TTL = 172800;
  }
}
