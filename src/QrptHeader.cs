/*
 * Wraps a tunnelled QRP request: it shares one tunnel listener and sends replies through the
 * wrapped header.
 */
using System.Net.Sockets;

class QrptHeader : QrpHeader
{
  public Header H;

  public QrptHeader(Header _H)
    : base(false)
  {
    H = _H;
    Tunnel = true;
    L = TunnelListener;  // QrptHeader singleton.
  }

  public override void SendBytes(byte[] Response)
  {
    H.SendBytes(Response);
  }

  static QrpListener TunnelListener = new QrpListener();
}
