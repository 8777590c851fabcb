/*
 * Serves DNS over UDP, with one instance and one thread per bound address. The thread blocks on
 * ReceiveFrom, attaches a header carrying the sender's endpoint and passes each datagram to
 * Cache.Respond. Replies go back through SendResponse, sized to the request's UDP limit.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/* Note that there is a separate Udp Listener for IPv4 and IPv6. 
   */

    class UdpListener : Listener
    {

    virtual protected UdpHeader GetHeader()      // udp stream specialises
        {
        return new UdpHeader(IPv6);
        }

    protected bool IPv6;

    public override void SendResponse(ExternalRequest E , Header H)
        {
        int Limit = E.UdpLimit;
        // 512 bytes is the DNS UDP size that needs no EDNS, so any smaller limit is raised to it.
        if (Limit < 512) Limit = 512;
        DnsTx Tx = new DnsTx(Limit);
        Tx.PutResponse(E);
        byte[] B = Tx.TrimBuffer();
        H.SendBytes(B);
        }

    protected void Listen() 
        {
        while (true) 
            {
            // A fresh buffer is made for each datagram, since the previous one has been handed to
            // Cache.Respond.
            DnsRx Rx = new DnsRx(1024);
            try
                {
                try
                    {
                    UdpHeader H = GetHeader();
                    H.L = this;
                    Rx.H = H;
                    Rx.N = Socket.ReceiveFrom(Rx.Buffer,ref H.REP);
                    }
                catch (SocketException e)
                    {
                    if (Cache.Stopping) return;
                    Cache.Log("Udp Rx Socket exception " + e);         
                    }
                Cache.Respond(Rx);
                }
            catch (Exception ex)
                {
                Cache.Log("Udp Listener Exception " + ex);
                }
            }
        }

    public UdpListener(int Port,IPAddress Address)
        {
        IPv6 = Address.AddressFamily==AddressFamily.InterNetworkV6;
        try
            {
            Socket = new Socket(IPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
            EndPoint EP = new IPEndPoint(Address,Port);
            Socket.Bind(EP);
            new Thread(Listen).Start();
            }
        catch (Exception)
            {
            // The failure is logged only while Any_Address still holds ANY_ADDRESS.
            if (Cache.Any_Address == QT.ANY_ADDRESS) Cache.Log("Remote Client Udp failed to start IPv6=" + IPv6);
            }
        }

    /// <summary>
    /// Creates no socket and starts no thread.
    /// </summary>
    public UdpListener()
        {
        }
    }
