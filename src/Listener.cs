using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

// Sends response packets back to the external client.

internal abstract class Listener {
  public Socket Socket;

  public abstract void SendResponse(ExternalRequest E, Header H);

  public virtual void Close() {
    if (Socket != null) Socket.Close();
  }


  // Generator, start listeners
  // /////////////////////////////////////////

  public static void Start() {
    NetworkInterface[] N = NetworkInterface.GetAllNetworkInterfaces();
    foreach (NetworkInterface Interface in N) {
      bool Ignore = false;
      // IsReceiveOnly can throw on some platforms. A failure leaves Ignore false, so the interface
      // is still bound.
      try { Ignore = Interface.IsReceiveOnly; } catch (Exception) {}
      if (Ignore) continue;
      IPInterfaceProperties IPS = Interface.GetIPProperties();
      UnicastIPAddressInformationCollection UIPC = IPS.UnicastAddresses;

      // Each unicast address, IPv4 or IPv6, gets its own UDP listener on port 53 and its own QRP
      // listener on port 40.
      foreach (UnicastIPAddressInformation Unicast in UIPC) {
        Listeners.Add(new UdpListener(53, Unicast.Address));
        Listeners.Add(new QrpListener(40, Unicast.Address));
      }
    }

    // TCP is not bound per address: there is one listener for IPv4 (i == 0) and one for IPv6 (i ==
    // 1).
    for (int i = 0; i < 2; i++) {
      bool IPv6 = i == 1;
      Listeners.Add(new TcpListener(53, IPv6));
    }
  }

  public static void CheckTimeout(long Now) {
    // Count is read outside the lock only to skip locking when no TCP connection is open.
    if (TcpListeners.Count > 0) {
      lock (TcpListeners)
        foreach (TcpListener x in TcpListeners)
          if (Now > x.TimeoutEnd) x.Close();
    }
  }

  public static void Stop() {
    foreach (Listener x in Listeners) x.Close();
    foreach (TcpListener x in TcpListeners) x.Close();
  }

  protected static readonly Set<TcpListener> TcpListeners = new Set<TcpListener>();
  private static List<Listener> Listeners = new List<Listener>();
}

internal abstract class Header {
  // ///////////////////////// Header Abstract class ////////////////////
  // This section of the class handles various miscellaneous actions
  // that can be done by anything in the query logic.

  // These actions can be added to as you like. The actions themselves may
  // concern the sending of network queries, or the sending of responses
  // to the client.

  // The reason for having a general approach to actions is that the query
  // logic is highly recursive, composing lots of different partial actions
  // together.

  // Listener with access to the socket
  public Listener L;

  public abstract EndPoint EP { get; }

  // Read from packet contents.
  public abstract void Read(DnsRx Rx);

  // Write packet contents.
  public abstract int Write(DnsTx Tx);

  // Get the packet type.
  public abstract TP TP { get; }

  // Cache sweep version, for marking records in particular headers, so
  // that we can put them away efficiently. It's not very efficient to put
  // a cache update record away in the cache immediately, for each record.
  public long Version;

  // Send response packet back to the client.
  public virtual void SendResponse(ExternalRequest E) {
    L.SendResponse(E, this);
  }

  /// <summary>
  /// The default does nothing; only subclasses that override it send raw bytes.
  /// </summary>
  public virtual void SendBytes(byte[] Response) {}


  // Test flag for packet types that wrap a packet for transfer to a secure private network
  public virtual bool HasPayload { get { return true; } }

  // Get peer's public key, if the packet is a secure wrapper
  public virtual byte[] GetPublicKey() { return null; }
  public override string ToString() { return base.ToString() + " " + EP.ToString(); }
}

// Packets that start with a 16-bit header word.

internal abstract class Header16 : Header {
  /// <summary>
  /// First 16-bit word of the packet, kept as read and written back unchanged.
  /// </summary>
  protected ushort ah;
  public override void Read(DnsRx Rx) { ah = Rx.Read16(); }
  public override int Write(DnsTx Tx) { Tx.Put16(ah); return 0; }
}

// Prepend a two byte length to the standard packet, for TCP Dns usage.
internal class TcpHeader : Header16 {
  public override TP TP { get { return global::TP.TCP; } }
  /// <summary>
  /// Taken from the connected socket, so L must be set before EP or ToString is used.
  /// </summary>
  public override EndPoint EP { get { return L.Socket.RemoteEndPoint; } }

  public override int Write(DnsTx Tx) {
    // The base Write is not called because the two-byte length prefix must come before the header
    // word.
    Tx.Put16(0); // Leave blank for length writing by TCP transport trailer.
    Tx.Put16(ah);
    return 0;
  }
}
