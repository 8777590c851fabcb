using System.Net;
using System.Net.Sockets;

// For a request from an external host, the internal representation of the request packet IP header.

class UdpHeader : Header16
    {
    public EndPoint REP;               // remote address and port number.

    public override TP TP
        {
        get { return global::TP.UDP; }
        }

    public override EndPoint EP
        {
        get { return REP; }
        }

    public override void SendBytes(byte[] Response)
        {
        // One datagram back to the sender through the listening socket.
        L.Socket.SendTo(Response,REP);      // As simple as that!    
        }

    /// <summary>
    /// An any-address, port 0 endpoint of the right family, which ReceiveFrom overwrites with the
    /// sender's address.
    /// </summary>
    public UdpHeader(bool IPv6)
        {
        REP = new IPEndPoint(IPv6 ? IPAddress.IPv6Any : IPAddress.Any,0);          
        }
    }
