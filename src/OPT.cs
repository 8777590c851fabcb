/*
 * Defines three DNS record shapes: the EDNS OPT pseudo-record, and the DNSKEY and RRSIG records
 * used for DNSSEC. Each one parses itself from a DnsDataInput in wire order and writes the same
 * field order back through DnsTx. DNSKEY derives its key tag once its fields are set. RRSIG can be
 * built unsigned from an RRset, so its canonical rdata can be signed later.
 */
using System.Collections.Generic;

class OPT
{
  public byte ExtRcode;
  public byte Version;
  public ushort Flags;
  /// <summary>
  /// The default advertised UDP payload size, which stays in place when the empty constructor is
  /// used.
  /// </summary>
  public ushort UdpLimit = 4096;
  public List<Option> Options = new List<Option>();

  public OPT()
  {
  }

  /// <summary>
  /// Reads the fields that follow owner and type. The class slot carries the UDP limit and the TTL
  /// slot carries extended rcode, version and flags. Options are then read until the rdata length
  /// is used up.
  /// </summary>
  public OPT(DnsDataInput Rx)
  {
    UdpLimit = Rx.Read16();
    ExtRcode = Rx.Read8();
    Version = Rx.Read8();
    Flags = Rx.Read16();
    int End = Rx.Pos() + Rx.Read16();
    while (Rx.Pos() < End)
    {
      Option O = new Option();
      O.Code = (OC)Rx.Read16();
      O.Data = Rx.ReadBytes(Rx.Read16());
      Options.Add(O);
    }
  }

  /// <summary>
  /// Writes a root owner as a single zero byte and type OPT, then the rdata length, computed before
  /// any option is written. Each option costs 4 bytes for code and length plus its data, so two
  /// options of 8 and 0 bytes give 16.
  /// </summary>
  public void Write(DnsTx Tx)
  {
    Tx.Put8(0);
    Tx.Put16((int)QT.OPT);
    Tx.Put16(UdpLimit);
    Tx.Put8(ExtRcode);
    Tx.Put8(Version);
    Tx.Put16(Flags);
    int spaceNeeded = 0;
    foreach (Option O in Options)
      spaceNeeded += (4 + O.Data.Length);
    Tx.Put16(spaceNeeded);
    foreach (Option O in Options)
    {
      Tx.Put16((int)O.Code);
      Tx.Put16(O.Data.Length);
      Tx.PutBytes(O.Data);
    }
  }

  public bool DO
  {
    // DO is the top bit of the flags word.
    get { return (Flags & 0x8000) != 0; }
    set { Flags = (ushort)(value ? (Flags | 0x8000) : (Flags & ~0x8000)); }
  }

  public override string ToString()
  {
    return "UdpLimit=" + UdpLimit + " ExtRcode="
      + ExtRcode + " DO=" + DO + " Options=" + Options.Count;
  }
}


class DNSKEY : Single
{
  public ushort Flags;
  public byte Protocol;
  public Algorithm Alg;
  public byte[] PublicKey;
  public ushort KeyTag;  // Computed
  public bool DsValidated = false;  // Anchor server has verified with DS record.

  // Construct from on-wire binary form.
  public DNSKEY(DnsDataInput Rx)
  {
    Flags = Rx.Read16();
    Protocol = Rx.Read8();
    Alg = (Algorithm)Rx.Read8();
    PublicKey = Rx.ReadBase64();
    // The tag is computed only here and in the other constructor, so later field changes leave
    // KeyTag stale until ComputeTag runs again.
    ComputeTag();
  }

  // Needed for root zone to be KSK (257) and ZSK (256).
  public DNSKEY(Algorithm _Alg, RSA_PrivateKey Secret, bool KSK)
  {
    // 257 adds the secure-entry-point bit to the zone-key value 256. Protocol is always 3.
    Flags = KSK ? (ushort)257 : (ushort)256;
    Protocol = 3;
    Alg = _Alg;
    PublicKey = Secret.PublicKey();
    ComputeTag();
    Category = DCAT.Apex;  // Force apex.
    TTL = 172800;  // 2 days in seconds.
  }

  public void ComputeTag()
  {
    // Feeds the rdata bytes to the accumulator with an odd/even position flag. Flags fill
    // positions 0 and 1, protocol goes to 2 (even) and algorithm to 3 (odd). Key byte i lands at
    // position 4 + i, so its parity matches i.
    KeyTagAcc K = new KeyTagAcc();
    K.Add(Flags);
    K.Add(false, Protocol);
    K.Add(true, (byte)Alg);
    for (int i = 0; i < PublicKey.Length; i++)
      K.Add((i & 1) != 0, PublicKey[i]);
    KeyTag = (ushort)K.Value();
  }

  public override QT GetT { get { return QT.DNSKEY; } }

  public override void Write(DnsTx Tx)
  {
    Tx.Put16(Flags);
    Tx.Put8(Protocol);
    Tx.Put8((byte)Alg);
    Tx.PutBytes(PublicKey);
  }

  public override bool EqualTo(Single _D)
  {
    DNSKEY D = (DNSKEY)_D;
    return D.Flags == Flags && D.Protocol == Protocol && D.Alg == Alg
      && BA.Equal(D.PublicKey, PublicKey)
      && (Data.EqualTTL(D.TTL, TTL));
  }

  public override string Dump
  {
    get
    {
      return "Flags=" + Flags + " Prot=" + Protocol
      + " Alg=" + Alg + " Pk=.." + PublicKey.Length + ".." + " KeyTag=" + KeyTag + base.Dump;
    }
  }
}

class RRSIG : Single
{
  public QT TypeCovered;
  public Algorithm Alg;
  public byte Labels;  // Non-root labels - no wildcard or NUL.
  public int OriginalTTL;
  public uint SignatureExpiration;
  public uint SignatureInception;
  public ushort KeyTag;
  public Domain SignerName;  // Not compressed.
  public byte[] Signature;

  public AS Status = AS.Insecure;  // Like all Data, starts out uncertified.

  public RRSIG(DnsDataInput Rx)
  {
    TypeCovered = Rx.ReadType();
    Alg = Rx.ReadAlgorithm();
    Labels = Rx.Read8();
    OriginalTTL = Rx.Read32();
    SignatureExpiration = Rx.ReadTime();
    SignatureInception = Rx.ReadTime();
    KeyTag = Rx.Read16();
    SignerName = Rx.ReadName();
    Signature = Rx.ReadBase64();
  }

  // Initialize the structure for a Simple RRset which *may* be signed.
  // Defer generating a signature.
  public RRSIG(SimpleRRset S)
  {
    TypeCovered = S.T;
    Labels = S.Owner.Level;
    // A wildcard owner's leading label is left out of the count.
    if (S.Owner.L == Label.Wildcard) Labels--;
    OriginalTTL = S.Values[0].TTL;
    TTL = OriginalTTL;
    uint Now = (uint)ZoneSigner.DnssecClock;
    // Validity runs from one day before the DNSSEC clock to ten days plus the TTL after it. For
    // example, TTL 3600 gives Now - 86400 to Now + 867600.
    SignatureInception = Now - 86400;
    SignatureExpiration = Now + (uint)TTL + 864000;  // Ten days.
    Category = S.Values[0].Category;
  }

  // Serialize the raw RRSIG rdata, but excluding the "Signature" field.
  public byte[] SigToWire()
  {
    DnsTx Tx = new DnsTx(this, true);
    return Tx.TrimBuffer();
  }

  public override QT GetT
  {
    get { return QT.RRSIG; }
  }

  public override void Write(DnsTx Tx)
  {
    Tx.Put16((int)TypeCovered);
    Tx.Put8((byte)Alg);
    Tx.Put8(Labels);
    Tx.Put32(OriginalTTL);
    Tx.PutTime(SignatureExpiration);
    Tx.PutTime(SignatureInception);
    Tx.Put16(KeyTag);
    Tx.PutNameU(SignerName);
    // In canonical mode the signature is left out, which gives the rdata that is itself signed.
    if (!Tx.Canon)
      Tx.PutBytes(Signature);
  }

  public override bool EqualTo(Single _D)
  {
    RRSIG D = (RRSIG)_D;
    return D.TypeCovered == TypeCovered
      && D.Alg == Alg
      && D.Labels == Labels
      && D.OriginalTTL == OriginalTTL
      && D.SignatureExpiration == SignatureExpiration
      && D.SignatureInception == SignatureInception
      && D.KeyTag == KeyTag
      && D.SignerName == SignerName
      && BA.Equal(D.Signature, Signature)
      && (Data.EqualTTL(D.TTL, TTL));
  }

  public override int GetHashCode()
  {
    // Combines only the key tag and the covered type. Since EqualTo compares every field, equal
    // objects still hash alike.
    return KeyTag + (int)TypeCovered;
  }

  public override Data Remove(QT T, DCAT _Category)
  {
    // Drops itself by returning null only when both the covered type and the category match.
    return (T == TypeCovered && Category == _Category) ? null : this;
  }

  public override void FetchSignature(RecordList L, QT T, Domain Name, DCAT Category)
  {
    // Offers the signature only for the matching type and category, and only while its absolute
    // expiry has not passed the cache clock.
    if (T == TypeCovered && Category == this.Category && AbsTTL >= Cache.Clock)
      L.Add(new DnsRecord(Name, QT.RRSIG, (int)QC.IN, this, null));
  }

  public override string Dump
  {
    get
    {
      return "TypeCovered=" + TypeCovered + " SignerName=" + SignerName + " Alg=" + Alg + " Labels=" + Labels
      + " OriginalTTL=" + OriginalTTL + " SignatureExpiration=" + DateConv.Format(SignatureExpiration)
      + " SignatureInception=" + DateConv.Format(SignatureInception)
      + " KeyTag=" + KeyTag
      + " Signature=.." + Signature.Length + ".." + base.Dump;
    }
  }
}
