/*
 * Enumerations and small types for the DNS packet code: result codes, option codes, record type
 * numbers, bit flags for data categories, DNSSEC algorithm and digest numbers, an interface that
 * tests a record type, and a struct pairing an option code with its raw bytes.
 */
using System;
using System.Security.Cryptography;

internal enum RC {
    Ok = 0, FormatError, ServerFail, NameError, NotImplemented, Refused,
    /// <summary>
    /// Truncated is set to -7 and the members after it count upward, so NoData is -1 and every
    /// local failure is negative, while 0 to 5 follow the DNS response codes.
    /// </summary>
    Truncated = -7, BadPacket, NotFound, NoRecurse, SendFail, Timeout, NoData
}

internal enum OPCODE { QUERY = 0 }

internal enum OC {
    Ping = 5, QRPT = 200, PingRadio = 65001
}

internal enum QRS {
    Ok = 0, ServerToken, Cookie
}

internal enum QRM {
    Setup = 1, Single, Multi, Encrypt
}

internal enum TP : byte {
    TCP = 1, UDP, QRP
}

internal enum QT {
    Null = 0,
    A = 1, NS = 2, CNAME = 5, SOA = 6, PTR = 12, HINFO = 13,
    MX = 15, TXT = 16, AAAA = 28, SRV = 33, DNAME = 39,
    OPT = 41, DS = 43, RRSIG = 46,
    NSEC = 47, DNSKEY = 48, NSEC3 = 50, NSEC3PARAM = 51,
    ANY = 255, CDS = 65531,

    TEST = 65358,

    /// <summary>
    /// The three negative members lie below every other member, so they never collide with a listed
    /// type number.
    /// </summary>
    AXFR = 252, ANY_ADDRESS = -1, QRP = -2, NxDomain = -3
}

internal enum DCAT : byte {
    Null = 0,
    /* Same as DAT from bottom: */
    PW = 1, W = 2, Glue = 4, Data = 8, Apex = 16, Anchor = 32,
    S = 64, SD = 128,
    ANY = PW + W + Glue + Data + Apex + Anchor,		/* Any type except S/SD */
    ANYQRP = 0xff,			/* Any type, including SD */
    /// <summary>
    /// ANY sums to 63, the six low flags; ANYWIRE is 1+2+64 = 67 and ANYDATA is 8+16 = 24.
    /// </summary>
    ANYWIRE = PW + W + S,
    ANYDATA = Data + Apex,
    All = ANYQRP, ANY_NS = ANYQRP, Raw = ANYQRP,
    /// <summary>
    /// These aliases are plain renamings of single flags, so a test against one matches its twin
    /// too.
    /// </summary>
    DnAuth = W, OA = Apex, OG = Data, OQ = PW, RD = W, Referral = Glue
}

internal enum Algorithm : int {
    RSAMD5 = 1, DH, DSASHA1, ECC,
    RSASHA1, DSANSEC3SHA1, NSEC3RSASHA1, RSASHA256,
    /// <summary>
    /// Counting from RSAMD5 = 1 puts RSASHA256 at 8, and RSASHA512 is pinned to 10, leaving 9
    /// without a member.
    /// </summary>
    RSASHA512 = 10,
    NACL = 204, NULL = 205
}

internal enum Nsec3Hash : int {
    SHA1 = 1
}

internal enum ZoneSource { AXFR, Signer, UnsignedFile, SignedFile }

internal enum DigestType : int {
    SHA1 = 1, SHA256 = 2, QRP = 201
}

internal enum AS { Insecure, Secure, Bogus, Pending }

internal interface NSECX {
    bool Test (QT T);
}

struct Option {
    public OC Code;
    public byte[] Data;
}
