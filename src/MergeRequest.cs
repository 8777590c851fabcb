using System;
using System.Collections.Generic;
using GdnsLib;

/// <summary>
/// One question (T, Name) sent to NS. Equality uses only T and Name, so Cache.Workers matches
/// requests for the same question whatever their server or Mask. Cont is resumed when the request
/// finishes.
/// </summary>
sealed class MergeRequest : Task, IEquatable<MergeRequest>
{ public NameServer NS;

  Task Cont;
  MergeRequest Next;
 
  /* Query state */

  public bool Finished;
  public bool Edns; // True if we should send Edns queries
  public bool UseCase; // True if we should randomise case in queries

  bool Working; // True if this merge request is doing network io.
  public long TimeoutEnd; // MergeRequests with oustanding network requests are checked when they should timeout.

  SimpleQuery CurQuery;
  
  byte Outstanding; // Number of SimpleQueries which are in progress.
  public byte RecvCount; // Number of messages received from Queries.
  byte Continue; 
  byte TimeoutCount; // Number of queries which have "timed out".

  public AxfrList AxfrResult;

  /* Query results */
  public Response CurrentResponse; // We are building a new CurrentResponse from received data.
  public Response Result; // A Result being a complete Response, with all records checked.
  public Response PartialResult; // A partially checked Response.
  public RC Rcode;

  int ZeroBits; // Entropy of Response(s) that we don't know anything about.
  int Processed; // Number of responses processed.
  readonly long StartVersion; // Used with GetVersion to check for changes in cached data.

  CI_Set RcodeCheck; // For Ci checking of Rcode.
  Set<RR> RRs; // For finding unique RR.
  Set<RRset> RRsets; // To find unique RRsets.
  Set<Domain> GlueNames; // Only glue names are cached.
  bool HasWildcard; // For DCAT determination
  bool HasNsec;

  public MergeRequest( NameServer _NS, QT _T, Domain _Name, Task _Cont ) : base( _T, _Name )
  { 
    StartVersion = Cache.Version;
    NS = _NS;
    Cont = _Cont;
    Mask = _Cont.Mask;
    Edns = true;
    UseCase = true;
    InitConverge();
    Cache.TotalMergeRequest++;
    Cont.Log( "MergeRequest  Name=" + Name + " T=" + T );
    // Work starts in the constructor, so the request may already be Finished when construction
    // returns.
    Go( RC.Ok );
  }

  public bool Equals( MergeRequest x )
  { return this.T == x.T && this.Name == x.Name; }

  public override int GetHashCode() { return (int)T + Name.GetHashCode(); }


  /// <summary>
  /// Each read resets TimeoutEnd, to 2.9 s ahead for TCP and 1 s otherwise. This includes reads
  /// made only for logging. AXFR switches the name server to TCP permanently.
  /// </summary>
  public TP Protocol
  { get
    { TP p = NS.Protocol;
      if ( T == QT.AXFR && p == TP.UDP )
      { p = TP.TCP; NS.Protocol = TP.TCP; }
      TimeoutEnd = System.DateTime.Now.Ticks + ( p == TP.TCP ? 29000000L : 10000000L );
      return p;
    }
  }

  /// <summary>
  /// If Cache.Workers yields this request, it does the network io itself. Otherwise it is linked
  /// after the worker and is continued by the worker's Finish. Returns true when queued.
  /// </summary>
  public bool Wait()
  { MergeRequest W = Cache.Workers[ this ];
    if ( W == this )
    { Working = true;
      return false;
    }
    Log( "Queued " + Name + " " + T + " BW=" + NS.Bailiwick );
    W.Log( "Is worker" );
    Next = W.Next;
    W.Next = this;
    return true;
  }

  /// <summary>
  /// A second call does nothing. Every request chained on Next receives the same Rcode.
  /// </summary>
  public void Finish( RC Rcode )
  { if ( Finished ) return;
    Finished = true;
    if ( Working )
    { Working = false;
      // Only the worker removes the entry, so a queued request never removes the worker's
      // registration.
      Cache.Workers.Remove( this ); 
    }
  
    // Garbage collection.
    RRs = null; RRsets = null; RcodeCheck = null;
    CurrentResponse = null; Result = null; NS = null; Name = null;

    // Actually Cont.Go may call Finish, hence need iteration rather than simple recursion.
    for ( MergeRequest X = this, N; X != null; X = N )
    { N = X.Next; X.Next = null;
      X.Log( "Continuing [" + X.Cont.Name + " " + X.Cont.T + "] Rcode=" + Rcode );
      X.Cont.Go( Rcode );
      X.Cont = null;
    }
  }

  public override void Go( RC Status ) // Alarm!
  { int Action = 0;

    if ( Finished ) return;

    // On a UDP timeout with case randomisation on, the request falls back and restarts instead of
    // counting the timeout.
    if ( Status == RC.Timeout && Protocol == TP.UDP && UseCase )
    { Fallback();
    }
    else if ( Status == RC.Timeout )
    { if ( Protocol == TP.QRP && CurQuery.ProgressOk() )
      { // QRP is making progress.
        return;
      }
      Log( "Timeout : incrementing TimeoutCount" );
      Outstanding--;
      TimeoutCount++;
      Cache.TotalTimeout++;
      // Give up after 4 timeouts with no reply at all. With replies, give up once timeouts reach 8
      // and exceed the replies: with RecvCount 5, the 8th timeout fails.
      if ( TimeoutCount >= 4 && RecvCount == 0 || TimeoutCount > RecvCount && TimeoutCount >= 8 )
      { Cache.TotalTimeout += Outstanding - TimeoutCount;
        // Give up (too many timeouts).
        Finish( RC.ServerFail );
        return;
      }
      // PA.Discard is 1, so one replacement query is sent unless Outstanding is zero below.
      Action = PA.Discard;
    }
    else if ( Status != RC.Ok )
    { Finish( Status );
      return;
    }

    byte[] IP = NS.Resolve( this );
    // A null IP means the name server address is still being resolved. Resolve itself reports
    // failure through Go.
    if ( IP == null ) { return; }

    // Cached data already answers the question, so no query is sent.
    if ( Name.Check( T, Mask ) )
    { Finish( RC.Ok ); return; }

    if ( !Working && Wait() ) return;

    if ( Outstanding == 0 )
    { if ( Protocol != TP.UDP )
      { Action = 1; }
      else
      { 
        // Time to send one or more queries.
        // Logic here to reduce latency in normal cases, yet give malicious packets
        // plenty of opportunity to try and fake an answer.
        // At least one packet sent always.
        // If entropy seems not enough, send more packets, increasing on each round ( up to 4 ).
        if ( Continue == 0 )
        { Action = 1 + ( Cache.RequiredBits - Name.EstimateCachedEntropy( T, Mask ) - 1 ) / ( 16 + ( Edns ? Name.Alpha : 0 ) ); // 16 is the maximum number of blind bits.
          Continue = 1;
        } else
        { Action = Continue; if ( Action > 4 ) Action = 4; 
          Continue += 1;
        }
      }
    }

    while ( Action-- > 0 ) 
    { Outstanding += 1;
      try { new SimpleQuery( this ); }
      catch ( Exception e )
      { Log( "new SimpleQuery Exception : " + e.Message ); 
        Finish( RC.SendFail ); return; 
      }
    }
  }

  public void ProcessResult( DnsRx Rx, SimpleQuery Sq )
  { if ( Finished ) return;
   
    // Trace logging 
    Rx.Parse2();
    // TCP and QRP replies are credited a fixed 200 bits. UDP replies are estimated per response.
    int Entropy = Protocol == TP.UDP ? Sq.CalcUdpEntropy( Rx, this ) : 200;

    Log( "Got Response [" + Name + " " + T + "] Rx.N=" + Rx.N + " E=" + Entropy 
       + " Rcode=" + Rx.F.Rcode + " AA=" + Rx.F.AA + " TC=" + Rx.F.TC
       + " after " + (System.DateTime.Now.Ticks - Sq.StartTicks)/1e7 + " seconds "
       + " BW=" + NS.Bailiwick + " NS=" + NS.Name + " IP=" + BA.DotDec( NS.IP ) + " Opt=" + Rx.Opt
       );

    // AXFR replies accumulate until AxfrResult.Add reports completion. Outstanding and RecvCount
    // are left untouched.
    if ( T == QT.AXFR )
    { if ( AxfrResult == null ) AxfrResult = new AxfrList();
      if ( AxfrResult.Add( Rx ) ) 
        Finish( RC.Ok );
    }
    else
    { Outstanding--;
      RecvCount++;
      if ( Converge( Rx, Entropy ) ) // We now have a complete Response.
      { if ( Rcode == RC.Truncated && Protocol == TP.TCP ) Rcode = RC.ServerFail; // Avoid endless loop.
        if ( Rcode == RC.Truncated )
        { TcpRetry(); Go( RC.Ok ); } // Retry with TCP
        else if ( Protocol == TP.UDP && (Edns || UseCase)
          && ( Rcode == RC.FormatError || Rcode == RC.ServerFail || Rcode == RC.NotImplemented || Rcode == RC.BadPacket ) )
        { Fallback(); Go( RC.Ok ); } // Repeat request with "full" UDP
        else 
        { if ( Rcode == RC.Refused ) Rcode = RC.ServerFail; // Maybe should report this error to caller.
          if ( Rcode == RC.BadPacket ) Rcode = RC.ServerFail;
          Finish( Rcode ); // Response is ready
        }
      } else
      { Go( RC.Ok ); // Wait for more responses
      }
    }
  }

  void Retry() // Retry with the "Full UDP" approach
  { 
    // Evidence from earlier responses is discarded, because the query format changes.
    Outstanding = RecvCount = Continue = TimeoutCount = 0;
    InitConverge();
  }

  void Fallback()
  { // Full UDP fallback
    // An error reply while Edns is on turns off both Edns and case randomisation. Any other cause
    // turns off only case randomisation.
    if ( Edns && ( Rcode == RC.FormatError || Rcode == RC.ServerFail || Rcode == RC.NotImplemented || Rcode == RC.BadPacket ) )
    { UseCase = false;
      Edns = false;
      Log( "Fallback : setting Edns=false. Rcode=" + Rcode );
    } else 
    { UseCase = false;
      Log( "Fallback : setting Usecase=false. Rcode=" + Rcode );
    }
    Retry();
  }

  void TcpRetry()
  { Log( "TCP retry" );
    NS.Protocol = TP.TCP; // Should really just set this on a per-query basis.
    Retry();
  }

  // Implementation of Task abstract methods.

  public override bool Contains( QT T, Domain Question, DCAT Mask )
  { return Cont.Contains( T, Question, Mask ); }

  public override bool OkToContinue()
  { return Cont.OkToContinue(); }

  public void Send( SimpleQuery Sq ) // Called by NameServer.
  { Log( "SimpleQuery [" + Sq.Name + " " + Sq.T + "] PR=" + Protocol + " BW=" + NS.Bailiwick + " NS=" + NS.Name + " IP=" + BA.DotDec( NS.IP )
        + " Case=" + ( Sq.Case == null ? "no" : "yes" ) + " Edns=" + Sq.Edns + " EdnsResponseBufferSize=" + Sq.EdnsResponseBufferSize );
    Asker Ask = null;
    switch ( Protocol )
    { case TP.UDP: Ask = UDP_Asker.Instance; break;
      case TP.TCP: Ask = TCP_Asker.Instance; break;
      case TP.QRP: Ask = QRP_Asker.Instance; break;
    }
    CurQuery = Sq;
    Ask.Ask( Sq, NS );
  }

  public void Timeout() // Called by Cache.TimerLoop
  { if ( !Finished ) 
    { try
      { Go( RC.Timeout );
        // This runs after Go, so it overrides the deadline set by Protocol with one 0.5 s ahead.
        TimeoutEnd = System.DateTime.Now.Ticks + 5000000L; 
      } catch ( Exception exc ) { Log( "Timeout exception : " + exc.Message ); }
    }
  }
  
  /* The Converge method is central to the whole design */

  void InitConverge() // Called at construction, and by Retry.
  { CurrentResponse = null; Result = null; PartialResult = null;
    Rcode = RC.Ok;
    ZeroBits = 0; Processed = 0;
    RcodeCheck = new CI_Set();
    RRs = new Set<RR>(); RRsets = new Set<RRset>();
  }

  /// <summary>
  /// Returns 1 (PA.Discard) for an ignored record. Ignored records are those outside the bailiwick,
  /// NS records for the bailiwick itself outside the answer section, A/AAAA records not named by NS
  /// records earlier in the same response, and other non-answer types.
  /// </summary>
  int Process( Domain Owner, QT T, Single D, byte Section, bool AA, int Entropy ) // Called for results from one response.
  { if ( !Owner.EndsWith( NS.Bailiwick ) ) return 1;
    QT T2 = T == QT.RRSIG ? ( (RRSIG) D ).TypeCovered : T;

    if ( Section != 0 && T2 == QT.NS && Owner == NS.Bailiwick ) return 1;

    if ( Section == 0 || ( AA && Section == 1 && T2 != QT.NS ) || T2 == QT.DS )
    { D.Category = DCAT.W; }
    else if ( T2 == QT.A || T2 == QT.AAAA )
    { if ( GlueNames.Look( Owner ) == null ) return 1;
    }
    else if ( T2 == QT.NS || T2 == QT.NSEC || T2 == QT.NSEC3 ) 
    {
    }
    else return 1;

    Log( "Processing " + Owner + " " + T + " " + D + " Section=" + Section );

    int Action = 0;

    // CNames are not marked as Check, because we don't know the target domain yet.
    bool Check = T != this.T && T != QT.CNAME || Owner != Name;

    // NS Names not marked as Check - you can't really check delegation Names.
    if ( T == QT.NS && Name.EndsWith( Owner ) ) Check = false;

    // DS Names not marked as Check - you can't really check delegation Names.
    if ( T == QT.DS && Name.EndsWith( Owner ) ) Check = false;

    // RRsigs, NSECS, NSEC3s not marked as Check, since their presence depends on other records.
    switch ( T )
    { case QT.RRSIG:
      case QT.NSEC: case QT.NSEC3: Check = false; break;
    }

    RRset S = RRset.New( T, Owner, Section, Check, RRsets );
    S.Init( ZeroBits );
      
    RR r = RR.New( S, D, RRs );

    // Processed is at least 1 here, so DupCheck 0 means the RR was first seen in this convergence
    // and is seeded with cached entropy.
    if ( r.DupCheck == 0 )
    { int EByte;
      int Cetn = Owner.GetCachedEntropy( T, D, out EByte );
      if ( Cetn > 0 )
      { S.Check.AddConfidence( EByte, Cetn, null, null, Check );
        r.AddConfidence( Cetn, null, null, Check );
      }
    }

    // Final processing of r, now we know it is not a duplicate.
    if ( r.DupCheck != Processed )
    { r.DupCheck = Processed;

      LocalRRset l = LocalRRset.New( S, CurrentResponse );
      l.Add( r );

      r.AddConfidence( Entropy, CurrentResponse, l, Check );
      if ( Section == 0 ) Action |= PA.Answer;

      if ( T == QT.NS && ( D.Category == DCAT.PW || Owner.IsRoot ) )
      { if ( !AA ) CurrentResponse.ReferTo = Owner;
        Domain x = ( (NS) D ).D;
        // Only NS targets inside the owner's zone become glue names.
        if ( x.EndsWith( Owner ) ) GlueNames.Include( x );
      }
    }
    return Action;
  }

  /// <summary>
  /// A CNAME strictly below a DNAME owner counts as synthesized. A CNAME at the DNAME owner itself
  /// is kept.
  /// </summary>
  private static bool GeneratedBy( Domain CNameOwner, List<Domain> DnameOwners )
  { foreach ( Domain Dname in DnameOwners )
    { if ( CNameOwner != Dname && CNameOwner.EndsWith( Dname ) ) return true; }
    return false;
  }

  int Process( byte Section, DnsRx Rx, int Entropy )
  { List<DnsRecord> SectionRecords = Rx.Section[Section];
    List<Domain> DnameOwners = null;
    foreach ( DnsRecord R in SectionRecords )
    { 
      if ( R.T == QT.DNAME ) 
      {
        if ( DnameOwners == null ) DnameOwners = new List<Domain>();
        DnameOwners.Add( R.Name );
      }
    }

    int Action = 0;
    foreach ( DnsRecord R in SectionRecords )
    {
      if ( R.T == QT.CNAME && DnameOwners != null && GeneratedBy( R.Name, DnameOwners ) )
      { Log( "Discarded synthesized CNAME " + R.Name );
        continue;
      }
      Action |= Process( R.Name, R.T, R.D, Section, Rx.F.AA, Entropy );
    }
    return Action;
  }

  public void SetPartial( Response RE )
  { if ( PartialResult == null || PartialResult.Unchecked > RE.Unchecked )
      PartialResult = RE;
  }

  public bool Converge( DnsRx rx, int Entropy ) // Build Response. Return true when we have a "Result".
  { // All entropy (from short or "unlucky" responses) is added to ZeroBits - this improves the estimating.

    // Incremented first, so the value differs from a DupCheck or Marked value of 0.
    Processed++;
    CurrentResponse = new Response( this );
    // This local Rcode shadows the field, which is set only in SaveResult.
    RC Rcode = rx.F.Rcode;
    if ( rx.F.TC ) // Truncated - not much we can do - we don't know what is in the response.
    { Rcode = RC.Truncated;
    }
    else
    { 
      if ( rx.Section[0].Count != 0 && !rx.F.AA ) Log( "AA bit not set when it should be!" );

      // Reset for each response, so glue from one response cannot admit A records from another.
      GlueNames = new Set<Domain>();

      int action = 0;
      // Sections are processed in order, so authority NS records name glue before the additional
      // section is read.
      for ( byte Section = 0; Section <= 2; Section++ )
        action |= Process( Section, rx, Entropy );

      bool Redirect = ( action & PA.Answer ) != 0;
      if ( Redirect ) CurrentResponse.ReferTo = null; // Not ok, but REFER redirects
      if ( Rcode == RC.Ok ) 
      { if ( rx.F.AA && !Redirect ) Rcode = RC.NoData; else if ( !Redirect && CurrentResponse.ReferTo == null ) Rcode = RC.ServerFail; }
    }

    CurrentResponse.Rcode = Rcode;
    
    // Now CurrentResponse is fully built (apart from ResetFlags), and has Unchecked list.

    if ( Rcode != RC.Ok )
    { RcodeCheck.AddConfidence( (int) Rcode, Entropy, CurrentResponse, null, false );
    }

    foreach ( LocalRRset L in CurrentResponse )
    { RRset S = L.S; S.Marked = Processed;
      S.Check.AddConfidence( L.Count, Entropy, CurrentResponse, L, S.Optional );
    }

    // RRsets seen in earlier responses but absent from this one receive confidence for a count of
    // 0.
    foreach ( RRset S in RRsets )
    { if ( S.Marked != Processed )
      { // Authorative Name does not exist, since no data mentions owner.
        S.Check.AddConfidence( 0, Entropy, CurrentResponse, null, S.Optional );
      }
    }

    // All records received have had their Entropy estimate improved.
    // For RRsets not in Response (negative results) the estimate is increased by 0 - the effect 
    // of this is deferred until the RRset reaches "Optional" state or a Zero cap "block" is set.

    if ( CurrentResponse.Unchecked == 0 ) 
    { Result = CurrentResponse;
    } 
    if ( CurrentResponse.Unchecked == CurrentResponse.UncheckedOptional ) 
    { SetPartial( CurrentResponse );
    } 
    // After more than 10 responses with none outstanding, the best partial result is accepted. If
    // there is none, Result stays null and querying continues.
    if ( Result == null && Processed > 10 && Outstanding == 0 )
    { Result = PartialResult;
    }

    if ( Result != null )
    { SaveResult();
      return true;
    }

    // Only responses that did not converge add entropy. New RRsets start from ZeroBits.
    ZeroBits += Entropy;

    return false;
  }

  void SaveResult()
  { Log( "Result converged after " + Processed + " Responses Outstanding=" + Outstanding + " Rcode=" + Result.Rcode );
    
    Cache.SetClock();

    Rcode = Result.Rcode;

    StructuredResult Res = new StructuredResult();

    foreach ( LocalRRset L in Result ) // L is RRset received
    { 
      if ( L.Unchecked == 0 ) // Should always be true
      { RRset S = L.S;
        foreach ( RR R in L ) Res.Add( S.Name, S.T, R.D );
      } else
      { Log( "Not Saved : " + L.S.Name + " " + L.S.T + " Unchecked=" + L.Unchecked + " Optional=" + L.S.Optional );
      }
    }
    Res.SaveToCache( this );
  }

  public override void Log( string s ) { Cont.Log( s ); }

  class PA // Actions.
  { public const int Discard = 1, Answer = 2;
  }
}

sealed class Recurse_Exception : Exception
{
}
