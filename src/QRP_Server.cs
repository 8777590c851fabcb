/*
 * Serves the QRP transport over UDP. QrpHeader parses each request, checks the 4-byte server
 * token, decrypts when asked and clamps the client's page size and count. QrpListener then answers
 * with a setup reply or splits the DNS response into pages of that size. A bad token or an unknown
 * opcode becomes a setup reply carrying a fresh token. Every reply passes through
 * EncryptAndSendResponse, which encrypts when the request was encrypted and adds a tunnel header
 * in tunnel mode.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

class QrpHeader : UdpHeader
{
  bool IPv6;
  protected bool Tunnel;
  public QRM Opcode;
  public QRS Status;
  public byte[] ID;       // QRM.Setup - ClientId, QRM.Single & QRM.Multi - Query.Id.
  public ulong Cookie;    // QRM.Multi
  public byte Count;      // QRM.Single and QRM.Multi
  public int PageNum;     // QRM.Multi
  public int PageSize;    // QRM.Single and QRM.Multi
  public SecurityArg Sa;
  public bool Encrypt { get { return Sa != null; } }

  public QrpHeader(bool IPv6)
    : base(IPv6)
  {
    this.IPv6 = IPv6;
  }

  public override TP TP { get { return TP.QRP; } }
  public override bool HasPayload { get { return Opcode == QRM.Single || Opcode == QRM.Multi; } }

  public override byte[] GetPublicKey()
  {
    return Sa != null ? Sa.PublicKey : null;
  }

  public override void Read(DnsRx Rx)
  {
    Opcode = (QRM)Rx.Read16();
    ID = Rx.ReadBytes(12);
    // Setup requests carry only the 12-byte client ID, so nothing more is read.
    if (Opcode == QRM.Setup)
      return;
    byte[] TokenRead = Rx.ReadBytes(4);
    byte[] Token = Hashing.GetServerToken(REP);
    if (!BA.Equal(TokenRead, Token))
    {
      Opcode = QRM.Setup;
      Status = QRS.ServerToken;
    }
    else
    {
      if (Opcode == QRM.Encrypt)
      {
        Sa = Crypt.DecodeQuery(Rx, ID);
        // The real opcode follows inside the decrypted box.
        Opcode = (QRM)Rx.Read16();
      }
      if (Opcode == QRM.Single || Opcode == QRM.Multi)
      {
        int OffsetSize = IPv6 ? 40 : 20;
        // This overhead is subtracted from the 1500-byte ceiling: 20 or 40 by address family, plus
        // 40 or 70 by encryption, plus 27 in tunnel mode. Plain IPv4 gives 60, so a page is capped
        // at 1440.
        int HeaderSize = OffsetSize + (Encrypt ? 70 : 40);
        if (Tunnel)
          HeaderSize += 27;  // Tunnel header size.

        if (Opcode == QRM.Single)
        {
          Count = Rx.Read8();
          byte Padding = Rx.Read8();
          int BufferSize = Rx.Read16();
          PageSize = BufferSize - HeaderSize;
        }
        else
        {
          Cookie = Rx.Read64();
          Count = Rx.Read8();
          PageNum = Rx.Read24();
          PageSize = Rx.Read16();
        }
        // The cap is applied first, then the 510 floor. A client asking for 300 bytes gets 510,
        // and one asking for 4000 over plain IPv4 gets 1440.
        if (PageSize > 1500 - HeaderSize)
          PageSize = 1500 - HeaderSize;
        if (PageSize < 510)  // Try and keep *every* packet at same size against attacks.
          PageSize = 510;
        if (Count > 8)
          Count = 8;
      }
      else
        Opcode = QRM.Setup;
    }
  }

  public override int Write(DnsTx Tx)
  {
    Tx.CanOverflow = false;
    if (Opcode == QRM.Single)
    {
      Tx.Put16((int)Opcode);
      if (!Encrypt)
        Tx.PutBytes(ID);
      // Single replies write the opcode and, when unencrypted, the ID, then start at offset 0.
      // Multi replies return PageNum * PageSize, the byte offset of the first requested page.
      return 0;
    }
    else
      return PageNum * PageSize;
  }
}

class QrpListener : UdpListener
{
  bool Tunnel;
  
  public QrpListener(int Port, IPAddress Address)
    : base(Port, Address)
  {
  }

  public QrpListener()
    : base()
  {
    Tunnel = true;
  }

  protected override UdpHeader GetHeader()
  {
    return new QrpHeader(IPv6);
  }

  void SendSetupResponse(QrpHeader H)
  {
    DnsTx Tx = new DnsTx(19);
    Tx.Put16((int)QRM.Setup);
    if (!H.Encrypt)  // An encrypted reply carries the ID outside the box.
      Tx.PutBytes(H.ID);
    byte[] Token = Hashing.GetServerToken(H.REP);
    Tx.PutBytes(Token);
    Tx.Put8((byte)H.Status);
    EncryptAndSendResponse(Tx.TrimBuffer(), H);
  }

  public override void SendResponse(ExternalRequest E, Header _H)
  {
    QrpHeader H = (QrpHeader)_H;
    if (H.Opcode == QRM.Setup)
    {
      SendSetupResponse(H);
      return;
    }
    // ReqShift is the ID length that unencrypted replies repeat. ExcessReqBytes leading bytes of
    // the serialized response count in BigSize but are skipped in ResponseSize and when paging.
    int ReqShift = H.Encrypt ? 0 : 12;  // Remove ID if it was present.
    int ExcessReqBytes = H.Opcode == QRM.Single ? 2 + ReqShift : 0;  // One byte for PAD and another for FLAGS.
    DnsTx BigTx = new DnsTx(ExcessReqBytes + H.Count * H.PageSize);
    BigTx.PutResponse(E);
    byte[] Big = BigTx.Buffer;
    int BigSize = BigTx.Ix;
    int ResponseSize = H.PageNum * H.PageSize + BigSize - ExcessReqBytes;

    // A Single request whose whole response fits in one page plus 18 bytes is answered in one
    // datagram without paging.
    if (H.Opcode == QRM.Single && ResponseSize <= H.PageSize + 20 - 2)
    {
      EncryptAndSendResponse(BigTx.TrimBuffer(), H);
      return;
    }
    ulong Cookie = Cookie_Base + (ulong)H.Version;
    // The cookie is Cookie_Base plus the response version. A Multi request carrying any other
    // value gets a setup reply with status Cookie instead of pages.
    if (H.Opcode == QRM.Multi && Cookie != H.Cookie)
    {
      H.Status = QRS.Cookie;
      SendSetupResponse(H);
      return;
    }
    DnsTx Tx = new DnsTx(20 + ReqShift + H.PageSize);
    // Ceiling division: ResponseSize 2500 with PageSize 1000 gives 3 pages. Starting at PageNum 1
    // leaves 2, which is further limited by Count.
    int result_pages = 1 + (ResponseSize - 1) / H.PageSize;  // The total number of pages to send.
    int doing = result_pages - H.PageNum;  // The number of pages we can send.
    if (doing > H.Count)
      doing = H.Count;
    for (int page = 0; page < doing; page++)
    {
      Tx.Ix = 0;
      Tx.Put16((int)QRM.Multi);
      if (!H.Encrypt)
        Tx.PutBytes(H.ID);
      // Each page is cut from Big after the excess prefix. It is followed by the total size, the
      // cookie, the page count of this batch, the page number and the page size.
      int Offset = ExcessReqBytes + page * H.PageSize;
      int More = BigSize - Offset;
      if (More > H.PageSize)
        More = H.PageSize;
      Tx.PutSlice(Big, Offset, More);
      Tx.Put32(ResponseSize);
      Tx.Put64(Cookie);
      Tx.Put8((byte)doing);
      Tx.Put24(H.PageNum + page);
      Tx.Put16(H.PageSize);
      EncryptAndSendResponse(Tx.TrimBuffer(), H);
    }
  }

  void EncryptAndSendResponse(byte[] Response, QrpHeader H)
  {
    if (H.Encrypt)
    {
      Response = Crypt.EncodeResponse(Response, H.Sa);
    }
    if (Tunnel)
    {
      DnsTx Tx = new DnsTx(27 + Response.Length);
      Tx.PutTunnelHeader(true);
      Tx.PutBytes(Response);
      Response = Tx.Buffer;
    }

    H.SendBytes(Response);
  }

  static ulong Cookie_Base = Random.Number64();
}
