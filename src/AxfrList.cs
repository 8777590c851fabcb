using System.Collections.Generic;

/* Collects the records of an AXFR transfer.
   The finishing SOA is not saved in this list.
   */

class AxfrList    
    {
    public List<DnsRecord> Records = new List<DnsRecord>();
    public bool Finished;
    bool First=true;

    /// <summary>
    /// Returns true once the closing SOA is seen. The opening SOA, being the first record, is kept.
    /// Records after the closing SOA in the same message are ignored.
    /// </summary>
    public bool Add(DnsRx Rx)
        {
        foreach (DnsRecord R in Rx.Section[0])
            {
            if (!First && R.T==QT.SOA)
                {
                Finished = true;
                return true;
                }
            First = false;
            Records.Add(R);
            }
        return false;
        }
    }
