using System;
using System.IO;
using System.Collections.Generic;

// Reads zone files (master file text form, RFC 1035 section 5).

sealed class ZoneFile : DnsDataInput
{ public static List<DnsRecord> Read( TextReader Input, Domain Origin ){ throw new NotImplementedException(); }
  public static Domain ParseName( string s ){ throw new NotImplementedException(); }
  public override void    RRDataStart(){ throw new NotImplementedException(); }
  public override bool    RRDataMore(){ throw new NotImplementedException(); }
  public override void    RRDataCheck(){ throw new NotImplementedException(); }
  public override byte    Read8(){ throw new NotImplementedException(); }
  public override ushort  Read16(){ throw new NotImplementedException(); }
  public override int     Read32(){ throw new NotImplementedException(); }
  public override ulong   Read64(){ throw new NotImplementedException(); }
  public override UInt32  ReadTime(){ throw new NotImplementedException(); }
  public override Domain  ReadName(){ throw new NotImplementedException(); }
  public override byte[]  ReadBytes(){ throw new NotImplementedException(); }
  public override byte[]  ReadBytes(int N){ throw new NotImplementedException(); }
  public override UInt32  ReadIpAddress(){ throw new NotImplementedException(); }
  public override byte[]  ReadAAAA(out long Scope){ throw new NotImplementedException(); }
  public override byte[]  ReadString(){ throw new NotImplementedException(); }
  public override byte[]  ReadBase64(){ throw new NotImplementedException(); }
  public override byte[]  ReadBase32DC(){ throw new NotImplementedException(); }
  public override QT      ReadType(){ throw new NotImplementedException(); }
  public override byte[]  ReadTypeBitMap(){ throw new NotImplementedException(); }
  public override byte[]  ReadHex(){ throw new NotImplementedException(); }
  public override byte[]  ReadSalt(){ throw new NotImplementedException(); }
  public override byte[]  ReadExtHex(){ throw new NotImplementedException(); }
  public override byte[]  ReadTestData(){ throw new NotImplementedException(); }
  public override Algorithm ReadAlgorithm(){ throw new NotImplementedException(); }
  public override byte[]  ReadDigest(Algorithm Alg,out DigestType DT){ throw new NotImplementedException(); }
  public override int     Pos(){ throw new NotImplementedException(); }
}
