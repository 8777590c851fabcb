/*
 * Serves DNS over TCP, where every message carries a two-byte length prefix. The instance built
 * with a port only accepts connections, creating one instance per accepted socket that registers
 * itself in TcpListeners. Each connection reads the prefix, then the body, hands the message to
 * Cache.Respond and loops; replies queue in SendQ and go out one at a time, with callbacks holding
 * the TcpListeners lock.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;

/* TCP support for remote clients.

   Since it is for remote clients only there is no recursion that could cause deadlock.
   Therefore the lock is left on during the synchronous parts of ReceiveCallback, 
   which simplifies the code and allows for much better TCP performance than when 
   the connection lock is held for only parts of the longer asynchronous (network) calls.
   */

sealed class TcpListener : Listener
    {
    int PacketLength;
    DnsRx Rx;
    public long TimeoutEnd;
    bool Sending;
    Queue<byte[]> SendQ = new Queue<byte[]>();

    public override void SendResponse(ExternalRequest E , Header H)
        {
        // SendNext overwrites the first two bytes with the message length, so the trimmed buffer
        // starts with room for that prefix.
        DnsTx Tx = new DnsTx(65537);
        Tx.PutResponse(E);
        byte[] B = Tx.TrimBuffer();
        SendQ.Enqueue(B);
        SendNext();
        }

    void SendNext()       // must have the TcpListeners lock
        {
        // Only one BeginSend is outstanding at a time; SendCallback clears Sending and starts the
        // next queued reply.
        if (Sending || SendQ.Count==0) return;
        Sending=true;
        byte[] B = SendQ.Dequeue();
        TimeoutEnd = DateTime.Now.Ticks + TimeSpan.TicksPerSecond*30;
        int Len = B.Length - 2;
        // The length is big-endian: a 300-byte buffer gives Len 298, so B[0]=1 and B[1]=42.
        B[0] = (byte)(Len/256);
        B[1] = (byte)(Len%256);
        Socket.BeginSend(B,0,B.Length,SocketFlags.None,new AsyncCallback(SendCallback),this);
        }

    static void SendCallback(IAsyncResult ar)
        {
        TcpListener L = (TcpListener)ar.AsyncState;
        lock (TcpListeners) 
            {
            try
                {
                L.Socket.EndSend(ar);
                L.Sending = false;
                L.SendNext();
                }
            catch (Exception e)
                {
                    Cache.Log("TcpListener Send Exception" + e);
                }
            }
        }

    void Listen()
        {
        Socket.Listen(1000);
        Socket.BeginAccept(new AsyncCallback(AcceptCallback), this);
        }
 
    public static void AcceptCallback(IAsyncResult ar)
        {
        if (Cache.Stopping) return;
        TcpListener L = (TcpListener)ar.AsyncState;
        try
            {
            Socket S = L.Socket.EndAccept(ar);
            new TcpListener(S);
            }
        catch (Exception e)
            {
            Cache.Log("Tcp End Accept Exception " + e.ToString());
            }
        // Accepting resumes even after a failed accept, until Close sets the socket to null.
        if (L.Socket != null) 
            L.Socket.BeginAccept(new AsyncCallback(AcceptCallback), L);
        }

    public TcpListener(Socket s)
        {
        Socket = s;
        // Rx starts as a two-byte buffer that holds only the length prefix.
        Rx = new DnsRx(2);
        TimeoutEnd = DateTime.Now.Ticks + TimeSpan.TicksPerSecond*30;
        lock (TcpListeners) 
            {
            TcpListener L = TcpListeners[this]; // only because it keeps itself alive
            }
        Receive();
        }

    void Receive()       // must have the TcpListeners lock
        {   
        // While the prefix is incomplete, only the bytes still missing from it are requested;
        // after that, only the rest of the body, so a read never runs into the next message.
        int Space = PacketLength==0 ? 2-Rx.N : Rx.Buffer.Length-Rx.N;
        Socket.BeginReceive(Rx.Buffer, Rx.N , Space , SocketFlags.None ,new AsyncCallback(ReceiveCallback), this);
        }
        
    static void ReceiveCallback(IAsyncResult ar)
        {
        TcpListener L = (TcpListener)ar.AsyncState;
        lock (TcpListeners) 
            {
            L.Respond(ar);       
            }
        }

    void Respond(IAsyncResult ar)     // must have the TcpListeners lock
        {
        if (Socket == null) 
            {
            return;
            }
        try
            {
            int Got = Socket.EndReceive(ar);
            Rx.N += Got;
            // Zero bytes means the peer closed its side, and no further receive is started.
            if (Got == 0)
                {
                return;
                }           
            // Once the prefix is complete, it is read from position 0 and the buffer is replaced
            // with one sized to the body.
            if (PacketLength==0 && Rx.N==2)
                {
                Rx.Ix = 0;
                PacketLength = Rx.Read16();
                Rx.Buffer = new byte[PacketLength];
                Rx.N = 0;
                Receive();
                }
            else if (Rx.N == PacketLength)
                {
                TcpHeader H = new TcpHeader();
                // The header points back at this connection so the reply returns through
                // SendResponse; the state then resets to await the next prefix on the same
                // connection.
                H.L = this;
                Rx.H = H;
                Cache.Respond(Rx);
                PacketLength = 0;
                Rx = new DnsRx(2);
                Receive();
                }
            else
                {
                Receive();
                }
            }
        catch(Exception e)
            {         
            Cache.Log("Tcp Respond exception" +e );
            Close();
            }
        }

    public override void Close()
        {
        lock (TcpListeners) 
            {
            if (Socket != null)
                {
                Socket.Close(); 
                Socket = null;  
                // The listening instance never sets TimeoutEnd, so it is not removed here.
                if (TimeoutEnd != 0 && ! Cache.Stopping) TcpListeners.Remove(this);
                }   
            }
        }

    public TcpListener(int Port,bool IPv6)
        {
        try
            {
            Socket = new Socket(IPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
            EndPoint EP = new IPEndPoint(IPv6 ? IPAddress.IPv6Any : IPAddress.Any,Port);
            Socket.Bind(EP);
            Listen();
            }
        catch (Exception)
            {
            Cache.Log(IPv6 ? "IPv6 not available" : "IPv4 not available");
            // Any_Address is set to the record type of the other family: A when IPv6 fails and
            // AAAA when IPv4 fails.
            Cache.Any_Address = IPv6 ? QT.A : QT.AAAA;
            }
        }
    }
