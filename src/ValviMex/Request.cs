/*
 * Answers DNS questions from cache and zone data and follows CNAME and DNAME redirections and
 * wildcards. It hands off to Cache.Recurse when data must be fetched upstream, and is re-entered
 * through Go with the outcome. RequestBase holds the lookup loop; Lookup returns 0 when finished,
 * 1 to restart at a redirected name and 2 to recurse. FullRequest builds the answer, authority and
 * additional sections, adds NSEC/NSEC3 denial proofs, runs DNSSEC validation through CheckSection
 * and Auth, and sends the response. InternalRequest only picks out one record for a parent task.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using ValviMex;

namespace ValviMex
{
    abstract internal class RequestBase : Task
    {
        public readonly Domain Question;
        int LoopCount;
        int FailCount;
        int CnameCount;
        protected abstract void SaveAnswer(QT T, Domain U);
        public bool Recurse;
        public Domain Zone;
        protected Domain OrigZone;
        public Domain Referral;
        public bool CurIsAuth;
        public bool AA;
        public RC Rcode = RC.Ok;

        protected RequestBase(QT _T, Domain _Question, bool _Recurse)
          : base(_T, _Question) {
            Question = _Question;
            Recurse = _Recurse;
            SetZone();
            AA = CurIsAuth;
            OrigZone = Zone;
        }

        /// <summary>
        /// DS records sit on the parent side of a zone cut, so a DS lookup takes the zone of the
        /// parent name, and the root has no zone at all. When recursing, a referral is ignored and
        /// only wildcard-category data is searched.
        /// </summary>
        protected void SetZone() {
            Domain TestName = Name;
            if (T == QT.DS) {
                TestName = TestName.Parent;
                if (TestName == null)
                    return;
            }
            Zone = TestName.GetZone(out Referral);
            if (Recurse) {
                if (Referral != null) {
                    Zone = null;
                    Referral = null;
                    Mask = DCAT.W;
                } else if (Zone != null) {
                    Mask = DCAT.ANYDATA;
                } else {
                    Mask = DCAT.W;
                }
            } else {
                Mask = DCAT.ANYDATA;
            }
            CurIsAuth = Zone != null && Referral == null;
        }

        protected virtual void SaveAnswer(Domain Name, Single Data) { }
        protected virtual void SaveWildNsec(Domain nce) { }

        /// <summary>
        /// A DNAME on an ancestor takes precedence over a CNAME at the name. Name is swapped to the
        /// DNAME owner only while the DNAME is saved, because SaveAnswer implementations read Name.
        /// The synthesized CNAME gets the DNAME's remaining TTL. Returns the redirection target, or
        /// null when there is none.
        /// </summary>
        Domain Redirect(Domain Look) {
            CNAME C = null;
            Domain DNameOwner = Look.GetDName(Mask);
            if (DNameOwner != null) {
                DNAME D = (DNAME)DNameOwner.Pick(QT.DNAME, Mask);
                Log("Found DNAME " + DNameOwner + " => " + D);
                C = new CNAME(Name.Substitute(DNameOwner, D.D));
                C.SetTTL(D.LiveTTL);
                Domain t = Name;
                Name = DNameOwner;
                SaveAnswer(QT.DNAME, DNameOwner);
                Name = t;
                SaveAnswer(Name, C);
            } else if (Look.Test(QT.CNAME, Mask) == RC.Ok) {
                RecordList r = Look.Fetch(QT.CNAME, Look.GetCategory(QT.CNAME, Mask));
                C = (CNAME)r.L[0].D;
                Log("Found CNAME for " + Look + " " + C);
                SaveAnswer(QT.CNAME, Look);
            } else
                return null;
            return C.D;
        }

        /// <summary>
        /// Without recursion, or for CNAME and ANY queries, the redirect record itself is the
        /// answer, so the query is not restarted.
        /// </summary>
        bool Restart(Domain Target) {
            if (!Recurse || T == QT.CNAME || T == QT.ANY) {
            return false;
            } else {
            Log("Restarting query at [" + Target + " " + T + "]");
            Name = Target;
            SetZone();
            return true;
        }
    }

    /// <summary>
    /// Returns 0 when an answer or an error code is settled, 1 after a restart at a redirected
    /// name, and 2 when upstream recursion is needed. When the name has no data in an authoritative
    /// zone, it walks up to the closest encloser; Last is the next-closer name, whose denial
    /// SaveWildNsec records.
    /// </summary>
    int Lookup() {
        RC R = Name.Test(T, Mask);
        if (R != RC.NotFound) {
            if (R == RC.Ok)
                SaveAnswer(T, Name);
            else
                Rcode = R;
            return 0;
        }
            Domain Redirected = Redirect(Name);
            if (Redirected != null)
                return Restart(Redirected) ? 1 : 0;
            if (!CurIsAuth) {
                if (!Recurse) {
                    Rcode = RC.NoRecurse; // actually saved by Cache.
                    return 0;
                } else
                return 2;
            }
            // else Auth and recursing:
            if (!Name.NxDomain) {
                Rcode = RC.NoData;
                return 0;
            }
            //See if there are wildcards.
            Domain Last = null;
            Domain Closest = Name;
            do {
                Last = Closest;
                Closest = Closest.Parent;
            } while (Closest.NxDomain);
            Domain Asterisk = Domain.New(Label.Wildcard, Closest);
            if (Asterisk.NxDomain) {
                Rcode = RC.NameError;
                return 0;
            }
            R = Asterisk.Test(T, Mask);
            if (R != RC.NotFound) {
                if (R == RC.Ok)
                    SaveAnswer(T, Asterisk);
                else
                    Rcode = R;
                SaveWildNsec(Last);
                return 0;
            }
        Redirected = Redirect(Asterisk);
        if (Redirected != null) {
            SaveWildNsec(Last);
            return Restart(Redirected) ? 1 : 0;
        }
        Rcode = RC.NoData;
        return 0;
    }

        /// <summary>
        /// Ends the request after the 11th failing status, after 40 loop passes, or when
        /// OkToContinue refuses. Because of short-circuit evaluation, LoopCount is not counted on a
        /// call that trips the failure limit. A timeout reported with status Ok becomes ServerFail,
        /// and the outcome is negatively cached with TTL 0.
        /// </summary>
        protected bool CheckAbort(RC Status) {
            if (Status != RC.Ok && FailCount++ >= 10 || LoopCount++ >= 40 || !OkToContinue()) {
                if (Status == RC.Ok)
                    Status = RC.ServerFail;
                Name.SaveNx(T, Status, 0, null);
                Rcode = Status;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Repeats Lookup across restarts. More than 20 restarts stop with ServerFail. Returning
        /// false means a recursive fetch is outstanding and the request is not finished yet.
        /// </summary>
        protected bool Done(RC Status) {
            while (true) {
                switch (Lookup()) {
                    case 0:
                        return true;
                    case 1:
                        if (CnameCount++ > 20) {
                            Rcode = RC.ServerFail;
                            return true;
                        }
                        break;
                    case 2:
                        if (CheckAbort(Status))
                            return true;
                        Cache.Recurse(T, Name, this);
                        return false;
                }
            }
        }
    }

    internal sealed class InternalRequest : RequestBase
    {
        Task Cont;
        public Single Answer;

        /// <summary>
        /// Throws when an identical question is already pending further up the continuation chain,
        /// which would otherwise loop.
        /// </summary>
        public InternalRequest(QT _T, Domain _Question, Task _Cont)
            : base(_T, _Question, true) {
            Cont = _Cont;
            Mask = DCAT.ANY;
        Log("New Internal Request [" + Question + " " + T + "] Mask=" + Mask);
            if (Cont.Contains(T, Question, Mask))
                 throw new Recurse_Exception(); // Due to bugs that still crop up from time to time
        }

        /// <summary>
        /// Keeps one record of the requested type only while no error is set, and ignores the
        /// intermediate CNAME steps.
        /// </summary>
        protected override void SaveAnswer(QT T, Domain U) {
            if (Rcode == RC.Ok && T != QT.CNAME) {
                Answer = U.Pick(T);
                Log("Answer " + Name + " " + Answer + " U=" + U);
            }
        }

        /// <summary>
        /// The parent is resumed with Ok whatever this request's own Rcode is, and the link is then
        /// dropped.
        /// </summary>
        public override void Go(RC Status) {
            if (Done(Status)) {
                Cont.Go(RC.Ok);
                Cont = null;
            }
        }

        public override bool Contains(QT T, Domain Question, DCAT Mask) {
            return this.T == T && this.Question == Question && this.Mask == Mask || Cont.Contains(T, Question, Mask);
        }

        public override bool OkToContinue() {
            return Cont.OkToContinue();
        }

        public override void Log(string s) {
            Cont.Log(">" + s);
        }
    }

        internal abstract class FullRequest : RequestBase
        {
            public FLAGBITS F;
            public OPT Opt;
            public readonly RecordList Answers;
            public readonly RecordList AuthSect;
            public readonly RecordList AdditionalSect;
            public readonly uint DnssecClock = (uint)Cache.GetDnssecClock();
            public readonly Set<DnsRecord> DupCheck = new Set<DnsRecord>();
            long StartTicks;
            bool Authenticating;
            int TID;
            static int ATID;

            public abstract void SendResponse();
            protected virtual bool ClientIsServer(Domain Zone) {
                return false;
            }
            public virtual void SetVersion(long X) { }

            public FullRequest(QT _T, Domain _Name, FLAGBITS _F)
                : base(_T, _Name, _F.RD) {
                F = _F;
                Answers = new RecordList(this, true);
                AuthSect = new RecordList(this, true);
                AdditionalSect = new RecordList(this, true);
                StartTicks = DateTime.Now.Ticks - StartTicks;
            }

            /// <summary>
            /// Keeps only the DO bit and Ping options of at most 16 bytes from the client's OPT.
            /// With no such Ping option, no OPT goes into the response.
            /// </summary>
            private void AddOpt() {
                if (Opt != null) {
                    bool AnyPings = false;
                    OPT NewOpt = new OPT();
                    NewOpt.DO = Opt.DO;
                    foreach (Option O in Opt.Options) {
                        if (O.Code == OC.Ping) {
                            if (O.Data.Length > 16)
                                continue; // No ping responders
                            NewOpt.Options.Add(O);
                            AnyPings = true;
                        }
                    }
                    Opt = AnyPings ? NewOpt : null; // New Cached OPT record has all desired options (if this is a Ping else the record is discarded(
                } else
                    Opt = null;
            }

            /// <summary>
            /// Adds the NSEC, or NSEC3 when p is set, for x to the authority section. With Cover,
            /// it picks the sorted zone name at or just before x; a name before the first entry
            /// wraps to the last one. Example: with entries [a, c, e], d gives insertion point 2
            /// and picks c, and a name before a gives 0 and picks e. Returns false when nothing
            /// could be added.
            /// </summary>
            private bool PutNsec(NSEC3PARAM p, Domain x, bool Cover) {
                if (x == null)
                    return false;
                if (p != null)
                    x = Hashing.Hash(p, x, Zone);
                if (Cover) {
                    ZoneInfo z = Cache.Zone[Zone];
                    if (z.NsecDomains.Count == 0)
                        return false;
                    int i = z.NsecDomains.BinarySearch(x, DomainComparer.Instance);
                    if (i < 0) {// not found
                        i = ~i; 
                        if (i == 0)
                            i = z.NsecDomains.Count;
                        i -= 1;
                    }
                    x = z.NsecDomains[i];
                }
                if (p != null && x.Test(QT.NSEC3, x == Zone ? DCAT.Apex : DCAT.Data) == RC.NotFound)
                    return false;
                x.Fetch(AuthSect, p == null ? QT.NSEC : QT.NSEC3, x == Zone ? DCAT.Apex : DCAT.Data);
                return true;
            }

            /// <summary>
            /// When the name has no record of its own, it climbs to the closest ancestor that has
            /// one, then adds proofs that cover the next-closer name and that ancestor's wildcard.
            /// </summary>
            private void DoReferralNsec(NSEC3PARAM p, Domain Name) {
                if (!PutNsec(p, Name, false)) { 
                Domain old = Name.Parent;
                Domain prev = Name;
                while (!PutNsec(p, old, false)) { //find closest existing ancestor, which might be the referral. 
                prev = old;
                old = old.Parent;
                }
                PutNsec(p, prev, true); //Put NSEC/3 that bounds this
                Domain Asterisk = Domain.New(Label.Wildcard, old); // put NSEC/3 that bounds closest wildcard
                PutNsec(p, Asterisk, true);
                }
            }

            /// <summary>
            /// Runs only inside a zone and only for referrals, NXDOMAIN or NODATA. It chooses
            /// between a plain NODATA proof, a proof for a name-error or wildcard case, and a DS
            /// denial at a referral.
            /// </summary>
            private void DoWildcardandNsec() {
                if (Zone == null)
                    return;
                if (Referral == null && Rcode != RC.NameError && Rcode != RC.NoData)
                    return;
                NSEC3PARAM p = (NSEC3PARAM)Zone.Pick(QT.NSEC3PARAM);
                if (Referral != null) {
                    DoReferralNsec(p, Referral);
                } else if (Rcode == RC.NoData && p == null && Name.NoData /* avoid NODATA as ent because bad servers will give NODATA as ENT instead of nxdomain*/)
                    PutNsec(p, Name, true); // Type mismatch
                else if (Rcode == RC.NameError || (p != null && Name.NxDomain)) {
                    Domain closest = Name;
                    Domain closer = null;
                    while (closest.NxDomain) {
                        closer = closest;
                        closest = closest.Parent;
                    }
                    Log("Closest Encloser=" + closest);
                    Domain Asterisk = Domain.New(Label.Wildcard, closest); // put NSEC/3 that bounds closest wildcard
                    if (Asterisk.NxDomain) {
                        if (p != null) 
                            PutNsec(p, closest, false); //Put NSEC3 that matches closest encloser
                        PutNsec(p, closer, true); // NSEC/3 that bounds qname
                        PutNsec(p, Asterisk, true); // NSEC/3 that bounds wildcard
                    } else {
                        //fetch '*' to see if its actually NODATA coming from an NSEC3 compact denial spec violation
                        int Index = Answers.L.Count;
                        // When a wildcard exists, it is fetched to see whether it really answers
                        // the question; a hit turns the result into a wildcard answer that only
                        // needs the next-closer proof.
                        Asterisk.Fetch(Answers, T, Name, DCAT.Data);
                        if (Answers.L.Count != Index) {
                            Rcode = RC.Ok;
                            PutNsec(p, closer, true); // NSEC/3 that bounds qname
                        } else {
                            Rcode = RC.NoData;
                            if (p != null) 
                                PutNsec(p, closest, false); //Put NSEC3 that matches closest encloser
                            PutNsec(p, closer, true); // NSEC/3 that bounds qname
                            PutNsec(p, Asterisk, true); // NSEC/3 that bounds '*'
                        }
                    }
                } else if (Rcode == RC.NoData) { // NoData since this point couldn't have been an ENT of a negative name
                    if (T == QT.DS)
                        DoReferralNsec(p, Name);
                    else
                        PutNsec(p, Name, false);
                }
            }

            /// <summary>
            /// Adds glue only for NS targets that lie under the NS owner name.
            /// </summary>
            private void DoAdditional(RecordList L, QT T, DCAT Category) {
                foreach (DnsRecord N in L.L) {
                    if (N.T == QT.NS) {
                        DomainData D = (DomainData)N.D;
                        if (D.D.EndsWith(N.Name))
                            D.D.Fetch(AdditionalSect, T, Category);
                    }
                }
            }
            private void DoAdditional(RecordList L, DCAT Category) {
                DoAdditional(L, QT.A, Category);
                DoAdditional(L, QT.AAAA, Category);
            }

            /// <summary>
            /// Chooses the category from the zone position: W outside any zone, Apex at the zone
            /// top, Data otherwise. Negative results go to the authority section.
            /// </summary>
            protected override void SaveAnswer(QT T, Domain U) {
                DCAT C = Zone == null ? DCAT.W : (Name == Zone ? DCAT.Apex : DCAT.Data);
                U.Fetch(Rcode == RC.Ok ? Answers : AuthSect, T, Name, C);
                if (Zone != null)
                    DoWildcardandNsec();
            }

            protected override void SaveWildNsec(Domain nce) {
                NSEC3PARAM P = (NSEC3PARAM)Zone.Pick(QT.NSEC3PARAM);
                PutNsec(P, nce, true);
            }
            protected override void SaveAnswer(Domain Name, Single Data) {
                Answers.Add(new DnsRecord(Name, Data.GetT, (int)QC.IN, Data, null));
            }

            /// <summary>
            /// A transfer is served only when Name is the zone apex and ClientIsServer matches. The
            /// SOA comes first, then every record except SOAs and SD-category data, and the SOA
            /// again at the end. Other requests are refused.
            /// </summary>
            private void DoAxfr() {
            if (Zone == Name && ClientIsServer(Zone)) {
                F.DO = true;
                Zone.Fetch(Answers, QT.SOA, DCAT.Apex);
                ZoneInfo zi = Cache.Zone[Zone];
                foreach (DnsRecord r in zi.RecordList) {
                    if (r.T != QT.SOA && r.D.Category != DCAT.SD)
                        Answers.Add(r);
                }
                Answers.L.Add(Answers.L[0]); // the closing SOA: Answers.Add would drop it as a duplicate
            } else
                Rcode = RC.Refused;
            }

            /// <summary>
            /// The delegated NS set goes to authority, with glue for the name itself when A or AAAA
            /// was asked. With DO set, the DS set is added or, when it is absent, a proof of its
            /// absence.
            /// </summary>
            private void DoReferral() {
                if (T == QT.A || T == QT.AAAA)
                    Name.Fetch(AdditionalSect, T, DCAT.Referral);
                Referral.Fetch(AuthSect, QT.NS, DCAT.Data);

                if (F.DO) {
                    int x = AuthSect.L.Count;
                    Referral.Fetch(AuthSect, QT.DS, DCAT.Data);  // NSEC takes care of denial.
                    if (AuthSect.L.Count == x)
                        DoWildcardandNsec(); // need NSEC (or7 NSEC3) to deny DS
                }
                DoAdditional(AuthSect, DCAT.Referral);
            }

        /// <summary>
        /// Checks each RRset once, at its first record. L.Validated persists, so a Pending result
        /// resumes at the same record on the next call. The continue for a synthesized CNAME skips
        /// the increment, so that record is read again as the same run and then passed.
        /// </summary>
        public AS CheckSection(RecordList L, bool CheckInsecure) {
            Domain LastName = null;
            QT LastT = QT.Null;
            while (L.Validated < L.Count) {
                DnsRecord D = L.L[L.Validated];
                if (D.Name != LastName || D.T != LastT) {
                    LastName = D.Name;
                    LastT = D.T;
                    // allow unsigned CNAME synthesized from DNAME if the response also contains
                    // signed DNAME
                    if (LastT == QT.CNAME && D.D.Category == DCAT.S)
                        continue;
                    AS s = Auth.CheckRRset(D.Name, D.T, L, this, CheckInsecure);
                    if (s != AS.Secure)
                        return s;
                }
                ++L.Validated;
            }
            return AS.Secure; // All clear
        }

            // Returns true if authentication completed.  May still be bogus in which case RCode is changed to ServerFail
            private bool AuthenticationComplete() {
                // Validation is skipped without recursion, when the client sets CD, and for RRSIG
                // and AXFR queries.
                if (!Recurse || F.CD || T == QT.RRSIG || T == QT.AXFR) { // Wasted effort if not recursing
                    F.AD = false;
                    return true;
                }
                if (Rcode != RC.Ok && Rcode != RC.NameError && Rcode != RC.NoData) { // nothing to say
                    F.AD = false;
                    return true;
                }

                AS s = CheckSection(Answers, true);

                if (s == AS.Secure)
                    s = CheckSection(AuthSect, true);
                if (s == AS.Secure) {
                    if (Rcode == RC.NoData) // All was well
                        s = Auth.NoData(Name, T, this);
                    else if (Rcode == RC.NameError)
                        s = Auth.NxDomain(Name, this);
                }
                // Pending returns false so that Go is re-entered later to finish. Secure sets AD
                // only when the client asked (AD or DO). A Bogus result clears every section and
                // turns into ServerFail.
                if (s == AS.Pending)
                    return false;
                else if (s == AS.Secure) {
                    F.AD = F.AD || F.DO;
                } else {
                    F.AD = false;
                    if (s == AS.Bogus) {
                        Rcode = RC.ServerFail;
                        Reset();
                    }
                }
                return true;
            }

            private void Reset() {
                Answers.Reset();
                AuthSect.Reset();
                AdditionalSect.Reset();
            }

            /// <summary>
            /// Acts as a state machine: the first calls build the sections and set Authenticating,
            /// and later calls only check the abort limits until validation is complete. A DS query
            /// for the root is refused. A referral with no answers becomes a referral response.
            /// NoRecurse and SendFail are turned into client-facing codes.
            /// </summary>
            public override void Go(RC Status) {
                if (Authenticating) {
                    if (CheckAbort(Status))
                        Reset();
                }  else if (T == QT.AXFR) {
                    DoAxfr();
                    Authenticating = true;
                } else if (T == QT.DS && Name == Domain.Root) {
                    Authenticating = true;
                    Rcode = RC.Refused;
                } else if (Referral != null || Done(Status)) {// Done = 1 request is finished
                    if (Referral != null && Answers.L.Count == 0) {
                        DoReferral();
                    } else {
                        if (Rcode == RC.NoRecurse) {
                            Rcode = RC.Refused; // Was Silent from Cache, override
                        } else if (Rcode == RC.SendFail) {
                            Rcode = RC.ServerFail; // couldn't send, override
                        } else if (Rcode == RC.NameError || Rcode == RC.NoData) {
                            SaveAnswer(T, Name);
                            if (CurIsAuth)
                                Zone.Fetch(AuthSect, QT.SOA, DCAT.Apex);
                        }
                        // An authoritative answer to a non-recursive query gets the original
                        // zone's NS set, plus CDS when DO is set and glue for NS queries.
                        if (AA && !Recurse && T != QT.DNSKEY) {
                            OrigZone.Fetch(AuthSect, QT.NS, DCAT.Apex);
                            if (F.DO)
                                OrigZone.Fetch(AuthSect, QT.CDS, DCAT.Apex); // probably only relevant if T = CDS but...
                            if (T == QT.NS)
                                DoAdditional(Answers, DCAT.Data);
                        }
                    }
                    Authenticating = true;
                }
                if (Authenticating && AuthenticationComplete()) {
                    AddOpt();
                    // NODATA goes out on the wire as Ok with an empty answer section.
                    if (Rcode == RC.NoData)
                        Rcode = RC.Ok;
                    F.Rcode = Rcode;
                    F.AA = AA;
                    F.QR = true;
                    if (Rcode == RC.ServerFail)
                        if (T != QT.AAAA && T != QT.PTR) // log only unexpected server failures
                            Cache.LogError("ServerFail resolving " + Name + " " + T);
                    Log("Sending Response to [" + Question + " " + T + "] Flags=" + F + " Zone=" + Zone + " Referral=" + Referral);
                    foreach (DnsRecord r in Answers.L) {
                        Log("Answer : " + r.Name + " " + r.T + " " + r.D);
                    }
                    foreach (DnsRecord r in AuthSect.L) {
                        Log("Authority : " + r.Name + " " + r.T + " " + r.D);
                    }
                    foreach (DnsRecord r in AdditionalSect.L) {
                        Log("Additional : " + r.Name + " " + r.T + " " + r.D);
                    }
                    LogComplete();
                    try {
                        SendResponse();
                    } catch (Exception e) {
                        Log("SendResponse Exception " + e.Message);
                    }
                }
            }

            public override bool Contains(QT T, Domain Question, DCAT Mask) {
                return this.T == T && this.Question == Question && this.Mask == Mask;
            }

            /// <summary>
            /// 3,000,000,000 ticks of 100 ns allow 300 seconds from StartTicks.
            /// </summary>
            public override bool OkToContinue() {
                return DateTime.Now.Ticks - StartTicks <= 3000000000;
            }

        public override string ToString() {
            return "[" + Question + " " + T + "] Flags=" + F + " Zone=" + Zone + " Referral=" + Referral + " Mask=" + Mask;
            }

            /// <summary>
            /// Shared across requests so that log output can list the ids of requests still in
            /// progress.
            /// </summary>
            static Dictionary<int, bool> Active = new Dictionary<int, bool>();

            protected void LogInit() {
            TID = ++ATID;
            Active[TID] = true;
            Log("New Request " + this);
            }

        /// <summary>
        /// Dividing ticks by 1E7 gives seconds.
        /// </summary>
        private void LogComplete() {
            Active.Remove(TID);
            System.Text.StringBuilder SB = new System.Text.StringBuilder();
            foreach (int k in Active.Keys) {
                SB.Append(k + " ");
            }
        Log("----------Finished---------- after " + ((DateTime.Now.Ticks - StartTicks) / 1E7) + " seconds Active=" + SB);
                Cache.ShowStats();
            }

            public override void Log(string s) {
                Cache.Log("[" + TID + "] " + s);
            }
        }

        sealed class ExternalRequest : FullRequest
        {
            public readonly Header H;
            public readonly BitArray Case;
            public readonly int UdpLimit;
            /// <summary>
            /// Only raises the header version, never lowers it.
            /// </summary>
            public override void SetVersion(long X) {
                if (H.Version < X)
                    H.Version = X;
            }
            public override void SendResponse() {
                H.SendResponse(this);
            }

            /// <summary>
            /// Checks whether the client's public key matches the QRP key published by any NS host
            /// of the zone. Without a client key the answer is false.
            /// </summary>
            protected override bool ClientIsServer(Domain Zone) {
                byte[] PK = H.GetPublicKey();
                if (PK == null)
                    return false;
                    RecordList R = Zone.Fetch(QT.NS, DCAT.Apex);
                    foreach (DnsRecord D in R.L) {
                        NS ns = (NS)D.D;
                        QRP p = (QRP)ns.D.Pick(QT.QRP, DCAT.ANY_NS); // This invocation required to grab the zone finger
                        Log("PK=" + BA.Hex(PK));
                        if (p != null)
                            Log("Q.Key=" + BA.Hex(p.Key));
                        if (p != null && BA.Equal(p.Key, PK))
                            return true;
                    }
                return false;
            }

            /// <summary>
            /// Caps the client's UDP size at 1472; without an OPT record UdpLimit stays 0.
            /// Processing starts immediately through Go.
            /// </summary>
            public ExternalRequest(DnsRecord Question, DnsRx Rx)
                : base(Question.T, Question.Name, Rx.F) {
                Case = Question.Case;
                H = Rx.H;
                Opt = Rx.Opt;
                if (Opt != null) {
                    UdpLimit = Opt.UdpLimit;
                    if (UdpLimit > 1472)
                        UdpLimit = 1472;
                }
                LogInit();
                Go(RC.Ok);
            }

            public override string ToString() {
                return "H=" + H + " " + base.ToString() + " UdpLimit=" + UdpLimit;
            }
        }

        sealed class InternalFullRequest : FullRequest
        {
            Task Caller;
            /// <summary>
            /// The response goes back to the caller as a continuation carrying this request's
            /// Rcode.
            /// </summary>
            public override void SendResponse() {
                Caller.Go(Rcode);
            }
            /// <summary>
            /// Requires at least one answer record.
            /// </summary>
            public Single GetAnswer() {
                return Answers.L[0].D;
            }
            /// <summary>
            /// Unlike ExternalRequest, this constructor does not start processing; the owner must
            /// call Go.
            /// </summary>
            public InternalFullRequest(QT T, Domain Name, FLAGBITS F, Task Cont)
                : base(T, Name, F) {
                Caller = Cont;
                LogInit();
            }
            public override void Log(string s) {
                Caller.Log(s);
            }
        }
    }
