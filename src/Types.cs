/*
 * Defines the record payloads kept in the DNS cache and the interned domain-name tree that holds
 * them. Name-bearing records share DomainData, which reads a name from DnsDataInput and writes it
 * to DnsTx; the other payload types read and write their own fields. WILDMATCH and NX are
 * cache-only entries that write nothing to the wire. AltNameServers keeps a whole NS set as one
 * entry and hands its servers out in shuffled rotation. Domain objects are interned through a
 * shared lookup keyed on label bytes and parent reference, so names compare with ==, and each
 * Domain holds a chain of Data that Save prepends to.
 */
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Name equality in EqualTo and elsewhere is reference equality on Domain; this works only because
/// every Domain comes from Domain.New, which returns the one shared instance per name.
/// </summary>
internal abstract class DomainData : Single {
  public Domain D;

  protected DomainData() { }

  protected DomainData(Domain _D) {
    D = _D;
  }


  /// <summary>
  /// Used by records whose data starts with the name; MX and SRV read fields before their name, so
  /// they use the parameterless constructor and set D themselves.
  /// </summary>
  protected DomainData(DnsDataInput Rx) {
    D = Rx.ReadName();
  }


  /// <summary>
  /// The argument must be a DomainData, or the cast throws; records match when the name is the same
  /// object and the TTLs pass Data.EqualTTL.
  /// </summary>
  public override bool EqualTo(Single _D) {
    DomainData that = (DomainData)_D;
    return that.D == this.D && Data.EqualTTL(TTL, that.TTL);
  }

  /// <summary>
  /// Hashing only the name stays consistent with EqualTo, since equal records always share D.
  /// </summary>
  public override int GetHashCode() {
    return D.GetHashCode();
  }

  public override void Write(DnsTx Tx) {
    Tx.PutName(D);
  }


  public override string Dump { get { return D + base.Dump; } }

}


internal class NS : DomainData {
  public NS(Domain _D) { D = _D; }
  public NS(DnsDataInput Rx) : base(Rx) { }
  public override QT GetT { get { return QT.NS; } }
}


internal sealed class CNAME : DomainData {
  public CNAME(DnsDataInput Rx) : base(Rx) { }
  /// <summary>
  /// Only a CNAME built here from a target is given category DCAT.S; one read from the wire keeps
  /// the default category.
  /// </summary>
  public CNAME(Domain Target) : base(Target) { Category = DCAT.S; }
  public override QT GetT { get { return QT.CNAME; } }
}


internal sealed class DNAME : DomainData {
  public DNAME(DnsDataInput Rx) : base(Rx) { }
  public override QT GetT { get { return QT.DNAME; } }
  public override void Write(DnsTx Tx) { Tx.PutNameU(D); }
}


internal sealed class PTR : DomainData {
  public PTR(Domain D) : base(D) { }
  public PTR(DnsDataInput Rx) : base(Rx) { }
  public override QT GetT { get { return QT.PTR; } }
}


internal sealed class MX : DomainData {
  ushort Preference;
  /// <summary>
  /// Wire order is the 16-bit preference, then the exchange name; Write emits the same order so a
  /// read record writes back unchanged.
  /// </summary>
  public MX(DnsDataInput Rx) {
    Preference = Rx.Read16();
    D = Rx.ReadName();
  }
  public override QT GetT { get { return QT.MX; } }

  public override void Write(DnsTx Tx) {
    Tx.Put16(Preference);
    Tx.PutName(D);
  }

  public override bool EqualTo(Single _D) {
    MX that = (MX)_D;
    return that.D == D && that.Preference == Preference
      && Data.EqualTTL(that.TTL, TTL);
  }

  public override string Dump { get {
    return "Preference=" + Preference + " " + base.Dump;
  } }
}


internal sealed class SRV : DomainData {
  ushort Priority, Weight, Port;
  
  /// <summary>
  /// Fields are read in wire order (priority, weight, port, target), and Write must keep that
  /// order.
  /// </summary>
  public SRV(DnsDataInput Rx) {
    Priority   = Rx.Read16();
    Weight     = Rx.Read16();
    Port       = Rx.Read16();
    D          = Rx.ReadName();
  }

  public override QT GetT { get { return QT.SRV; } }

  public override void Write(DnsTx Tx) {
    Tx.Put16(Priority);
    Tx.Put16(Weight);
    Tx.Put16(Port);
    Tx.PutName(D, null, false);
  }

  public override bool EqualTo(Single _D) {
    SRV that = (SRV)_D;
    return that.D == D && that.Priority == Priority && that.Weight == Weight
      && that.Port == Port && Data.EqualTTL(that.TTL, TTL);
  }

  public override string Dump { get {
    return "Priority=" + Priority + " Weight=" + Weight + " Port=" + Port
      + " " + base.Dump;
  } }
}


internal sealed class SOA : DomainData {
  public Domain RNAME;
  public int SERIAL;
  public int REFRESH;
  public int RETRY;
  public int EXPIRE;
  public int MINIMUM;

  /// <summary>
  /// The base constructor reads the primary server name into D, so the remaining fields are read
  /// after it.
  /// </summary>
  public SOA(DnsDataInput Rx) : base(Rx) {
    RNAME       = Rx.ReadName();
    SERIAL      = Rx.Read32();
    REFRESH     = Rx.Read32();
    RETRY       = Rx.Read32();
    EXPIRE      = Rx.Read32();
    MINIMUM     = Rx.Read32();
    // Caps the record TTL at RETRY; for example, a TTL of 3600 with RETRY 900 becomes 900, while a
    // TTL of 600 is kept.
    if (TTL > RETRY) SetTTL(RETRY);
  }

  public override QT GetT { get { return QT.SOA; } }

  public override void Write(DnsTx Tx) {
    Tx.PutName(D);
    Tx.PutName(RNAME);
    Tx.Put32(SERIAL);
    Tx.Put32(REFRESH);
    Tx.Put32(RETRY);
    Tx.Put32(EXPIRE);
    Tx.Put32(MINIMUM);
  }

  public override bool EqualTo(Single _D) {
    SOA that = (SOA)_D;
    return that.D == D && that.RNAME == RNAME
      && that.SERIAL == SERIAL && that.REFRESH == REFRESH
      && that.RETRY == RETRY && that.EXPIRE == EXPIRE && that.MINIMUM == MINIMUM
      && Data.EqualTTL(that.TTL, TTL);
  }


  /// <summary>
  /// D holds the primary server name, so base.Dump is printed as the MNAME value.
  /// </summary>
  public override string Dump { get {
    return "MNAME=" + base.Dump + " RNAME=" + RNAME + " SERIAL=" + SERIAL
      + " REFRESH=" + REFRESH + " RETRY= " + RETRY + " EXPIRE=" + EXPIRE
      + " MINIMUM=" + MINIMUM;
  } }

}


/// <summary>
/// Holds an IPv4 address as a uint whose most significant byte is the first octet.
/// </summary>
internal class A : Single {
  public uint D;
  public A(uint _D) { D = _D; }

  public A(DnsDataInput Rx) {
    D = Rx.ReadIpAddress();
  }

  public override QT GetT { get { return QT.A; } }

  /// <summary>
  /// Splits D into octets, high byte first; D = 0x0A000001 gives {10, 0, 0, 1}.
  /// </summary>
  public override byte[] Bytes { get {
    byte[] b = new byte[4];
    uint d = D;
    b[0] = (byte)(d >> 24);
    b[1] = (byte)((d & 0x00ff0000) >> 16);
    b[2] = (byte)((d & 0x0000ff00) >> 8);
    b[3] = (byte)(d & 0x000000ff);
    return b;
  } }


  public override void Write(DnsTx Tx) {
    Tx.PutU32(D);
  }

  public override bool EqualTo(Single _D) {
    A that = (A)_D;
    return that.D == D && Data.EqualTTL(that.TTL, TTL);
  }

  /// <summary>
  /// The address itself serves as the hash, so equal addresses always hash alike.
  /// </summary>
  public override int GetHashCode() {
    return (int)D;
  }

  public override string Dump { get { return BA.DotDec(Bytes) + base.Dump; } }
}


internal class AAAA : RawData {
  public long Scope;

  public override byte[] Bytes { get { return D; } }

  /// <summary>
  /// ReadAAAA also returns a scope value through the out parameter, which is kept in Scope.
  /// </summary>
  public AAAA(DnsDataInput Rx) : base(QT.AAAA) {
    D = Rx.ReadAAAA(out Scope);
  }
}


internal class TEST : RawData {
  public TEST(DnsDataInput Rx) : base(QT.TEST) {
    D = Rx.ReadTestData();
  }

  public override string Dump { get {
    return "<" + D.Length + "> " + DumpTTL;
  } }
}


internal class TXT : Single {
  public List<byte[]> A = new List<byte[]>();

  /// <summary>
  /// Reads character strings until the record data is used up; Write puts them back in the same
  /// order.
  /// </summary>
  public TXT(DnsDataInput Rx) {
    while (Rx.RRDataMore()) A.Add(Rx.ReadString());
  }


  public TXT() { }


  public override void Write(DnsTx Tx) {
    foreach (byte[] S in A) Tx.PutString(S);
  }


  /// <summary>
  /// Compares the strings by count and then bytewise in order; unlike the name records, TTL is not
  /// part of this comparison.
  /// </summary>
  public override bool EqualTo(Single _D) {
    TXT that = (TXT)_D;
    int N = that.A.Count;
    if (N != A.Count) return false;
    for (int i = 0; i < N; i++)
      if (!BA.Equal(A[i], that.A[i])) return false;
    return true;
  }


  public override QT GetT { get { return QT.TXT; } }


  public override string Dump { get {
    string s = "";
    foreach (byte[] b in A) s += BA.Hex(b) + ";";
    return s + base.Dump;
  } }
}


internal class HINFO : Single {
  byte[] Hardware, OS;
  
  public HINFO(DnsDataInput Rx) {
    Hardware = Rx.ReadString();
    OS       = Rx.ReadString();
  }

  public override void Write(DnsTx Tx) {
    Tx.PutString(Hardware);
    Tx.PutString(OS);
  }

  public override bool EqualTo(Single _D) {
    HINFO that = (HINFO)_D;
    return BA.Equal(Hardware, that.Hardware) && BA.Equal(OS, that.OS);
  }

  public override QT GetT { get { return QT.HINFO; } }
}

/// <summary>
/// Cache entry for an answer obtained through a wildcard. EqualTo always returns false and Write
/// emits nothing, so it never merges with other records and never reaches the wire itself.
/// </summary>
internal class WILDMATCH : Single {
  public QT T;
  public List<Single> Values;
  public CacheKey NSec;
  public override QT GetT { get { return T; } }
  public override bool EqualTo(Single _D) { return false; }
  public override void Write(DnsTx Tx) { }

  /// <summary>
  /// Re-labels each stored value with the queried Name and adds NSec as authority, but only for a
  /// matching type before expiry; the category argument is ignored.
  /// </summary>
  public override void Fetch(RecordList L, QT _T, Domain Name, DCAT _Category) {
    if (_T == T && AbsTTL >= Cache.Clock) {
      foreach (Single S in Values) L.Add(new DnsRecord(Name, S));
      L.AddAuth(NSec);
    }
  }

  public override Single Pick(QT _T, DCAT Mask) {
    // Returns the first value, so Values must not be empty when the type matches and the entry is
    // live.
    if (_T == T && AbsTTL >= Cache.Clock) return Values[0];
    return null;
  }

  public override string Dump { get {
    return "WILDMATCH NSec=" + NSec + " " + base.Dump;
  } }
}

/// <summary>
/// Negative cache entry that records a failed lookup for one type, or for every type when Rcode is
/// NameError.
/// </summary>
internal class NX : Single {
  public QT T;
  public RC Rcode;
  public int Count;
  public List<CacheKey> List;
  public NX(QT _T, RC _Rcode, int NegTTL, List<CacheKey> _List, Domain Name) {
    T = _T;
    Category = DCAT.W;
    Rcode = _Rcode;
    List = _List;

    // A name error applies to the whole name, so the type is cleared; Test, GetBest and Fetch then
    // match any type through the Rcode check.
    if (Rcode == RC.NameError) T = QT.Null;

    // Ten days for a missing top-level domain, one day for missing DS data, 1000 seconds
    // otherwise; with NegTTL 3600 a missing top-level domain gets 3600.
    int ttl =
      Rcode == RC.NameError && Name.IsTld ? 86400*10 :
      Rcode == RC.NoData && T == QT.DS ? 86400 :
      1000;

    if (ttl > NegTTL) ttl = NegTTL; // Restriction must be last.
    SetTTL(ttl);
  }

  /// <summary>
  /// Returns the stored Rcode when type, category mask and expiry all match, otherwise NotFound so
  /// the caller continues looking.
  /// </summary>
  public override RC Test(QT _T, int Clock, DCAT Mask) {
    RC rc = RC.NotFound;
    if ((T == _T || Rcode == RC.NameError)
      && (Category & Mask) != 0 && AbsTTL >= Clock
    ) rc = Rcode;
    return rc;
  }

  public override DCAT GetBest(QT _T, DCAT Mask) {
    return
      (T != _T && Rcode != RC.NameError) || AbsTTL < Cache.Clock
        || (Category & Mask) == 0
      ? DCAT.Null
      : Category;
  }

  public override QT GetT { get { return T; } }
  public override void Write(DnsTx Tx) { }
  public override bool EqualTo(Single _D) { return false; }
  /// <summary>
  /// A constant hash fits with EqualTo always returning false.
  /// </summary>
  public override int GetHashCode() { return 0; }

  /// <summary>
  /// Merges a fresh negative answer into this entry when the Rcode is the same and either type and
  /// category match or this entry is a name error. Each merge raises Count, so with X.TTL 1000 and
  /// Count reaching 3 the TTL is 1180 before the NegTTL cap. Returning false tells Domain.SaveNx to
  /// store X as a new entry.
  /// </summary>
  public override bool UpdateNx(NX X, int NegTTL) {
    if ((T == X.T && Category == X.Category || Rcode == RC.NameError)
      && Rcode == X.Rcode) {
      ++Count;
      // One more minute for each repeated negative answer.
      int ttl = X.TTL + Count*60;
      if (ttl > NegTTL) ttl = NegTTL; // Restriction must be last.
      SetTTL(ttl);
      List = X.List;
      Category = X.Category;
      return true;
    }
    return false;
  }

  /// <summary>
  /// Needs an exact category and a non-null key list; each CacheKey then adds its own records,
  /// which serve as the proof of the negative answer.
  /// </summary>
  public override void Fetch(RecordList L, QT _T, Domain Name, DCAT _Category) {
    if ((T == _T || Rcode == RC.NameError)
      && Category == _Category && AbsTTL >= Cache.Clock && List != null
    )
      foreach (CacheKey K in List) K.Fetch(L);
  }

  public override string Dump { get {
    return "NX T=" + T + " RC=" + Rcode + " Category=" + Category
      + " Count=" + Count + base.Dump;
  } }

}


/// <summary>
/// Stores a whole NS set as one Data entry that shares one TTL, category and version.
/// </summary>
internal class AltNameServers : Data {

  private int TTL;
  private int StoredAbsTTL;
  private DCAT Category;
  private long Version;

  private Domain[] Servers;

  private int RoundRobin;
  private int[] Perm;

  /// <summary>
  /// Values must be non-empty and contain only NS records, or the cast throws; category and version
  /// come from the first record.
  /// </summary>
  public AltNameServers(Single[] Values) {
    Single R0 = Values[0];
    TTL = R0.TTL;
    StoredAbsTTL = R0.AbsTTL;
    Category = R0.Category;
    Version = R0.Version;
    int n = Values.Length;
    Servers = new Domain[n];
    for (int i = 0; i < n; i++) {
      NS X = (NS)Values[i];
      Servers[i] = X.D;
      // The set takes the smallest TTL among its records, and the absolute expiry of the record
      // that supplied it.
      if (X.TTL < TTL) { TTL = X.TTL; AbsTTL = X.AbsTTL; }
    }
  }

  /// <summary>
  /// Unless the category includes OQ or RD, expiry is recomputed from Cache.Clock on each read, so
  /// checks against the clock pass whenever TTL is not negative; the stored value applies only to
  /// OQ or RD entries.
  /// </summary>
  public int AbsTTL {
    get {
      return ((Category & (DCAT.OQ | DCAT.RD)) == 0)
        ? TTL + Cache.Clock
        : StoredAbsTTL;
    }
    set { StoredAbsTTL = value; }
  }

  public override DCAT GetBest(QT T, DCAT Mask) {
    if ((T == QT.NS || T == QT.ANY) && AbsTTL >= Cache.Clock
      && (Category & Mask) != 0
    )
      return Category;
    return DCAT.Null;
  }

  public override RC Test(QT T, int Clock, DCAT Mask) {
    return (T == QT.NS || T == QT.ANY) && AbsTTL >= Clock
      && (Category & Mask) != 0 ? RC.Ok : RC.NotFound;
  }

  /// <summary>
  /// Returns the set size when the given NS target is among the servers, and 0 otherwise;
  /// GetCachedEntropy passes this back as Alt.
  /// </summary>
  public override int ExistsData(Single D, int Clock) {
    if (AbsTTL >= Clock && D is NS) {
      Domain NSDomain = ((NS)D).D;
      foreach (Domain d in Servers) if (d == NSDomain) return Servers.Length;
    }
    return 0;
  }

  /// <summary>
  /// Builds a fresh NS record for each server and copies the set's TTL, expiry, category and
  /// version onto it.
  /// </summary>
  public override void Fetch(RecordList L, QT T, Domain Name, DCAT _Category) {
    if ((T == QT.NS || T == QT.ANY) && AbsTTL >= Cache.Clock
      && _Category == Category
    ) {
      foreach (Domain d in Servers) {
        NS R = new NS(d);
        R.TTL = TTL;
        R.AbsTTL = AbsTTL;
        R.Category = Category;
        R.Version = Version;
        L.Add(new DnsRecord(Name, QT.NS, (int)QC.IN, R));
      }
    }
  }

  public override Data CheckExpiry() {
    // Cache sweeps away at best two days after expiry.
    return AbsTTL + 2*24*3600 >= Cache.Clock ? this : null;
  }

  /// <summary>
  /// Drops the whole set only when NS records of the same category are being removed; any other
  /// request keeps it.
  /// </summary>
  public override Data Remove(QT T, DCAT _Category) {
    return T == QT.NS && Category == _Category ? null : this;
  }

  /// <summary>
  /// Unlike Fetch, Pick answers only NS, not ANY.
  /// </summary>
  public override Single Pick(QT T, DCAT Mask) {
    Single R = null;
    if (T == QT.NS && (Mask & Category) != 0 && AbsTTL >= Cache.Clock) {
      // Reshuffles on the first pick and again after every server has been used once; with three
      // servers, picks one to three use one order and the fourth pick starts a new one.
      if (RoundRobin == 0 || RoundRobin == Servers.Length) {
        RoundRobin = 0;
        Shuffle();
      }
      R = new NS(Servers[Perm[RoundRobin++]]);
      R.TTL = TTL;
      R.AbsTTL = AbsTTL;
      R.Category = Category;
      R.Version = Version;
    }
    return R;
  }


  public override string Dump { get {
    return Servers.Length + " NameServers First=" + Servers[0]
      + " AbsTTL=" + AbsTTL + " TTL=" + TTL + " Category=" + Category;
  } }

  /// <summary>
  /// Builds the order in place, growing it one index at a time: each new index i is swapped with an
  /// earlier slot j chosen by Random.Number(i). Perm is allocated on the first call and reused
  /// after that.
  /// </summary>
  private void Shuffle() {
    int n = Servers.Length;
    if (Perm == null) Perm = new int[n];
    for (int i = 0; i < n; i++) Perm[i] = i;
    Perm[0] = 0;
    for (int i = 1; i < n; i++) {
      int j = Random.Number(i);
      int x = Perm[j];
      Perm[j] = i;
      Perm[i] = x;
    }
  }
}


// The domain-name tree. The basic contents are in this class.

internal sealed class Domain {

  /// <summary>
  /// The root has an empty label and a null Parent; IsRoot and every upward walk stop at the null
  /// Parent.
  /// </summary>
  public static Domain Root = new Domain(new byte[0], null);

  /// <summary>
  /// Holds every interned Domain, so each name has exactly one object.
  /// </summary>
  public static BigSet<Domain> Lookup
    = new BigSet<Domain>(new Comparer());

  /// <summary>
  /// Parents are compared by reference, which holds because they are interned too; labels are
  /// compared byte by byte.
  /// </summary>
  private sealed class Comparer : IEqualityComparer<Domain> {
    public bool Equals(Domain x, Domain y) {
      if (x.Parent != y.Parent) return false;
      byte[] X = x.L, Y = y.L;
      if (X == Y) return true;
      int xl = X.Length;
      if (Y.Length != xl) return false;
      for (int i = 0; i < xl; i++) if (X[i] != Y[i]) return false;
      return true;
    }

    /// <summary>
    /// Combines the parent's default object hash with the label bytes, using 101 as the multiplier.
    /// </summary>
    public int GetHashCode(Domain x) {
      int h = x.Parent == null ? 0 : x.Parent.GetHashCode();
      foreach (byte b in x.L) h = h*101 + b;
      return h;
    }
  }

  /// <summary>
  /// A reusable probe object, so a lookup that finds an existing name allocates no new Domain.
  /// </summary>
  private static Domain X;

  /// <summary>
  /// Labels of four bytes or fewer are first shared through Label.Normalise. The probe is filled in
  /// and looked up; when the set hands back the probe itself, it was just stored.
  /// </summary>
  public static Domain New(byte[] L, Domain Parent) {
    if (L.Length <= 4) L = Label.Normalise(L);
    if (X == null) X = new Domain();
    X.L = L;
    X.Parent = Parent;
    Domain x = Lookup[X];
    // A probe that was stored now belongs to the set, so it is dropped and the next call allocates
    // another; otherwise its fields are cleared.
    if (x == X) X = null; else { X.L = null; X.Parent = null; }
    return x;
  }

  /// <summary>
  /// Lowercases the text, so names built from strings fold case; the byte overload keeps bytes as
  /// given.
  /// </summary>
  public static Domain New(string L, Domain Parent) {
    L = L.ToLower();
    return New(System.Text.Encoding.ASCII.GetBytes(L), Parent);
  }


  public Domain Parent;
  public byte[] L;
  private Data D;

  public bool HasChildren;

  /// <summary>
  /// True when the name has no children and no data of any type in category OA or OG.
  /// </summary>
  public bool NxDomain { get {
    return !HasChildren
      && Test(QT.ANY, DCAT.OA | DCAT.OG) != RC.Ok;
  } }

  public bool NoData { get { return D == null; } }

  public bool IsRoot { get { return Parent == null; } }
  public bool IsTld { get { return Parent != null && Parent.Parent == null; } }
  public byte Level { get { return (byte)(IsRoot ? 0 : 1 + Parent.Level); } }
  public int Length { get {
    return L.Length
      + (Parent == null || Parent.IsRoot ? 0 : 1 + Parent.Length);
  } }

  public int IoLength { get { return IsRoot ? 1 : 2 + Length; } }

  /// <summary>
  /// Counts ASCII letters across this label and all ancestor labels.
  /// </summary>
  public int Alpha { get {
    return GetAlpha(L) + (Parent == null || Parent.IsRoot ? 0 : Parent.Alpha);
  } }

  public byte[] ToWire() {
    DnsTx Tx = new DnsTx(this);
    return Tx.TrimBuffer();
  }

  /// <summary>
  /// True when s is this name or one of its ancestors, compared by reference.
  /// </summary>
  public bool EndsWith(Domain s) {
    Domain d = this;
    while (true) {
      if (s == d) return true;
      d = d.Parent;
      if (d == null) return false;
    }
  }

  /// <summary>
  /// New data goes in front of the existing chain by wrapping both in an Alt.
  /// </summary>
  public void Save(QT T, Data ND) {
    D = D == null ? ND : new Alt(ND, D);
    Cache.Log("Saved [" + this + " " + T + "] " + ND);
  }

  /// <summary>
  /// Each saved set gets a new cache version, stamped on all its records.
  /// </summary>
  public void Save(QT T, List<Single> Values) {
    long v = ++Cache.Version;
    foreach (Single S in Values) S.Version = v;
    // NS sets become one AltNameServers entry. Other records are saved last first, so after
    // prepending the chain keeps the list order.
    if (T == QT.NS) Save(T, new AltNameServers(Values.ToArray()));
    else for (int i = Values.Count - 1; i >= 0; i--) Save(T, Values[i]);
  }

  public void Remove(QT T, DCAT Category) { if (D != null) D = D.Remove(T, Category); }


  public void Replace(QT T, DCAT Category, Data ND) {
    Remove(T, Category);
    Save(T, ND);
  }


  public void Reset() { D = null; }
  /// <summary>
  /// With no mask given, the DCAT.Raw category is tested.
  /// </summary>
  public RC Test(QT T) { return Test(T, DCAT.Raw); }
  public RC Test(QT T, DCAT Mask) {
    return D == null ? RC.NotFound : D.Test(T, Cache.Clock, Mask);
  }

  /// <summary>
  /// A CNAME at the name counts as well, since it answers for every type.
  /// </summary>
  public bool Check(QT T, DCAT Mask) {
    return Test(QT.CNAME, Mask) != RC.NotFound
      || Test(T, Mask) != RC.NotFound;
  }

  // /////////////////// General query operations /////////////////////

  // Find nearest enclosing zone boundary. Zone can be null if the
  // domain name is outside every zone.

  // Referral is the nearest enclosing delegation, but is only returned
  // if there is no closer SOA.

  public Domain GetZone(out Domain Referral) {
    // Walks from this name toward the root and stops at the first name that holds an SOA in
    // category OA.
    Domain d = this;
    Referral = null;
    for (; d != null; d = d.Parent) {
      if (d.Test(QT.SOA, DCAT.OA) == RC.Ok) {
        return d;
      }
      // Each delegation found lower down is overwritten by higher ones, so the referral returned
      // is the one nearest the zone; for a.b.example.com with NS records at a.b.example.com and
      // b.example.com and an SOA at example.com, it is b.example.com.
      if (d.Test(QT.NS, DCAT.OG) == RC.Ok) {
        Referral = d;
      }
    }
    // Without any SOA, delegations seen along the way are discarded as well.
    Referral = null;
    return null;
  }


  // Return nearest enclosing DNAME, or null if none enclosing.
  public Domain GetDName(DCAT Mask) {
    // The search starts at the parent, so a DNAME on this name itself is not returned, and the
    // root is never tested.
    Domain d = this;
    if (d.IsRoot) return null;
    while (true) {
      d = d.Parent;
      if (d.IsRoot) return null;
      if (d.Test(QT.DNAME, Mask) == RC.Ok) return d;
    }
  }


  // At must be this domain or one of its ancestors.
  public Domain Substitute(Domain At, Domain Target) {
    if (this == At) return Target;
    return New(L, Parent.Substitute(At, Target));
  }

  /// <summary>
  /// The category is first narrowed to the best one available for T, and then the record is picked
  /// from that category.
  /// </summary>
  public Single Pick(QT T, DCAT Category) {
    if (D == null) return null;
    Category = D.GetBest(T, Category);
    return D.Pick(T, Category);
  }

  // The equivalent operation to Pick() that doesn't return the record itself.
  public int CheckTTL(QT T, DCAT Category) {
    // Returns -1 when nothing is cached; unlike Pick, the category is passed on as given.
    if (D == null) return -1;
    Single p = D.Pick(T, Category);
    return p == null ? -1 : p.LiveTTL;
  }

  public Single Pick(QT T) { return Pick(T, DCAT.Raw); }
  public DCAT GetCategory(QT T, DCAT Mask) { return D.GetBest(T, Mask); }
  public DCAT BestCategory(QT T) { return D.GetBest(T, DCAT.ANY); }


  public RecordList Fetch(QT T, DCAT Category) {
    RecordList L = new RecordList(null, false);
    Fetch(L, T, this, Category);
    return L;
  }


  public RecordList Fetch(QT T) {
    // Uses the best category available for T across all categories, or DCAT.Null when the name
    // holds no data.
    DCAT Category = D == null ? DCAT.Null : D.GetBest(T, DCAT.ANY);
    return Fetch(T, Category);
  }


  // Fetch also returns the records that the caller will need to include
  // in the Additional headers.

  public RecordList Fetch(QT T, out RecordList Sigs) {
    // Signatures go into a separate list rather than into L.
    RecordList L = new RecordList(null, false);
    Sigs = new RecordList(null, false);
    if (D != null) {
      DCAT Category = D.GetBest(T, DCAT.ANY);
      Fetch(L, T, this, Category);
      FetchSignature(Sigs, T, Category, this);
    }
    return L;
  }

  public void Fetch(RecordList L, QT T, Domain Name, DCAT Category) {
    if (D != null) {
      D.Fetch(L, T, Name, Category);
      // Collect up the signature records for this record set. In the
      // case of wildcard matches, we collect the signature based on
      // the actual name which has the Closest Encloser replaced with
      // wildcard, not on the wildcard name itself.

      if (L.SaveSigs && T != QT.RRSIG && T != QT.ANY)
        FetchSignature(L, T, Category, Name);
    }
  }


  public void Fetch(RecordList L, QT T, DCAT Category) {
    Fetch(L, T, this, Category);
  }


  public void FetchSignature(RecordList L, QT T, DCAT Category, Domain Name) {
    if (D != null) {
      D.FetchSignature(L, T, Name, Category);
    }
  }

  /// <summary>
  /// The clock is moved back 172800 seconds (two days), so data that expired within the last two
  /// days still counts; on a hit it returns 30 and sets Alt to the size of the matching NS set.
  /// </summary>
  public int GetCachedEntropy(QT T, Single S, out int Alt) {
    if (D != null) {
      int t = D.ExistsData(S, Cache.Clock - 172800);
      if (t != 0) {
        Alt = t;
        return 30;
      }
    }
    Alt = 0;
    return 0;
  }

  public int EstimateCachedEntropy(QT T, DCAT Mask) {
    return D != null && D.Test(T, Cache.Clock - 172800, Mask) == RC.Ok
      ? 30 : 0;
  }

  /// <summary>
  /// An existing negative entry that UpdateNx accepts absorbs the new answer; otherwise the new NX
  /// is prepended as its own entry.
  /// </summary>
  public void SaveNx(QT T, RC Rcode, int NegTTL, List<CacheKey> NSecs) {
    NX X = new NX(T, Rcode, NegTTL, NSecs, this);
    if (D == null || !D.UpdateNx(X, NegTTL))
      Save(T, X);
  }

  /// <summary>
  /// Returns true once the chain is empty after expired entries are dropped.
  /// </summary>
  public bool CheckExpiry() {
    if (D != null) D = D.CheckExpiry();
    return D == null;
  }

  /// <summary>
  /// Leaves L and Parent null; only the probe in New uses it.
  /// </summary>
  private Domain() { } // For the lookup key only.
  private Domain(byte[] _L, Domain p) { L = _L; Parent = p; }


  private static int GetAlpha(byte[] L) {
    int alpha = 0;
    foreach (byte b in L)
      if (b >= 'A' && b <= 'Z' || b >= 'a' && b <= 'z') ++alpha;
    return alpha;
  }

  /// <summary>
  /// Prints the labels joined by dots, without a trailing dot.
  /// </summary>
  public override string ToString() {
    return IsRoot ? "<root>" : LabelsToString();
  }

  private string LabelsToString() {
    string result = System.Text.Encoding.ASCII.GetString(L);
    if (Parent != null && !Parent.IsRoot) {
      result += '.' + Parent.LabelsToString();
    }
    return result;
  }
}


// Label encoding

internal sealed class Label {
  // The set of shared labels.
  public static readonly Set<byte[]> Lookup;

  // The one and only wildcard label.
  public static readonly byte[] Wildcard;

  // Find or create entry.
  public static byte[] Normalise(byte[] x) {
    // Returns the shared array when one exists; otherwise a new label is added only while the
    // table is small.
    byte[] d = Lookup.Look(x);
    if (d != null) return d;
    // Size tailoring on short labels.
    if (x.Length > 3 && Lookup.Count >= 100) return x;
    if (x.Length > 2 && Lookup.Count >= 200) return x;
    if (x.Length > 1 && Lookup.Count >= 400) return x;
    return Lookup[x];
  }

  public Label() { }

  /// <summary>
  /// Lookup must be created before Wildcard, because Normalise uses it.
  /// </summary>
  static Label() {
    Lookup = new Set<byte[]>(ByteComparer.Instance);
    Wildcard = Normalise(new byte[] { (byte)'*' });
  }
}


// Compare two domains for ordering purposes. A subclass of .Parent first,
// then most significant label.

internal sealed class DomainComparer : IComparer<Domain> {
  public static DomainComparer Instance = new DomainComparer();

  /// <summary>
  /// Both names must be at the same depth. It climbs until both share a parent, then compares the
  /// labels at that level with BA.Compare, so labels nearer the root decide the order.
  /// </summary>
  private int CompareSameLevel(Domain a, Domain b) {
    if (a == b) return 0;
    while (a.Parent != b.Parent) { a = a.Parent; b = b.Parent; }
    return BA.Compare(a.L, b.L);
  }


  /// <summary>
  /// Brings the deeper name up to the depth of the shallower one before comparing.
  /// </summary>
  public int Compare(Domain a, Domain b) {
    // Adjust domains to the same level.
    int al_bl = a.Level - b.Level;
    if (al_bl > 0) {
      while (al_bl != 0) { a = a.Parent; --al_bl; }
      ++al_bl;
    } else if (al_bl < 0) {
      while (al_bl != 0) { b = b.Parent; ++al_bl; }
      --al_bl;
    }

    int d = CompareSameLevel(a, b);
    return d != 0 ? d : al_bl;
  }


  // Test whether Before < Name < After or whether Before >= After. The
  // second case is when the zone wraps around. Before and After are domains
  // in a specified zone, whilst Name is outside the zone.

  public bool Covers(Domain Before, Domain Name, Domain After) {
    // In the normal case Name must fall strictly between Before and After. When Before is not
    // below After, every Name after Before is covered.
    return Compare(Before, Name) < 0
      && (Compare(Name, After) < 0 || Compare(Before, After) >= 0);
  }
}
