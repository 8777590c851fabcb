using System;
using System.Collections.Generic;

/*  When "our" Zone is a copy of another server's zone, we run 1 AXFR transfer every REFRESH seconds,
    or every RETRY seconds if the previous transfer failed.

    The SOA is looked up first, and the transfer is requested from the server it names.
    The transferred zone is loaded and saved to a file.
    */

class Axfr : Task
    {
    /// <summary>
    /// Each Axfr adds itself here in its constructor, and Run polls every entry on each call.
    /// </summary>
    static List<Axfr> L = new List<Axfr>();

    InternalFullRequest FR;
    MergeRequest MR;
    bool Running;
    int NextRun;
    SOA S;

    static public void Run()
        {
        foreach (Axfr A in L)
            {
            // Running and NextRun are tested and set under the Cache.Workers lock, so a due
            // transfer is started only once.
            lock (Cache.Workers)
                {
                Cache.SetClock();
                if (!A.Running && Cache.Clock >= A.NextRun)
                    {
                    A.Running = true;
                    A.Go(RC.Ok);
                    }
                }
            }
        }
 
    public Axfr(Domain Zone) : base (QT.AXFR,Zone)
        {
        NextRun = Cache.Clock + Random.Number(10);   // try to spread them
        L.Add(this);
        }

    /// <summary>
    /// Clears FR and MR so the next run starts again with the SOA query. S is kept, so later
    /// schedules still use its REFRESH and RETRY.
    /// </summary>
    void Finished(bool Ok)         // called when all done 
        {
        Running = false;
        FR = null;
        MR = null;
        // With no SOA yet this is 601 seconds, and the dither then subtracts Random.Number(120).
        int NRSec = (S==null ? 600 : Ok ? S.REFRESH : S.RETRY) + 1;
        NRSec -= Random.Number(NRSec/5);     // dither to avoid sync with other servers over time
        NextRun = Cache.Clock + NRSec;
        }

    /// <summary>
    /// Steps across calls: the first asks for the SOA, the second asks the server named in that SOA
    /// for the AXFR, and the third loads the result. Any non-Ok status ends the run as failed.
    /// </summary>
    public override void Go(RC Status)   // do steps until blocked
        {
        if (Status != RC.Ok)
            {
            Finished(false);
            }
        else if (FR == null)
            {
            FLAGBITS Bits = new FLAGBITS();
            Bits.RD = true;
            FR = new InternalFullRequest(QT.SOA,Name,Bits,this);
            FR.Go(RC.Ok);
            }
        else if (MR == null)
            {
            S = (SOA)FR.GetAnswer();
            Log("Got SOA " + S);
            NameServer N = new NameServer(Name,S.D,3600);
            MR = new MergeRequest(N,QT.AXFR,Name,this);
            }
        else
            {
            bool Ok = false;
            AxfrList L = MR.AxfrResult;
            // Only a transfer that reached its closing SOA is loaded and saved. A partial one
            // counts as failed and is retried after RETRY.
            if (L != null && L.Finished)
                {
                Loader.LoadZone(Name,L.Records,ZoneSource.AXFR);
                Loader.SaveToFile(Name,L.Records);
                Ok = true;
                }
            Finished(Ok);
            }
        }
 
    public override bool OkToContinue()         
        {
        return true;
        }

    public override bool Contains(QT T,Domain Question,DCAT Mask)       // can't cache AXFR requests
        {
        return false;
        }

    public override void Log(string s)
        {
        Cache.Log("Axfr[" + Name + "] " + s);
        }
    }
