using System;

class PrimeFactory
{ public vlong find_prime( vlong start ){ throw new NotImplementedException( "Zone signing: ZoneSigner keys, DS, DNSKEY, CDS, NSEC or NSEC3 and RRSIGs served" ); }
}
