/*
 * Sends upstream DNS queries and assembles their answers for the cache. A SimpleQuery is built per
 * outgoing message for a MergeRequest: it sends itself on construction, accepts only the first
 * usable reply through ProcessResponse, and scores reply authenticity with CalcUdpEntropy.
 * StructuredResult gathers reply records into ComplexRRset groups keyed by owner and type,
 * clamping each group to one TTL. SaveToCache then writes the groups, wildcard matches and
 * negative-proof records to the cache.
 */
using System;
using System.Collections.Generic;
namespace ValviMex
{
    internal class SimpleQuery
    {
        public MergeRequest Mr;
        public QT T;
        public Domain Name;
        public bool Edns;
        public int EdnsResponseBufferSize;
        TP Protocol;
        public BitStream Case;
        public byte[] ExtID;
        public bool GotResponse;
        public long StartTicks;
        public AssemblyBuffer AB;

        /// <summary>
        /// Asks the assembly buffer for more data before reporting its progress; with no buffer, no
        /// progress is reported.
        /// </summary>
        public bool ProgressOk() {
            if (AB != null) {
                AB.RequestMore(this);
                return AB.ProgressOk();
            }
            return false;
        }

        /// <summary>
        /// Every field must be set before the final Mr.Send(this), since sending hands this object
        /// on. Case bits are drawn only for UDP queries with UseCase, one bit per letter of the
        /// name.
        /// </summary>
        public SimpleQuery(MergeRequest _Mr) {
            StartTicks = DateTime.Now.Ticks;
            Cache.TotalQuerySent++;
            Mr = _Mr;
            T = Mr.T;
            Name = Mr.Name;
            Edns = Mr.Edns;
            Protocol = Mr.Protocol;
            // ANY_ADDRESS is sent upstream as a plain A query.
            if (T == QT.ANY_ADDRESS)
                T = QT.A;
            if (Mr.UseCase && Mr.Protocol == TP.UDP)
                Case = Random.Bits(Name.Alpha);
            EdnsResponseBufferSize = Mr.UseCase ? 1400 : 512;
            Mr.Send(this);
        }

        /// <summary>
        /// The guards run in order, and each drops the reply without touching the merge request. A
        /// reply sent before a switch to TCP, or to a different EDNS setting, is ignored because
        /// Protocol and Edns were fixed when this query was built.
        /// </summary>
        public void ProcessResponse(RC ErrorCode, DnsRx Rx) {
            if (GotResponse) // someone beat us to it
            {
                Cache.BadID.Add();
                return;
            }
            if (Mr.Finished) // another member of this merge request got in first
                return;
            if (Protocol != Mr.NS.Protocol) // we've switched to TCP and got a UDP response following
                return;
            if (Edns != Mr.Edns)
                return;
            GotResponse = true;
            if (ErrorCode != RC.Ok) {
                Mr.Go(ErrorCode);
            } else
                Mr.ProcessResult(Rx, this);
            // For AXFR the flag is cleared again so later messages of the same transfer still pass
            // the first guard. Otherwise the references are dropped once the result has been
            // handed over.
            if (T == QT.AXFR && !Mr.Finished) { GotResponse = false; return; } // more messages of the transfer follow
            Mr = null;
            Name = null;
            Case = null;
        }

        /// <summary>
        /// Rates how likely a UDP reply really answers this query: 16 base points, plus one per
        /// letter when the echoed case pattern matches, plus 8 per byte of a matching Ping option.
        /// For example, a name with 10 letters and an 8-byte ExtID that both match scores 16 + 10 +
        /// 64 = 90. Only the first Ping or PingRadio option is compared.
        /// </summary>
        public int CalcUdpEntropy(DnsRx Rx, MergeRequest Mr) {
            int Score;
            if (Rx.Questions.Count == 0 || Mr.T != Rx.Questions[0].T || Name != Rx.Questions[0].Name) { //should never happen
                Score = 16; // small penalty
            } else {
                Score = 16;
                if (Case != null && Case.BitsEqual(Rx.Questions[0].Case))
                    Score += Name.Alpha;
            }
            if (Rx.Opt != null && ExtID != null) {
                foreach (Option o in Rx.Opt.Options) {
                    if (o.Code == OC.Ping || o.Code == OC.PingRadio) {
                        if (BA.Equal(ExtID, o.Data))
                            Score += ExtID.Length * 8;
                        break;
                    }
                }
            }
            Rx.Questions.Clear(); // release actual BitStreams for gc while saving in cache
            return Score;
        }
    }

    /// <summary>
    /// Groups records by owner and type. Equality and hash use only Owner and T, so a Set lookup
    /// with a probe object finds the existing group for that pair.
    /// </summary>
    internal sealed class ComplexRRset : IEquatable<ComplexRRset>
    {
        public Domain Owner;
        public QT T;
        public DCAT Category;
        public List<Single> Values;
        public List<Single> Sigs;
        /// <summary>
        /// TTL is the smallest effective TTL seen (-1 until the first record), and MaxTTL is the
        /// largest raw TTL seen.
        /// </summary>
        public int TTL = -1;
        public int MaxTTL = 0;
        public bool Equals(ComplexRRset x) {
            return x.Owner == Owner && x.T == T;
        }

        public override int GetHashCode() {
            return Owner.GetHashCode() + (int)T;
        }

        /// <summary>
        /// Forces every value and signature down to the group minimum. When the largest TTL already
        /// equals the minimum there is nothing to lower.
        /// </summary>
        public void SetTTL() {
            if (MaxTTL == TTL)
                return;
            if (Values == null)
                return;
            foreach (Single d in Values)
                d.SetTTL(TTL);

            if (Sigs != null)
                foreach (Single s in Sigs)
                    s.SetTTL(TTL);
        }


        /// <summary>
        /// Does not overwrite cached data whose TTL is at least as long. Otherwise it removes the
        /// old entry and stores the values, plus signatures when present.
        /// </summary>
        public void Save() {
            if (Values == null)
                return;
            if (Owner.CheckTTL(T, Category) >= TTL)
                return;
            Owner.Remove(T, Category);
            Loader.Save(Owner, T, Values);
            if (Sigs != null)
                Owner.Save(QT.RRSIG, Sigs);
        }

        /// <summary>
        /// Stores the set as a wildcard match that carries the first negative-proof key, so Negs
        /// must hold at least one entry. The TTL is the smaller of the set TTL and NegTTL.
        /// </summary>
        public void SaveWildMatch(int NegTTL, List<CacheKey> Negs) {
            WILDMATCH wm = new WILDMATCH();
            wm.T = T;
            wm.Category = DCAT.W;
            wm.NSec = Negs[0];
            wm.Values = Values;
            wm.SetTTL(TTL < NegTTL ? TTL : NegTTL);
            Owner.Replace(T, DCAT.W, wm); // remove the original and save as wildcard
            if (Sigs != null)
                Loader.Save(Owner, QT.RRSIG, Sigs);
        }
    }

    internal sealed class StructuredResult
    {
        /// <summary>
        /// Static probe reused across calls and instances to look up groups without allocating.
        /// When the Set keeps the probe as a new group, a fresh probe is made on the next call.
        /// </summary>
        Set<ComplexRRset> CS = new Set<ComplexRRset>();
        uint DnssecClock = (uint)Cache.GetDnssecClock();
        bool WildSig;
        static ComplexRRset X;

        /// <summary>
        /// Signatures are grouped under the type they cover, so an RRSIG joins the same group as
        /// its data. Each call lowers the group TTL to the smallest effective TTL seen so far.
        /// </summary>
        public void Add(Domain Owner, QT T, Single D) {
            QT tSig = T;
            int DataTTL = D.TTL;
            RRSIG r;
            if (T == QT.RRSIG) {
                r = (RRSIG)D;
                tSig = r.TypeCovered;
            }
            if (X == null)
                X = new ComplexRRset();
            X.Owner = Owner;
            X.T = tSig;
            ComplexRRset CR = CS[X];
            // The indexer returned an existing group, so the probe is detached from its owner.
            if (CR != X) // Not Added
                X.Owner = null; // harmless GC optimiszation/avoid including this temp boject in pending GC list
            else {
                X = null; // We stole it, create new temp
                // A new wildcard-category NS group cannot outlive the NS record already cached for
                // the owner.
                if (T == QT.NS && D.Category == DCAT.W) {
                    Single N = Owner.Pick(QT.NS, DCAT.W);
                    if (N != null) {
                        int NTTL = N.LiveTTL;
                        if (NTTL < DataTTL)
                            DataTTL = NTTL;
                    }
                }
            }
            if (T == QT.RRSIG) {
                r = (RRSIG)D;
                // An RRSIG with fewer labels than the owner was produced by wildcard expansion.
                if (r.Labels < Owner.Level) // first asterisk does not count.
                    WildSig = true;
                if (CR.Sigs == null)
                    CR.Sigs = new List<Single>();
                CR.Sigs.Add(r);
                // Unsigned subtraction wraps when the signature has already expired, giving a
                // value of 2^31 or more, which falls back to 300. Example: expiry 1000 s away,
                // DataTTL 3600, OriginalTTL 86400 gives SigTTL 1000, which also caps DataTTL at
                // 1000; expiry 100 s away is raised to 300.
                uint ExDelta = r.SignatureExpiration - DnssecClock;
                int SigTTL = ExDelta < 0x80000000 ? (int)ExDelta : 300; // handles the 0 delta case (immediate expiration)
                if (SigTTL < 300)
                    SigTTL = 300;
                if (SigTTL > DataTTL)
                    SigTTL = DataTTL;
                if (SigTTL > r.OriginalTTL)
                    SigTTL = r.OriginalTTL;
                if (SigTTL < DataTTL)
                    DataTTL = SigTTL;
            } else {
                if (CR.Values == null)
                    CR.Values = new List<Single>();
                CR.Values.Add(D);
            }
            if (CR.MaxTTL < D.TTL)
                CR.MaxTTL = D.TTL;
            if (CR.TTL < 0 || CR.TTL > DataTTL)
                CR.TTL = DataTTL;
            // The category of the last record added applies to the whole group.
            CR.Category = D.Category;
        }

        public void SaveToCache(MergeRequest MR) {
            RC Rcode = MR.Rcode;
            Domain Referral = MR.Result.ReferTo;
            List<CacheKey> Negs = null;
            bool HasSoa = false;
            int NegTTL = 0;
            // Aligns every group to its minimum TTL before anything is saved.
            foreach (ComplexRRset cr in CS)
                cr.SetTTL();
            // Negative-proof records are collected only for NODATA, NXDOMAIN, wildcard-signed
            // answers or referrals. NegTTL becomes the smallest TTL among the proof groups.
            if (Rcode == RC.NoData || Rcode == RC.NameError || WildSig || Referral != null) {
                foreach (ComplexRRset ns in CS) {
                    if ((ns.T == QT.NSEC || ns.T == QT.NSEC3 || ns.T == QT.SOA) && ns.Values != null) {
                        if (ns.T != QT.SOA)
                            HasSoa = true;
                        if (Negs == null) {
                            Negs = new List<CacheKey>();
                            NegTTL = ns.TTL;
                        } else if (ns.TTL < NegTTL)
                            NegTTL = ns.TTL;
                        foreach (Single n in ns.Values)
                            Negs.Add(new CacheKey(ns.Owner, n));
                    }
                }
            }

            bool WasWild = false;
            foreach (ComplexRRset cr in CS)
                if (WildSig && cr.Owner == MR.Name && (cr.T == MR.T || cr.T == QT.CNAME || MR.T == QT.ANY) && Negs != null) {
                    WasWild = true;
                    cr.SaveWildMatch(NegTTL, Negs);
                } else
                    cr.Save();

            if (!WasWild && Negs != null) {
                if (Rcode == RC.NoData || Rcode == RC.NameError) {
                    // After caching the negative answer, the merge request code is reset to Ok.
                    MR.Name.SaveNx(MR.T, Rcode, NegTTL, Negs);
                    MR.Rcode = RC.Ok;
                    
                }
                else if (Referral != null && HasSoa)
                    Referral.SaveNx(QT.DS, RC.NoData, NegTTL, Negs);
                else {
                    MR.Log("Unexpected " + (HasSoa ? "NSEC" : " SOA"));
                }
            }
        }
    }

    internal sealed class TE
    {
        RC Rcode;
        QT T;
        Domain Name;
    }
}
