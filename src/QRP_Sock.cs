/*
 * Client side of the QRP transport; instances compare equal by name server address and tunnel
 * mode. Each query gets a random 12-byte ID registered in the shared Active map. The first send is
 * a Setup that fetches a server token; later queries go as Single requests, and long answers are
 * fetched with Multi follow-ups. Replies arrive through an asynchronous receive loop that looks up
 * the ID, optionally decrypts, and dispatches by opcode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

class QRP_Sock : Sock, IEquatable<QRP_Sock>
{
  public static Map<byte[], QRP_Query> Active = new Map<byte[],QRP_Query>(ByteComparer.Instance);
  Map<byte[], QRP_LinkInfo> LinkInfoMap = new Map<byte[], QRP_LinkInfo>(ByteComparer.Instance);
  DnsRx SRx;
  int SessionActive;
  byte[] LocalIP;
  public QRP_LinkInfo LinkInfo;
  bool GotToken;
  bool Tunnel;

  public QRP_Sock(NameServer _NS)
  {
    NS = _NS;
    Tunnel = NS.QRPdata.Port == 53;  // Heuristic.
  }

  public bool Equals(QRP_Sock x)
  {
    return BA.Equal(NS.IP, x.NS.IP) && Tunnel == x.Tunnel;
  }

  public void StartSession()
  {
    Connect();
    // Counts nested sessions, so LinkInfo hears only the first start and the last end.
    SessionActive++;
    if (SessionActive == 1)
      LinkInfo.StartSession();
  }

  public void EndSession()
  {
    SessionActive--;
    if (SessionActive == 0)
      LinkInfo.EndSession();
  }

  public byte[] GetID(QRP_Query Question)
  {
    for (; ; )
    {
      // Draws fresh IDs until an unused one is found, then reserves it for this query.
      byte[] ID = Random.Bytes(12);
      if (Active[ID] == null)
      {
        Active[ID] = Question;
        return ID;
      }
    }
  }

  // When DNS Replies get lost, queued queries live forever; limit that to 2 minutes.
  public static void CleanUp()
  {
    // Ticks are 100 ns each, so 1200000000 ticks is the 120 seconds a query may stay registered.
    long Now = DateTime.Now.Ticks;
    foreach (Map<byte[], QRP_Query>.Pair p in Active.S)
      if (Now - p.V.StartTicks > 1200000000L)
        Active.S.Remove(p);
  }

  public void Send(QRP_Query Question, bool CheckConnect)
  {
    if (CheckConnect)
      Connect();
    // Encryption is used only once a token is held and the server has a public key. Encrypted
    // queries omit the plain ID and token, so the header shrinks from 22 bytes (2 + 12 + 4 + 1 + 1
    // + 2) to 6.
    bool NS_Key = GotToken && NS.PublicKey != null;
    byte[] ID = GetID(Question);
    DnsTx Tx;
    if (!GotToken)
    {
      Tx = new DnsTx(14);
      Tx.Put16((int)QRM.Setup);
      Tx.PutBytes(ID);
    }
    else
    {
      // Pages requested per batch default to the link's in-flight limit.
      if (Question.Requested == 0)
        Question.Requested = LinkInfo.GetMaxInFlight();
      Tx = new DnsTx(NS_Key ? 6 : 22, Question.Sq);
      Tx.Put16((int)QRM.Single);
      if (!NS_Key)
      {
        Tx.PutBytes(ID);
        Tx.Put32(LinkInfo.ServerToken);
      }
      Tx.Put8(Question.Requested);
      Tx.Put8(0);
      // Advertises a 1400-byte buffer, the same size Listen allocates for receiving.
      Tx.Put16(1400);
    }
    Send(Tx.Buffer, ID);
  }

  public void FollowUp(SimpleQuery Sq, int FirstPage, byte Count)
  {
    QRP_Query Question = new QRP_Query(Sq, FirstPage, Count);
    Connect();
    bool NS_Key = NS.PublicKey != null;
    byte[] ID = GetID(Question);
    // The header is 16 bytes when encrypted (opcode 2, cookie 8, count 1, page 3, size 2), or 32
    // with the ID and token added.
    DnsTx Tx = new DnsTx(NS_Key ? 16 : 32, Question.Sq);
    Tx.Put16((int)QRM.Multi);
    if (!NS_Key)
    {
      Tx.PutBytes(ID);
      Tx.Put32(LinkInfo.ServerToken);
    }
    Tx.Put64(Question.Sq.AB.Cookie);
    Tx.Put8(Count);
    Tx.Put24(FirstPage);
    Tx.Put16(Question.Sq.AB.PageSize);
    Send(Tx.Buffer, ID);
  }

  static void ReceiveCallback(IAsyncResult ar)
  {
    if (Cache.Stopping)
      return;
    QRP_Sock S = (QRP_Sock)ar.AsyncState;
    lock (Cache.Workers)
    {
      try
      {
        if (S.Socket == null)
          return;
        DnsRx Rx = S.SRx;
        SocketError Error;
        // Listen is re-armed right after the receive completes and before the error check, so a
        // failed packet does not stop further receives.
        Rx.N = S.Socket.EndReceive(ar, out Error);
        S.Listen();
        if (Error != SocketError.Success)
          throw new SocketException((int)Error);
        // Tunnel replies start with a 27-byte header, which is skipped.
        if (S.Tunnel)
          Rx.Ix += 27;
        QRM M = (QRM)Rx.Read16();
        byte[] ID = Rx.ReadBytes(12);

        QRP_Query Q = Active[ID];
        if (Q == null)
          return;
        if (M == QRM.Encrypt)
        {
          byte[] BoxNonce = Rx.ReadBytes(12);
          byte[] Box = Rx.ReadBytes(Rx.N - Rx.Pos());
          if (!Crypt.DecodeResponse(Rx, ID, BoxNonce, Box, S.NS.PublicKey))
            return;
          M = (QRM)Rx.Read16();
        }
        if (Q != null)
        {
          S.LinkInfo.RecordPacket(Q, Rx.N);
          if (M == QRM.Setup)
          {
            Active.Remove(ID);
            S.GotToken = true;
            S.LinkInfo.ServerToken = Rx.Read32();
            byte Status = Rx.Read8();
            // Status codes below 10 count as success. The query is then resent, now as a Single
            // request that uses the token just stored.
            if (Status < 10)  // No error
            {
              Q.Sq.AB = null;
              S.Send(Q, true);
            }
            else
              Cache.Log("Unexpected Status Code " + (QRS)Status);
          }
          else if (M == QRM.Single)
          {
            S.EndSession();
            Active.Remove(ID);
            Q.ProcessResponse(RC.Ok, Rx);
          }
          else if (M == QRM.Multi)
          {
            // A Multi query stays registered until ProcessPartialResponse reports that it is
            // complete.
            if (Q.ProcessPartialResponse(Rx, S))
              Active.Remove(ID);
          }
        }
      }
      catch (Exception e)
      {
        Cache.Log("ReceiveCallback Exception " + e);
      }
    }
  }

  void Send(byte[] Query, byte[] ID)
  {
    if (GotToken && NS.PublicKey != null)
    {
      Query = Crypt.EncodeQuery(NS.PublicKey, Query, ID, LinkInfo.ServerToken);
    }
    if (Tunnel)
    {
      DnsTx Tx = new DnsTx(27 + Query.Length);  // Resize Query to make room for the tunnel header.
      Tx.PutTunnelHeader(false);
      Tx.PutBytes(Query);
      Query = Tx.Buffer;
    }
    Socket.Send(Query);
    LastActive = Cache.Clock;
  }

  void Listen()
  {
    LastActive = Cache.Clock;
    SRx = new DnsRx(1400);
    Socket.BeginReceive(
      SRx.Buffer, 0, SRx.Buffer.Length, SocketFlags.None,      // Arguments.
      new AsyncCallback(ReceiveCallback), this);  // Callback, State.
  }

  void Connect()
  {
    // A change of local address closes the socket and ends the session on the old link, so link
    // statistics stay per address.
    if (Socket != null && !BA.Equal(GetLocalIP, LocalIP))
    {
      if (SessionActive > 0)
        LinkInfo.EndSession();
      Close();
    }

    if (Socket == null)
    {
      Socket = GetSocket(false);
      Socket.Bind(GetAnyEndPoint(false));
      EndPoint EP = GetEndPoint(NS.QRPdata.Port);

      Socket.Connect(EP);
      Listen();
      LocalIP = GetLocalIP;
      // The token held so far seeds any newly created LinkInfo, so a rebind to a new address keeps
      // using it.
      int LiToken = GotToken ? LinkInfo.ServerToken : 0;

      LinkInfo = LinkInfoMap[LocalIP];
      if (LinkInfo == null)
      {
        LinkInfo = new QRP_LinkInfo();
        LinkInfo.ServerToken = LiToken;
        LinkInfoMap[LocalIP] = LinkInfo;
      }
      if (SessionActive > 0)
        LinkInfo.StartSession();
    }
  }

  public void Close()
  {
    if (Socket != null)
    {
      Socket.Close();
      Socket = null;
    }
  }
}
