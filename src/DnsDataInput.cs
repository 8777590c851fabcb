/*
 * Declares the reader that record parsers use to pull the fields of resource record data from some
 * input, with one read method per kind of field, from fixed-width integers and times to names,
 * addresses and several textual byte encodings.
 */
using System;

abstract class DnsDataInput
    {
    public abstract void    RRDataStart();
    public abstract bool    RRDataMore();
    public abstract void    RRDataCheck();
    public abstract byte    Read8();
    public abstract ushort  Read16();
    public abstract int     Read32();
    public abstract ulong   Read64();
    public abstract UInt32  ReadTime();
    public abstract Domain  ReadName();
    public abstract byte[]  ReadBytes(); 
    public abstract byte[]  ReadBytes(int N);
    public abstract UInt32  ReadIpAddress();
    public abstract byte[]  ReadAAAA(out long Scope);
    public abstract byte[]  ReadString();
    public abstract byte[]  ReadBase64();
    public abstract byte[]  ReadBase32DC();
    public abstract QT      ReadType();
    public abstract byte[]  ReadTypeBitMap();
    public abstract byte[]  ReadHex();
    public abstract byte[]  ReadSalt();
    public abstract byte[]  ReadExtHex();
    public abstract byte[]  ReadTestData();
    public abstract Algorithm ReadAlgorithm();
    /// <summary>
    /// The digest type comes back through DT alongside the bytes, and the caller supplies Alg.
    /// </summary>
    public abstract byte[]  ReadDigest(Algorithm Alg,out DigestType DT);
    public abstract int     Pos();
    }
