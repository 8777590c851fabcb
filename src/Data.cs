/*
 * Holds the records stored at a Domain and gathers them into response sections. Data answers every
 * query with nothing found by default. Single is one record with its TTL and category, and answers
 * from its own type and expiry. Alt pairs two Data and sends each query to both, the newer side
 * first. CheckExpiry and Remove return null once nothing is left, and Alt folds that back so a
 * pair with one side gone becomes the other side alone. Single.New builds records from a
 * DnsDataInput, and DnsRecord and RecordList carry them, with their owner names, into a response.
 */
using System;
using System.Collections;
using System.Collections.Generic;

internal enum QC { IN = 1 }

// The data stored at a Domain: a single record, or alternatives of them.

internal abstract class Data {
  /// <summary>
  /// Base defaults: no match, no category, nothing picked or fetched, and CheckExpiry and Remove
  /// keep the data as it is.
  /// </summary>
  public virtual RC Test(QT T, int Clock, DCAT Mask) { return RC.NotFound; }
  public virtual DCAT GetBest(QT T, DCAT Mask) { return DCAT.Null; }
  public virtual Single Pick(QT T, DCAT Mask) { return null; }
  public virtual void Fetch(RecordList L, QT T, Domain Name, DCAT Category) { }
  public virtual void FetchSignature(RecordList L, QT T, Domain Name, DCAT Category) { }
  public virtual int ExistsData(Single D, int Clock) { return 0; }
  public virtual bool UpdateNx(NX X, int NegTTL) { return false; }
  public virtual Data CheckExpiry() { return this; }
  public virtual Data Remove(QT T, DCAT Category) { return this; }
  public virtual string Dump { get { return GetType().Name; } }

  public static bool EqualTTL(int a, int b) { return a == b; }

  public override string ToString() { return Dump; }
}


// One resource record's data.

internal abstract class Single : Data {
  public int TTL;
  private int StoredAbsTTL;
  public DCAT Category;
  public long Version;

  public abstract QT GetT { get; }
  public abstract void Write(DnsTx Tx);
  public abstract bool EqualTo(Single D);

  // Zone data lives as long as the zone; data from the wire expires.
  public int AbsTTL {
    // A record with neither the OQ nor the RD bit always expires TTL seconds from now, so it never
    // ages and the stored value is ignored; with either bit the time fixed by SetTTL counts. E.g.
    // TTL 300 at Clock 1000 gives 1300 for the first kind.
    get {
      return ((Category & (DCAT.OQ | DCAT.RD)) == 0)
        ? TTL + Cache.Clock
        : StoredAbsTTL;
    }
    set { StoredAbsTTL = value; }
  }

  /// <summary>
  /// Goes negative once the record has expired; PutRR writes such a value as 0.
  /// </summary>
  public int LiveTTL { get { return AbsTTL - Cache.Clock; } }

  /// <summary>
  /// Uses Cache.Clock as it stands, so the clock should be set first; e.g. Clock 1000 and ttl 60
  /// store 1060.
  /// </summary>
  public void SetTTL(int ttl) {
    TTL = ttl;
    StoredAbsTTL = Cache.Clock + ttl;
  }

  public string DumpTTL { get { return " TTL=" + TTL + " Category=" + Category; } }

  public virtual byte[] Bytes { get { return ToWire(false); } }

  public byte[] ToWire(bool Canon) {
    // 65535 bytes, the most a 16 bit record length can describe; TrimBuffer cuts the result to
    // what Write put.
    DnsTx Tx = new DnsTx(65535);
    Tx.Canon = Canon;
    Write(Tx);
    return Tx.TrimBuffer();
  }

  /// <summary>
  /// ANY matches every type but QRP; ANY_ADDRESS matches A and AAAA only. E.g. an AAAA record
  /// matches AAAA, ANY and ANY_ADDRESS.
  /// </summary>
  bool Match(QT T) {
    QT t = GetT;
    return t == T || T == QT.ANY && t != QT.QRP
      || T == QT.ANY_ADDRESS && (t == QT.A || t == QT.AAAA);
  }

  public override RC Test(QT T, int Clock, DCAT Mask) {
    // Ok needs a type match, a category sharing a bit with Mask, and an expiry not before Clock;
    // an expiry equal to Clock still counts as live.
    return Match(T) && (Category & Mask) != 0 && AbsTTL >= Clock
      ? RC.Ok : RC.NotFound;
  }

  public override DCAT GetBest(QT T, DCAT Mask) {
    return Test(T, Cache.Clock, Mask) == RC.Ok ? Category : DCAT.Null;
  }

  public override Single Pick(QT T, DCAT Mask) {
    return Test(T, Cache.Clock, Mask) == RC.Ok ? this : null;
  }

  public override void Fetch(RecordList L, QT T, Domain Name, DCAT _Category) {
    // Unlike Test, the category must equal the one asked for exactly, not merely share a bit with
    // it.
    if (Match(T) && Category == _Category && AbsTTL >= Cache.Clock)
      L.Add(new DnsRecord(Name, this));
  }

  public override int ExistsData(Single D, int Clock) {
    // 1 only for the same class and type, still live at Clock, with EqualTo true; Alt stops at the
    // newer side on any nonzero result.
    return D.GetType() == GetType() && D.GetT == GetT && AbsTTL >= Clock
      && EqualTo(D) ? 1 : 0;
  }

  public override Data CheckExpiry() {
    // Cache sweeps away at best two days after expiry.
    return AbsTTL + 2*24*3600 >= Cache.Clock ? this : null;
  }

  public override Data Remove(QT T, DCAT _Category) {
    // Null drops the record; only an exact type and category match does that, so ANY removes
    // nothing here.
    return T == GetT && Category == _Category ? null : this;
  }

  public override string Dump { get { return DumpTTL; } }

  // Make a record of type T from its data, read from the wire or from a zone file.
  public static Single New(QT T, DnsDataInput Rx) {
    switch (T) {
      case QT.A: return new A(Rx);
      case QT.NS: return new NS(Rx);
      case QT.CNAME: return new CNAME(Rx);
      case QT.SOA: return new SOA(Rx);
      case QT.PTR: return new PTR(Rx);
      case QT.HINFO: return new HINFO(Rx);
      case QT.MX: return new MX(Rx);
      case QT.TXT: return new TXT(Rx);
      case QT.AAAA: return new AAAA(Rx);
      case QT.SRV: return new SRV(Rx);
      case QT.DNAME: return new DNAME(Rx);
      case QT.DS: return new DS(Rx);
      case QT.CDS: return new CDS(Rx);
      case QT.RRSIG: return new RRSIG(Rx);
      case QT.NSEC: return new NSEC(Rx);
      case QT.DNSKEY: return new DNSKEY(Rx);
      case QT.NSEC3: return new NSEC3(Rx);
      case QT.NSEC3PARAM: return new NSEC3PARAM(Rx);
      case QT.TEST: return new TEST(Rx);
    }
    // Types without a class of their own keep the rest of their record data as raw bytes.
    RawData g = new RawData(T);
    g.D = Rx.ReadBytes();
    return g;
  }
}


// Two alternatives at one Domain: every operation goes to both.

internal sealed class Alt : Data {
  Data Newer, Older;

  public Alt(Data _Newer, Data _Older) { Newer = _Newer; Older = _Older; }

  public override RC Test(QT T, int Clock, DCAT Mask) {
    // Older is asked only when Newer finds nothing, so any other result from Newer stands.
    RC rc = Newer.Test(T, Clock, Mask);
    return rc != RC.NotFound ? rc : Older.Test(T, Clock, Mask);
  }

  public override DCAT GetBest(QT T, DCAT Mask) {
    DCAT a = Newer.GetBest(T, Mask), b = Older.GetBest(T, Mask);
    // Takes the larger category of the two; a side with no live match gives DCAT.Null.
    return a > b ? a : b;
  }

  public override Single Pick(QT T, DCAT Mask) {
    Single s = Newer.Pick(T, Mask);
    return s != null ? s : Older.Pick(T, Mask);
  }

  public override void Fetch(RecordList L, QT T, Domain Name, DCAT Category) {
    Newer.Fetch(L, T, Name, Category);
    Older.Fetch(L, T, Name, Category);
  }

  public override void FetchSignature(RecordList L, QT T, Domain Name, DCAT Category) {
    Newer.FetchSignature(L, T, Name, Category);
    Older.FetchSignature(L, T, Name, Category);
  }

  public override int ExistsData(Single D, int Clock) {
    int t = Newer.ExistsData(D, Clock);
    return t != 0 ? t : Older.ExistsData(D, Clock);
  }

  public override bool UpdateNx(NX X, int NegTTL) {
    // Older is tried only when Newer made no update.
    return Newer.UpdateNx(X, NegTTL) || Older.UpdateNx(X, NegTTL);
  }

  public override Data CheckExpiry() { return Join(Newer.CheckExpiry(), Older.CheckExpiry()); }

  public override Data Remove(QT T, DCAT Category) {
    return Join(Newer.Remove(T, Category), Older.Remove(T, Category));
  }

  Data Join(Data n, Data o) {
    // When one side is gone the Alt gives way to the other, and a null from both passes up as
    // null; otherwise this Alt stays with its sides replaced.
    if (n == null) return o;
    if (o == null) return n;
    Newer = n; Older = o;
    return this;
  }

  public override string Dump { get { return Newer.Dump + " | " + Older.Dump; } }
}


// A record held as its raw data.

internal class RawData : Single {
  QT T;
  public byte[] D;

  public RawData(QT _T) { T = _T; }

  public override QT GetT { get { return T; } }
  public override void Write(DnsTx Tx) { Tx.PutBytes(D); }
  public override bool EqualTo(Single _D) {
    // ExistsData and DnsRecord.Equals compare types before calling this; unlike the record data,
    // the TTL must match as well.
    RawData that = (RawData)_D;
    return BA.Equal(D, that.D) && Data.EqualTTL(TTL, that.TTL);
  }
  public override string Dump { get { return BA.Hex(D) + DumpTTL; } }
}


internal class DnsRecord : IEquatable<DnsRecord> {
  public Domain Name;
  public QT T;
  public Single D;
  public BitArray Case;

  public DnsRecord(Domain _Name, Single _D) : this(_Name, _D.GetT, (int)QC.IN, _D, null) { }
  public DnsRecord(Domain _Name, QT _T, int Class, Single _D) : this(_Name, _T, Class, _D, null) { }
  public DnsRecord(Domain _Name, QT _T, int Class, Single _D, BitArray _Case) {
    Name = _Name; T = _T; D = _D; Case = _Case;
  }

  public bool Equals(DnsRecord x) {
    if (x.Name != Name || x.T != T) return false;
    // A null data, as a question carries, equals only another null.
    if (D == null || x.D == null) return D == x.D;
    return D == x.D || D.GetType() == x.D.GetType() && D.EqualTo(x.D);
  }

  /// <summary>
  /// The data is left out of the hash, so records differing only in data share a bucket and Equals
  /// decides.
  /// </summary>
  public override int GetHashCode() { return Name.GetHashCode() + (int)T; }

  public override string ToString() { return Name + " " + T + " " + D; }
}


// The records of one section of a response.

internal class RecordList {
  public List<DnsRecord> L = new List<DnsRecord>();
  public int Validated;
  FullRequest Owner;
  bool _SaveSigs;

  public RecordList(FullRequest _Owner, bool SaveSigs) { Owner = _Owner; _SaveSigs = SaveSigs; }

  public bool SaveSigs { get { return _SaveSigs; } }
  public int Count { get { return L.Count; } }

  public void Add(DnsRecord R) {
    // With an owner request, a record for which Owner.DupCheck.Include returns true is dropped,
    // and each kept record's Version goes to SetVersion; without an owner every record is added.
    if (Owner != null) {
      if (Owner.DupCheck.Include(R)) return;
      Owner.SetVersion(R.D.Version);
    }
    L.Add(R);
  }

  // Authority records that go with a cached answer (the NSEC proof of a wildcard).
  public void AddAuth(CacheKey K) {
    // With an owner the records go to its AuthSect, so a call on the answer list still fills the
    // authority section.
    if (K != null) K.Fetch(Owner != null ? Owner.AuthSect : this);
  }

  public void Reset() { L.Clear(); Validated = 0; }
}


// Names one cached record, such as the NSEC or SOA behind a negative answer.

internal class CacheKey {
  Domain Name;
  Single D;

  public CacheKey(Domain _Name, Single _D) { Name = _Name; D = _D; }

  public void Fetch(RecordList L) {
    L.Add(new DnsRecord(Name, D));
    // Signatures are added only for a list made with SaveSigs.
    if (L.SaveSigs) Name.FetchSignature(L, D.GetT, D.Category, Name);
  }

  public override string ToString() { return Name + " " + D.GetT; }
}


internal class SimpleRRset : IEquatable<SimpleRRset> {
  public Domain Owner;
  public QT T;
  public List<Single> Values = new List<Single>();

  public SimpleRRset(Domain _Owner, QT _T) { Owner = _Owner; T = _T; }

  /// <summary>
  /// Owner and type only, so two sets with different values still count as one.
  /// </summary>
  public bool Equals(SimpleRRset x) { return x.Owner == Owner && x.T == T; }
  public override int GetHashCode() { return Owner.GetHashCode() + (int)T; }
}


internal class FLAGBITS {
  public bool QR, AA, TC, RD, CD, AD, DO;
  public RC Rcode;

  public override string ToString() {
    return (QR ? "QR " : "") + (AA ? "AA " : "") + (TC ? "TC " : "") + (RD ? "RD " : "")
      + (CD ? "CD " : "") + (AD ? "AD " : "") + (DO ? "DO " : "") + "Rcode=" + Rcode;
  }
}
