using System;

class SecurityArg
{ public byte[] PublicKey;
}

// NaCl boxes for encrypted QRP.

static class Crypt
{ public static SecurityArg DecodeQuery( DnsRx Rx, byte[] ID ){ throw new NotImplementedException( "QRP: server on port 40 and the port-53 tunnel, client resolution through QRP name servers, NaCl encryption" ); }
  public static byte[] EncodeResponse( byte[] Plain, SecurityArg Sa ){ throw new NotImplementedException( "QRP: server on port 40 and the port-53 tunnel, client resolution through QRP name servers, NaCl encryption" ); }
  public static byte[] EncodeQuery( byte[] ServerPK, byte[] Plain, byte[] ID, int ServerToken ){ throw new NotImplementedException( "QRP: server on port 40 and the port-53 tunnel, client resolution through QRP name servers, NaCl encryption" ); }
  public static bool DecodeResponse( DnsRx Rx, byte[] ID, byte[] BoxNonce, byte[] Box, byte[] ServerPK ){ throw new NotImplementedException( "QRP: server on port 40 and the port-53 tunnel, client resolution through QRP name servers, NaCl encryption" ); }
}
