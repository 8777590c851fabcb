/*
 * Turns a zone's flat record list into stored RRsets. Group buckets the records by owner and type,
 * drops those outside the zone or below a delegation, and stamps each value as Apex, Data or Glue.
 * LoadZone removes the zone's previously loaded records, saves the new sets through Save, marks
 * ancestors as having children and keeps a ZoneInfo in Cache.Zone. SaveToFile writes records in
 * the generic \# form of RFC 3597.
 */
using System;
using System.IO;
using System.Collections.Generic;

class ZoneInfo
    {
    public ZoneSource Source;                      // whether from a signed file or not
    public List<Domain> NsecDomains;               // every NSEC and NSEC3 Owner name
    public List<DnsRecord> RecordList;             // flat list version of the zone            
    }

class Loader
    {
    /// <summary>
    /// When Records is given, each value is also appended as a DnsRecord, which is how LoadZone
    /// builds ZoneInfo.RecordList; LoadAnchors passes null.
    /// </summary>
    public static void Save(Domain Owner,QT T,List<Single> Values,List<DnsRecord> Records = null)
        {
        Owner.Save(T,Values);
        if (Records != null)
            foreach (Single S in Values) Records.Add(new DnsRecord(Owner,S));
        if (T==QT.DS || T==QT.CDS) 
            foreach (Single S in Values)
                QRP.MakeFromDS(Owner,(DS)S,Records);
        }

    public static List<Domain> Sort(Set<Domain> Domains)
        {
        List<Domain> SortedList = new List<Domain>(Domains.Count);
        foreach (Domain D in Domains) SortedList.Add(D);
        SortedList.Sort(DomainComparer.Instance);
        return SortedList;
        }

    /// <summary>
    /// The first pass buckets the records and notes NS owners below the apex and their targets. The
    /// second pass walks each set's owner up towards Zone to decide whether to keep it and which
    /// category to give it.
    /// </summary>
    public static List<SimpleRRset> Group(Domain Zone,List<DnsRecord> RecordList)
        {
        Set<Domain> NsDomains = new Set<Domain>();      // set of domains with Type NS
        Set<Domain> NsTargets = new Set<Domain>();
        Set<SimpleRRset> X = new Set<SimpleRRset>();         
       
        foreach (DnsRecord R in RecordList)   
            {
            bool Drop = false;
            Domain Owner = R.Name;
            QT T = R.T;       
            Single S = R.D;                    
            
            if (!Owner.EndsWith(Zone))
                {
                Drop = true;   
                Cache.Log("Discarded " + Owner + " not within zone " + Zone); 
                }
            else if (T==QT.NS && Owner != Zone)
                {
                // NsDomains gains names only here, so every NS owner below the apex becomes a
                // delegation point for the second pass; NsTargets collects the names those NS
                // records point to.
                Owner = NsDomains[Owner];
                NS N = (NS)S;
                Domain ND = N.D;
                ND = NsTargets[ND];
                }

            if (!Drop) 
                {
                SimpleRRset TempRRset = new SimpleRRset(Owner,T);     
                TempRRset = X[TempRRset];
                TempRRset.Values.Add(S);
                }
            }

        List<SimpleRRset> Result = new List<SimpleRRset>();
        foreach (SimpleRRset R in X)
            {
            Domain Owner= R.Owner;
            List<Single> Values = R.Values;
            QT T = R.T;

            Domain D= Owner;
            // Example: zone Z delegates d.Z with NS target n.d.Z. An A set at n.d.Z walks up to
            // d.Z, finds a delegation and a listed target, and becomes Glue. An MX set at d.Z is
            // dropped, and an NS set at d.Z stays Data.
            DCAT Mask = Owner==Zone ? DCAT.Apex : DCAT.Data;
            bool Drop = false; 
            while (true)
                {
                if (D == Zone)
                    {
                    // Only the first value's digest type is checked. A DS at the apex is always
                    // dropped; a DS below it that reaches the apex without meeting a delegation is
                    // kept only with a QRP digest.
                    if (T==QT.DS && (Owner==Zone || ((DS)Values[0]).DT != DigestType.QRP)) Drop = true;    // a QRP key may stand at a name server's name
                    break;
                    }
                if (D == null)
                    {
                    Drop = true;
                    break;
                    }
                if (NsDomains.Look(D) != null)            // D is a delegation point
                    {
                    if ((T==QT.NS || T==QT.DS || T==QT.NSEC || T==QT.RRSIG) && D==Owner) 
                        break;  
                    else if ((T==QT.A || T== QT.AAAA) && NsTargets.Look(Owner) != null)  // address of a name server below the delegation
                        {
                        Mask = DCAT.Glue;
                        break;  
                        }
                    else 
                        {
                        Drop = true;
                        break;  
                        }
                    }
                D = D.Parent;    
                }

            if (Drop)
                {
                Cache.Log("Discarded " + Owner + " Type=" + T + " Zone=" + Zone);
                continue;
                }

            // Every value of a kept set gets the same category, which LoadZone relies on when it
            // checks only the first value.
            foreach (Single S in Values)    
                S.Category = Mask;

            Result.Add(R);                
            }
        return Result;
        }

    /// <summary>
    /// Sets HasChildren on each ancestor of Name up to and including Zone, but not on Name itself.
    /// Name must be Zone or below it, since the loop stops only on reaching Zone.
    /// </summary>
    static void Mark(Domain Name,Domain Zone,bool X)
        {     
        while (Name != Zone)
            {
            Name = Name.Parent;
            Name.HasChildren = X;
            }
        }

    public static void LoadZone(Domain Zone,List<SimpleRRset> RRsets,ZoneSource Source)
        {
        ZoneInfo I = Cache.Zone[Zone];
        if (I == null)
            {
            I = new ZoneInfo();
            Cache.Zone[Zone] = I;
            }
        else        // we are replacing an existing one of this zone - remove its records
            {
            // Each old record is removed under its own category. Glue records never set ancestor
            // marks, so they clear none.
            foreach (DnsRecord R in I.RecordList)
                {
                if (R.T != QT.RRSIG)
                    {
                    R.Name.Remove(R.T,R.D.Category);
                    }
                if (R.D.Category != DCAT.Glue)
                    Mark(R.Name,Zone,false);
                }
            }
        Set<Domain> NsecSet = new Set<Domain>();      // set of NSEC and NSEC3 domains
        List<DnsRecord> List = new List<DnsRecord>();
        foreach (SimpleRRset S in RRsets)
            {
            List<Single> Values = S.Values;
            QT T = S.T;
            Domain N = S.Owner;
            if (T==QT.NSEC || T==QT.NSEC3) NsecSet.Include(N);            
            // Any RRSIG upgrades an unsigned-file source to SignedFile; an AXFR or other source is
            // kept as it is.
            if (T==QT.RRSIG && Source==ZoneSource.UnsignedFile) Source = ZoneSource.SignedFile;
            Save(N,T,Values,List);
            if (Values[0].Category != DCAT.Glue) 
                Mark(N,Zone,true);
            }
        I.Source = Source;
        I.RecordList = List;
        I.NsecDomains = Sort(NsecSet);
        Cache.Log("Loaded Zone " + Zone + " " + List.Count + " records, Source=" + Source);  
        }
    
    public static void LoadZone(Domain Zone,List<DnsRecord> RecordList,ZoneSource Source)
        {
        List<SimpleRRset> RRsets = Group(Zone,RecordList);
        LoadZone(Zone,RRsets,Source);
        }

    /// <summary>
    /// Trust anchors are grouped by owner and type with no zone checks and saved with category
    /// Anchor; no record list or ZoneInfo is kept.
    /// </summary>
    public static void LoadAnchors(List<DnsRecord> RecordList)
        {
        Set<SimpleRRset> RRsets = new Set<SimpleRRset>();    
        foreach (DnsRecord R in RecordList)
            {
            SimpleRRset X = new SimpleRRset(R.Name,R.T);
            X = RRsets[X];
            R.D.Category = DCAT.Anchor;
            X.Values.Add(R.D);
            }
        foreach (SimpleRRset X in RRsets)
            Save(X.Owner,X.T,X.Values,null);        
        }

    public static string SlaveFilename(Domain Zone)
        {
        return Zone + ".axfr";
        }

    public static void SaveToFile(Domain Zone,List<DnsRecord> RecordList)
        {
        string Filename = @"dns\" + SlaveFilename(Zone);
        StreamWriter F = SafeFile.CreateText(Filename);
        bool Ok = false;
        try 
            {
            foreach (DnsRecord D in RecordList)
                {
                F.Write(D.Name);
                F.Write(". ");
                F.Write(D.D.TTL);
                F.Write(" TYPE");
                F.Write((int)D.T);
                F.Write(" \\# ");
                // Record data is written in wire form, so any type can be saved: a 4-byte type 1
                // record gives TYPE1 \# 4 followed by eight hex digits.
                byte[] X = D.D.ToWire(false);
                F.Write(X.Length);
                F.Write(" ");
                F.Write(BA.Hex(X));
                F.WriteLine();
                }
            Ok = true;
            }
        finally
            {
            // Ok stays false if writing throws, which tells Close that the file is incomplete.
            SafeFile.Close(F,Filename,Ok);
            }
        }
    }
