/*
 * Checks a DNS zone-file reader against one master-file text, then round-trips the parsed records
 * through Loader.SaveToFile and reads them back. ReadZone parses the constant with zf.test as
 * origin, and Find returns the first record with a given name and type. The save test changes the
 * working directory, so its collection disables parallel runs.
 */
using System.IO;
using System.Text;
using System.Collections.Generic;

// The round trip changes the current directory: run it alone.
[CollectionDefinition( "ZoneFile cwd", DisableParallelization = true )]
public class ZoneFileCwd { }

[Collection( "ZoneFile cwd" )]
public class ZoneFileTests
{
  /// <summary>
  /// Owners left blank take the previous line's owner, TTL and class may come in either order, and
  /// \065 is a decimal escape that reads as 'A'.
  /// </summary>
  const string Zone = @"$ORIGIN zf.test.
$TTL 3600
@       IN SOA ns1 hostmaster.zf.test. (
                2026121101 ; serial
                7200 900 1209600
                300 )      ; minimum
        IN NS   ns1
        MX      10 mail.zf.test.
        TXT     ""v=spf1 mx -all"" ""a \""q\"" \065""
ns1     300 IN A 192.0.2.1
www     IN 600 A 192.0.2.10
; a comment line
        IN AAAA 2001:db8::10
web     IN CNAME www
*.wild  IN A    192.0.2.99
_sip._udp IN SRV 10 60 5060 www
host    IN HINFO ""PC"" Linux
dskey   IN DS 60485 5 1 ( 2BB183AF5F22588179A53B0A98631FAD1A292118 )
@       IN DNSKEY 256 3 5 ( AQOeiiR0GOMYkDshWoSKz9XzfwJr1AYtsmx3TGkJaNXVbfi/
          2pHm822aJ5iI9BMzNXxeYCmZDRD99WYwYqUSdjMmmAphXdvxegXd/M5+X7OrzKBaMbCVdFLU
          Uh6DhweJBjEVv5f2wwjM9XzcnOf+EPbtG9DMBmADjFDc2w/rljwvFw== ) ; key id = 60485 (RFC 4034 5.4)
@       RRSIG A RSASHA1 2 3600 20040509183619 20040409183619 2642 zf.test. AQID
0p9mhaveqvm6t7vbl5lop2u3t2rp3tom NSEC3 1 1 12 aabbccdd (
          2T7B4G4VSA5SMI47K61MV5BV1A22BOJR MX DNSKEY NS SOA NSEC3PARAM RRSIG )
$ORIGIN sub.zf.test.
x       A       192.0.2.7
";

  static List<DnsRecord> ReadZone(){ return ZoneFile.Read( new StringReader( Zone ), ZoneFile.ParseName( "zf.test" ) ); }

  /// <summary>
  /// Returns null when nothing matches, so the NotNull checks below prove that the line was parsed.
  /// </summary>
  static DnsRecord Find( List<DnsRecord> L, string Name, QT T )
  { return L.Find( r => r.Name == ZoneFile.ParseName( Name ) && r.T == T );
  }

  [Fact]
  public void ReadsTheZoneText()
  { List<DnsRecord> L = ReadZone();
    // Sixteen records: the directives, the comment line and the continuation lines add none.
    Assert.Equal( 16, L.Count );
    SOA S = (SOA)Find( L, "zf.test", QT.SOA ).D;
    Assert.Equal( 2026121101, S.SERIAL );
    Assert.Equal( 300, S.MINIMUM );
    Assert.Equal( ZoneFile.ParseName( "ns1.zf.test" ), S.D );
    // The NS line has no TTL of its own, so it takes the $TTL value of 3600.
    Assert.Equal( 3600, Find( L, "zf.test", QT.NS ).D.TTL );
    Assert.Equal( ZoneFile.ParseName( "mail.zf.test" ), ( (MX)Find( L, "zf.test", QT.MX ).D ).D );
    TXT X = (TXT)Find( L, "zf.test", QT.TXT ).D;
    Assert.Equal( "v=spf1 mx -all", Encoding.ASCII.GetString( X.A[0] ) );
    Assert.Equal( "a \"q\" A", Encoding.ASCII.GetString( X.A[1] ) );
    Assert.Equal( 0xC000020AU, ( (A)Find( L, "www.zf.test", QT.A ).D ).D );
    Assert.Equal( 600, Find( L, "www.zf.test", QT.A ).D.TTL );
    Assert.Equal( 300, Find( L, "ns1.zf.test", QT.A ).D.TTL );
    Assert.Equal( "20010DB8000000000000000000000010", BA.Hex( Find( L, "www.zf.test", QT.AAAA ).D.Bytes ) );
    Assert.Same( Label.Wildcard, Find( L, "*.wild.zf.test", QT.A ).Name.L );
    Assert.NotNull( Find( L, "_sip._udp.zf.test", QT.SRV ) );
    Assert.NotNull( Find( L, "host.zf.test", QT.HINFO ) );
    Assert.NotNull( Find( L, "x.sub.zf.test", QT.A ) );
    DS D = (DS)Find( L, "dskey.zf.test", QT.DS ).D;
    Assert.Equal( 60485, D.KeyTag );
    Assert.Equal( DigestType.SHA1, D.DT );
    Assert.Equal( 20, D.Digest.Length );
    // The key tag computed from the DNSKEY data must equal the tag that the DS record names.
    Assert.Equal( 60485, ( (DNSKEY)Find( L, "zf.test", QT.DNSKEY ).D ).KeyTag );
    RRSIG R = (RRSIG)Find( L, "zf.test", QT.RRSIG ).D;
    Assert.Equal( Algorithm.RSASHA1, R.Alg );
    Assert.Equal( "20040509183619", DateConv.Format( R.SignatureExpiration ) );
    NSEC3 N = (NSEC3)Find( L, "0p9mhaveqvm6t7vbl5lop2u3t2rp3tom.zf.test", QT.NSEC3 ).D;
    Assert.Equal( "aabbccdd", BA.Hex( N.Salt ).ToLower() );
    Assert.Equal( "2t7b4g4vsa5smi47k61mv5bv1a22bojr", Hashing.ToExtHexStr( N.Hash ) );
    Assert.True( N.Test( QT.NSEC3PARAM ) && !N.Test( QT.A ) );
  }

  [Fact]
  public void GenericFormWrittenBySaveToFileReadsBackEqual()
  { List<DnsRecord> L = ReadZone();
    L.Add( new DnsRecord( Domain.Root, L[0].D ) );   // Written as <root>. (the saved copy of a slave of the root)
    Domain Origin = ZoneFile.ParseName( "zf.test" );
    string Old = Directory.GetCurrentDirectory();
    string Tmp = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );
    Directory.CreateDirectory( Tmp );
    try
    { Directory.SetCurrentDirectory( Tmp );
      Loader.SaveToFile( Origin, L );
      // SaveToFile writes under the temporary working directory set above.
      string Text = File.ReadAllText( @"dns\zf.test.axfr" );
      // The A record is saved in the generic form: type number, a data length of 4, then the hex.
      Assert.Contains( @"TYPE1 \# 4 C000020A", Text );
      List<DnsRecord> Back = ZoneFile.Read( new StringReader( Text ), Origin );
      Assert.Equal( L.Count, Back.Count );
      // The comparison is index by index, so the read must keep the saved order.
      for ( int i = 0; i < L.Count; i++ ) Assert.True( L[i].Equals( Back[i] ), L[i].ToString() );
    }
    finally { Directory.SetCurrentDirectory( Old ); Directory.Delete( Tmp, true ); }
  }

  [Fact]
  public void NamesAreLowercaseAbsoluteAndEscaped()
  { Domain D = ZoneFile.ParseName( "A\\.b.Example.TEST." );
    Assert.Equal( "a.b", Encoding.ASCII.GetString( D.L ) );
    // Assert.Same passes only when parsing the same name returns the same Domain instance.
    Assert.Same( ZoneFile.ParseName( "example.test" ), D.Parent );
    Assert.Same( Domain.Root, ZoneFile.ParseName( "." ) );
    Assert.Same( Domain.Root, D.Parent.Parent.Parent );
  }
}
