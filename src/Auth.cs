using System; using System.Collections.Generic;
internal class Auth {
static bool Supported(Algorithm Alg) { return Alg==Algorithm.RSASHA1|| Alg==Algorithm.NSEC3RSASHA1 || Alg==Algorithm.RSASHA256 || Alg==Algorithm.RSASHA512; }
public static byte[] NormData(RRSIG Sig,SimpleRRset S) { int L=0;
 byte[] wsig=Sig.SigToWire(); L+=wsig.Length;
 // The prefix is the owner name plus 2 bytes type, 2 class and 4 TTL; type and TTL come from the
 // signature, not the records.
 DnsTx tx=new DnsTx(S.Owner.IoLength+8); tx.PutNameU(S.Owner); tx.Put16((int)Sig.TypeCovered); tx.Put16((int)QC.IN); tx.Put32(Sig.OriginalTTL);
 byte[] pre=tx.Buffer; List<byte[]> L2=new List<byte[]>();
 foreach(Single sx in S.Values) {
  byte[] wx=sx.ToWire(true); L2.Add(wx);
  // Each record adds prefix, a 2-byte length and its RDATA; the sort below only reorders, so L
  // stays exact. Duplicate RDATA is kept.
  L+=pre.Length+2+wx.Length;
 }
 L2.Sort(ByteComparer.Instance);
 byte[] res=new byte[L];
 int j=0;
 Buffer.BlockCopy(wsig,0,res,j,wsig.Length); j+=wsig.Length;
 foreach(byte[] wx in L2)
 { int n=wx.Length;
   Buffer.BlockCopy(pre,0,res,j,pre.Length); j+=pre.Length;
   res[j++]=(byte)(n>>8); res[j++]=(byte)(n&255);
   Buffer.BlockCopy(wx,0,res,j,wx.Length); j+=wx.Length;
 }
 return res;
}
public static byte[] Hash(Domain Zone,DNSKEY k,DigestType dt)
{  // See RFC 4034 section 5.1.4 for the calculation of key digest
 DnsTx tx=new DnsTx(Zone.IoLength+4+k.PublicKey.Length);
 tx.PutNameU(Zone);
 k.Write(tx);
 return Hashing.Hash(tx.Buffer,dt);
}
static bool Verify(Domain Zone,DNSKEY k,DS ds)
{ byte[] d=Hash(Zone,k,ds.DT);
  return BA.Equal(d,ds.Digest);
}
public static bool ValidSig(Domain Name,RRSIG Sig,Domain Anchor)
{ QT T=Sig.TypeCovered;
  Domain Signer=Sig.SignerName;
  if (!Name.EndsWith(Signer)) return false;
  // DS records are signed by the parent zone, so a DS signed by its own owner is rejected.
  if (T==QT.DS && Signer==Name) return false;
  if (!Signer.EndsWith(Anchor)) return false; // validation will fail, so don't bother
  // These types live at the zone apex and must be signed by the zone itself.
  if ((T==QT.SOA || T==QT.NS || T==QT.DNSKEY || T==QT.NSEC3PARAM) && Signer!=Name ) return false;
  return true;
}
static AS Validate(Domain Name,RRSIG Sig,RecordList Section,RecordList Keys,FullRequest E) {
  // Validate the Section RRset for Name,  with the specifed RRSIG and Keys
  // Section could be an Answer or Authority Section.
 if (!Supported(Sig.Alg)) return AS.Insecure;
 // Both differences are taken as 32-bit wraparound values, so a result of 0x80000000 or more means
 // expiration is already past or inception is still ahead of the clock.
 if (Sig.SignatureExpiration-E.DnssecClock>=0x80000000 || E.DnssecClock-Sig.SignatureInception>=0x80000000)
 { E.Log("Signature Expiration or Inception not valid"); return AS.Insecure; }
 Domain N=Name;
 // Labels excludes a wildcard label, so a positive difference means wildcard expansion; e.g. Name
 // a.b.example.com (level 4) with Labels 3 gives Wild 1 and N becomes *.b.example.com.
 int Wild=Name.Level-Sig.Labels; if (Wild<0) return AS.Insecure;
 if (Wild>0)
 { // check wild card owner and proof of non-existence.
   if (Sig.TypeCovered==QT.DNSKEY) return AS.Insecure; // Wildcards not allowed
   Domain C=null;
   // C ends as the child of N's parent on the path to Name, the name whose non-existence must be
   // shown.
   while (Wild>0) { C=N; N=N.Parent; Wild--; }
   N=Domain.New(Label.Wildcard,N); // Check Wild Card Owner
   // Name equal to the wildcard itself needs no proof; any other expansion needs an NSEC or NSEC3
   // covering C.
   if (Name!=N)
   { NSECX W=NsecCheckCover(C,E.AuthSect); if (W==null) return AS.Insecure; }
 }
 // The owner is N, the wildcard form when expanded, because the signature covers that owner while
 // records are still selected by Name.
 SimpleRRset S=new SimpleRRset(N,Sig.TypeCovered);
 foreach(DnsRecord rx in Section.L) {
   if (rx.Name==Name && rx.T==Sig.TypeCovered ) { S.Values.Add(rx.D); }
 }

 byte[] data=NormData(Sig,S);
 byte[] hash=Hashing.Hash(data,Sig.Alg);

 // Status stays Insecure if no key passes the filters, becomes Bogus once a candidate key fails,
 // and Secure on the first success.
 Sig.Status=AS.Insecure;
 foreach (DnsRecord rk in Keys.L)
 { DNSKEY k=(DNSKEY)rk.D;
   if (k.KeyTag!=Sig.KeyTag || k.Alg!=Sig.Alg) continue;
   if (k.Protocol!=3) continue;
   // 256 is the Zone Key flag bit.
   if ((k.Flags&256)==0) continue; // this is actually a key restriction, but filter here for performance
   // A DNSKEY RRset is only accepted when signed by a key whose digest matched a DS record.
   if (Sig.TypeCovered==QT.DNSKEY && !k.DsValidated) continue;
   bool f=RSA.VerifyHash(Sig.Signature,k.PublicKey,hash,Sig.Alg);
   E.Log("Validate ok="+f+" Name="+Name+" Sig="+Sig);
   if (f) { Sig.Status=AS.Secure; return AS.Secure; }
   Sig.Status=AS.Bogus;
 }
 return Sig.Status;
}
static AS ValidCached(Domain Name,QT T,RecordList Sigs)
{ AS r=AS.Insecure;
  foreach(DnsRecord rs in Sigs.L) if (rs.Name==Name && rs.T==QT.RRSIG)
    { RRSIG sig=(RRSIG)rs.D;
      // Any Secure signature wins; otherwise the last non-Insecure status is kept, and Insecure
      // means none has been checked.
      if (sig.TypeCovered==T && sig.Status!=AS.Insecure) r=sig.Status;
      if (r==AS.Secure) break;
    }
  return r;
}

static AS Load(Domain Name,QT T,FullRequest E)
{ RC rc=Name.Test(T);
  // A missing RRset starts a recursive lookup and reports Pending, so callers must retry once it
  // arrives.
  if (rc==RC.NotFound)
  { E.Log("Loading ["+Name+" "+T+"]");
    Cache.Recurse(T,Name,E);
    return AS.Pending;
  }
  else if (rc==RC.Ok) return AS.Secure;
  else if (rc==RC.NoData) return AS.Insecure;
  else return AS.Bogus;
}

static AS ValidateDS(Domain Zone,FullRequest E, Domain Anchor)
{ AS sr=AS.Secure; // assume the anchor is trusted.
  if (Zone!=Anchor)
  { sr=Load(Zone,QT.DS,E);
    if (sr==AS.Secure) sr=CheckRRset(Zone,QT.DS,null,E,true);
  }
  return sr;
}
static AS ValidateKeys(Domain Zone,Domain Anchor,FullRequest E, out RecordList Keys)
{ Keys=null;
  AS sr;
  RecordList Sigs=null;
  if (Zone.Test(QT.DNSKEY)==RC.Ok)
  { Keys=Zone.Fetch(QT.DNSKEY,out Sigs);
    sr=ValidCached(Zone,QT.DNSKEY,Sigs);
    // A cached Secure or Bogus verdict is reused without rechecking DS.
    if (sr!=AS.Insecure) return sr;
  }
  sr=ValidateDS(Zone,E,Anchor);
  if (sr==AS.Secure)
  { sr=Load(Zone,QT.DNSKEY,E); 
  }
  if (sr==AS.Secure) // Validate DNSKEY RRset 
  { if (Keys==null) Keys=Zone.Fetch(QT.DNSKEY,out Sigs);
    RecordList dsset=Zone.Fetch(QT.DS);
    foreach(DnsRecord rx in Keys.L) // for each key, find the best DS
    { DNSKEY k=(DNSKEY)rx.D;
      // Zero means no usable DS; SHA256 is preferred over SHA1 when both exist for the key.
      DigestType dt=(DigestType)0; // Best digest type
      foreach(DnsRecord rd in dsset.L)
      { DS d=(DS)rd.D;
        if (d.KeyTag==k.KeyTag && d.Alg==k.Alg)
        { DigestType dt1=d.DT;
          if (dt1==DigestType.SHA1 || dt1==DigestType.SHA256)
          { if (dt1>dt) dt=dt1; } // Numeric comparison of ids valid for SHA1 and SHA256 (may not be true for future digest type)
        }
      }
      if (dt!=0)
      foreach(DnsRecord rd in dsset.L)
      { DS d=(DS)rd.D;
        if (d.KeyTag==k.KeyTag && d.Alg==k.Alg && d.DT==dt)
        { if (Verify(Zone,k,d)) { k.DsValidated=true; break; }
        }
      }
      E.Log("DsValidated="+k.DsValidated+" Key="+k);
    }
    sr=AS.Insecure;
    foreach(DnsRecord rx in Sigs.L)
    { RRSIG sig=(RRSIG)rx.D;
      // The DNSKEY RRset is both the data and the key list, since it is self-signed.
      AS r=ValidSig(Zone,sig,Anchor) ? Validate(Zone,sig,Keys,Keys,E) : AS.Insecure;
      if (r!=AS.Insecure) sr=r;
      if (sr==AS.Secure) break;
    }
  }
  E.Log("ValidateKeys "+Zone+" => "+sr);
  return sr;
}

static AS CheckSignature(Domain Name,RRSIG Sig,RecordList Section,Domain Anchor,FullRequest E) {
// Check Signature for RRset (Name,TypeCovered) with a section
// The TypeCovered does not have to be section type, hence Section linear search.
// However, for the Answer and Authority sections, it will be.
  if (!ValidSig(Name,Sig,Anchor)) return AS.Bogus;

  Domain Signer=Sig.SignerName;
  RecordList Keys; AS sr=ValidateKeys(Signer,Anchor,E,out Keys);
  if (sr==AS.Secure)
  { sr=Validate(Name,Sig,Section,Keys,E);
  }
  return sr;
}

static AS FindTrustAnchor(Domain Name,out Domain Anchor)
{ // return Anchor to zone entry.
  Anchor=Name;
  while (true)
  { RC rc=Anchor.Test(QT.DS,DCAT.Anchor);
    if (rc==RC.Ok) return AS.Secure;
    ZoneInfo zi=Cache.Zone[Anchor];
    if (zi!=null)
    { if (zi.Source==ZoneSource.UnsignedFile)
      { Anchor=null; return AS.Insecure; }
      if (zi.Source==ZoneSource.Signer)
      { Anchor=null; return AS.Secure; }
    }
    Anchor=Anchor.Parent;
    if (Anchor==null) {
      return AS.Insecure;
    }
  }
}
// Functions to check insecure delegation:
static AS CheckDSAlgorithm(Domain Name,FullRequest E)
{ // Check insecurity is provable via DS.Alg in supported algorithms
  RecordList a=Name.Fetch(QT.DS);
  foreach(DnsRecord rx in a.L)
  { DS D=(DS)rx.D;
    if ((D.DT==DigestType.SHA1 || D.DT==DigestType.SHA256) && Supported(D.Alg)) return AS.Secure;
  }
  E.Log("CheckDs : Domain "+Name+" => Insecure");
  return AS.Insecure;
}

static AS CheckDelegation(Domain Name, FullRequest E)
{ // Check DS is not present, and try to prove NoData on DS query
  RecordList Section=new RecordList(null,true); // create temp RecordList
  Name.Fetch(Section,QT.DS,DCAT.DnAuth);
  int nd=NoDataProof(Name,QT.DS,Section);
  if (nd==0) { E.Log("CheckDelegation failed Name="+Name); return AS.Bogus; }
  AS rs=E.CheckSection(Section,false);
  // An unsigned proof establishes nothing, so it counts as Bogus.
  if (rs==AS.Insecure) { E.Log("CheckDelegation Sigs did not verify "+Name); return AS.Bogus; }
  // Value 1 shows a delegation without DS; value 2 means no zone cut, so the parent's Secure
  // status carries down.
  if (rs==AS.Secure && nd==1)
  { rs=AS.Insecure;
  }
  E.Log("CheckDelegation Name="+Name+" status="+rs);
  return rs;
}

static AS GetDomainSecurity(Domain Name,Domain Anchor, FullRequest E) {
  // Establish DS Validated Status of Domain Name, using Anchor as a starting point for recursion.
  if (Name==Anchor) return CheckDSAlgorithm(Name,E);
  // Security is settled from the anchor downward; a level is only examined when its parent is
  // Secure.
  AS rs=GetDomainSecurity(Name.Parent,Anchor,E);
  if (rs==AS.Secure)
  { RC rc=Name.Test(QT.DS,DCAT.DnAuth); 
    if (rc==RC.NotFound) { E.Log("GetDomainSecurity Recurse for "+Name+" DS RRset"); Cache.Recurse(QT.DS,Name,E); rs=AS.Pending; }
    else if (rc==RC.Ok) { rs=CheckRRset(Name,QT.DS,null,E,false); if (rs==AS.Secure) { rs=CheckDSAlgorithm(Name,E); } }
    else if (rc==RC.NoData) { rs=CheckDelegation(Name,E); }
    else rs=AS.Bogus;
  }
  return rs;
}

static AS CheckInsecure(Domain Name,Domain Anchor, FullRequest E)
{ E.Log("Start CheckInsecure "+Name);
  AS rs=GetDomainSecurity(Name,Anchor,E);
  // A chain that stays Secure down to Name while the RRset has no valid signature is Bogus; only a
  // proven insecure delegation yields Insecure.
  if (rs==AS.Secure) rs=AS.Bogus;
  E.Log("CheckInsecure "+Name+" => "+rs);
  return rs;
}

public static AS CheckRRset(Domain Name, QT T, RecordList Section, FullRequest E, bool ProveInsecurity) {
// Section=E.Section respectively (for NoData).
// Could be a single RRset of type T:
 if (T==QT.RRSIG) return AS.Secure;
 // A DS RRset lives in the parent zone, so for a DS query its own name cannot serve as the anchor.
 Domain Anc=(E.T==QT.DS && Name==E.Name) ? Name.Parent : Name; // Avoid circular loop for testing DS check
 Domain Anchor; AS rs=FindTrustAnchor(Anc,out Anchor); if (Anchor==null) return rs;


 if (Section==null) { Section=new RecordList(null,true); Name.Fetch(Section,T,DCAT.DnAuth); }

 rs=ValidCached(Name,T,Section); // Check to see if an RRSIG has already verified for the RRset
 if (rs!=AS.Insecure)
 { E.Log("Checked RRset (cached) ["+Name+" "+T+"] => "+rs);
   return rs;
 }

 E.Log("Checking RRset ["+Name+" "+T+"] Anchor="+Anchor+" Prove Insecurity="+ProveInsecurity);
 rs=AS.Insecure;
 foreach(DnsRecord rs2 in Section.L) // rs2 = Records in Section
  if (rs2.Name==Name && rs2.T==QT.RRSIG && ((RRSIG)rs2.D).TypeCovered==T)
  { AS r=CheckSignature(rs2.Name,(RRSIG)rs2.D,Section,Anchor,E);
    if (r!=AS.Insecure) rs=r;
    // Pending stops the loop so the outstanding lookup completes before other signatures are
    // tried.
    if (rs==AS.Secure || rs==AS.Pending) break;
  }
 if (rs==AS.Insecure && ProveInsecurity)
 { rs=CheckInsecure(Name,Anchor,E);
 }
 E.Log("Checked RRset ["+Name+" "+T+"] => "+rs);
 return rs;
}

// Negative Response functions.
static bool IsDelegation(NSECX N) { return N.Test(QT.DNAME) || N.Test(QT.NS) && !N.Test(QT.SOA); }

static NSECX NsecCheckMatch(Domain Name,RecordList AuthSect) // name matches one of the NSEC/NSEC3
{ NSECX rs=null;
  foreach(DnsRecord rx in AuthSect.L)
   if (rx.T==QT.NSEC)
   { if (rx.Name==Name) { rs=(NSEC)rx.D; break; } }
   else if (rx.T==QT.NSEC3)
   { NSEC3 n=(NSEC3)rx.D;
     if (Hashing.Match(n,Name,rx.Name)) { rs=n; break; }
   }
  return rs;
}

static NSECX NsecCheckCover(Domain Name, RecordList AuthSect) // name covered by one of the NSEC/NSEC3
{ Domain P=Name.Parent; // Required for delegations that cover the name, eg. name "test.com." covered by nsec for "com.".
  foreach(DnsRecord rx in AuthSect.L)
   if (rx.T==QT.NSEC)
   { NSEC n=(NSEC)rx.D;
     if (DomainComparer.Instance.Covers(rx.Name,Name,n.NextName))
       if (rx.Name==P) { if (!IsDelegation(n)) return n; }
     else
     { if (rx.Name.EndsWith(P) || n.NextName.EndsWith(P) || !DomainComparer.Instance.Covers(rx.Name,P,n.NextName)) return n; } // Delegation check.
   }
   else if (rx.T==QT.NSEC3)
   { NSEC3 n=(NSEC3)rx.D;
     byte[] h=Hashing.Hash(n,Name);
     byte[] r=Hashing.FromBase32(n,rx.Name.L);
     byte[] h2=n.Hash;
     if (BA.Covers(r,h,h2))
     { byte[] g=Hashing.Hash(n,P);
       // The same rules in hash space: g is the parent's hash and r the owner hash decoded from
       // the first label.
       if (BA.Equal(g,r)) { if(!IsDelegation(n)) return n; }
       else { if (!BA.Covers(r,g,h2)) return n; }
     }
   }
  return null;
}

static Domain BetterEncloser(Domain N1, Domain N2, Domain ce)
{ int L1=N1.Level, L2=N2.Level;
  while (L1>L2) { N1=N1.Parent; L1--; }
  while (L2>L1) { N2=N2.Parent; L2--; }
  while (N1!=N2) { N1=N1.Parent; N2=N2.Parent; L1--; }
  // Keeps the deepest common ancestor; L1 is its level after the loops.
  if (ce==null || L1>ce.Level) ce=N1;
  return ce;
}
static void FindClosestEncloserNsec(Domain QNAME, RecordList AuthSect, out Domain ce)
{ ce=null;
  foreach(DnsRecord rx in AuthSect.L)
  { if (rx.T==QT.NSEC)
    { NSEC n=(NSEC)rx.D;
      ce=BetterEncloser(QNAME,rx.Name,ce);
      ce=BetterEncloser(QNAME,n.NextName,ce);
    }
  }
  if (ce!=null)
  { Domain X=QNAME;
    // X becomes the next closer name, the child of ce on the path to QNAME, whose non-existence
    // must be covered.
    if (X!=ce) while (X.Parent!=ce) X=X.Parent;
    NSECX C=NsecCheckCover(X,AuthSect);
    if (C==null) ce=null;
  }
}
// FindClosestEncloserNsec3 preconditions: QNAME exists (implicitly), does not contain wild card.
static NSEC3 FindClosestEncloserNsec3(Domain QNAME, RecordList AuthSect, out Domain ce)
{ ce=QNAME; Domain X=null;
  NSECX U;
  while (true)
  { U=NsecCheckMatch(ce,AuthSect);
    if (U!=null)
    { if (X==null || IsDelegation(U)) // Closest Encloser must be below a delegation.
      { ce=null; return null; }
      break;
    }
    X=ce; ce=ce.Parent;
    if (ce==null) return null;
  }
  NSEC3 n=(NSEC3)NsecCheckCover(X,AuthSect);
  if (n==null) ce=null;
  return n;
}
static NSEC3 FindClosestEncloser(Domain QNAME, RecordList AuthSect, out Domain ce)
{ NSEC3 n=null;
  ce=null;
  FindClosestEncloserNsec(QNAME,AuthSect,out ce);
  // Only the NSEC3 path returns a record, which NoDataProof uses to tell the two proof kinds
  // apart.
  if (ce==null) n=FindClosestEncloserNsec3(QNAME,AuthSect,out ce);
  return n;
}

static int CheckBitmap(NSECX M,QT T)
{ if (M.Test(T)||M.Test(QT.CNAME)) return 0;
  if (T==QT.DS)
    return M.Test(QT.SOA) ? 0 : M.Test(QT.NS) ? 1 : 2;
  else 
    return (M.Test(QT.NS) && !M.Test(QT.SOA)) ? 0 : 1;
}
/*
RFC 4035 say 

If a DS RR appears at an NSEC RR that has the NS bit set and the SOA bit
clear (indicating a delegation point), the validator has not yet
validated this DS RR set, and the DS bit is present in the type
bitmap, then the validator’s next step should be to query for the DS
RRset itself to verify whether the DS RRset exists.  If so, the
validator should proceed accordingly; if not, the validator should
treat the DS RRset as Insecure.

If this NSEC RR appears in an answer proving the non-existence of a
DS RR set, the validator should consider the proof to be valid if the
bitmap indicates that neither the SOA nor the DS bit is set.

If an answer proving the non-existence of a DS RR contains multiple
NSEC RRs, a validator should consider the proof valid if any of these
NSEC RRs proves the non-existence.  Only if none of the NSEC RRs
proves the non-existence of the DS RR should the validator reject the
proof.

However:

The one exception would be for a zone that is in its initial DNS
Security Extensions deployment and is declaring a parent-centric
perspective via SL=0 for zones with a DNSSEC signed parent for which
the DS record does not exist.  (See section 6 of [9].)  In this case
only, it would be allowable to cache NSD type bitmap being present but
the DS bit being clear as a negative reply.  It would be allowable if
there is no SL=-1 also for that name.
*/

static int NoDataProof(Domain QNAME,QT T, RecordList AuthSect) // returns indeterminate or no data
{ NSECX sx;
  sx=NsecCheckMatch(QNAME,AuthSect);
  if (sx!=null) return CheckBitmap(sx,T); // no data: QNAME matches one of the NSEC/NSEC3
  {
    Domain ce;
    NSEC3 n=FindClosestEncloser(QNAME,AuthSect,out ce);
    if (ce==null) return 0; // indeterminate: closest encloser could not be proven.
    // The low flag bit is the NSEC3 Opt-Out flag; without it an unmatched DS name is not proven
    // absent.
    if (T==QT.DS && n!=null) return 1&n.Flags; // no data : for cryptographically estabished delegations, proof of insecurity acceptable.
    if (ce==QNAME) return T==QT.DS ? 2 : 1; // indeterminate {no data in AT DS case} : measurable - existence of Empty Non-Terminal Detected.
    {
      Domain wc=Domain.New(Label.Wildcard,ce);
      sx=NsecCheckMatch(wc,AuthSect);
      if (sx==null) return 0; // indeterminate : wild card does not exist.
      return CheckBitmap(sx,T); // 0, 1, 2.
    }
  }
}

public static AS NoData(Domain Name, QT T, FullRequest E) { // Can assume the DnsRecord has not been added to the cache.

 Domain Anchor;
 AS rs=FindTrustAnchor(Name,out Anchor);
 if (Anchor!=null
     && NoDataProof(Name,T,E.AuthSect)==0) rs=CheckInsecure(Name,Anchor,E); // check insecurity if negative response could not be proven.
 E.Log("NoData ["+Name+" "+T+"] => "+rs);
 return rs;
}

  static bool NxDomainProven(Domain QNAME, RecordList AuthSect)
  { Domain ce;
    FindClosestEncloser(QNAME,AuthSect,out ce);
    if (ce==null) return false;
    Domain wc=Domain.New(Label.Wildcard,ce);
    // NXDOMAIN also needs the wildcard at the closest encloser to be shown absent.
    return NsecCheckCover(wc,AuthSect)!=null;
  }
public static AS NxDomain(Domain Name, FullRequest E) {

 Domain Anchor;
 AS rs=FindTrustAnchor(Name,out Anchor);
 if (Anchor!=null && !NxDomainProven(Name,E.AuthSect)) rs=CheckInsecure(Name,Anchor,E); // check insecurity if negative response could not be proven.

 E.Log("NxDomain "+Name+" => "+rs);
 return rs;
}
} // End Auth
