using System.IO;

class SafeFile
{
  /// <summary>
  /// The file is moved to the backup only if no backup exists, so a backup left by an unfinished
  /// write survives.
  /// </summary>
  public static StreamWriter CreateText( string Filename )
  { string Backup = Filename + ".old";
    if ( File.Exists( Filename ) && !File.Exists( Backup ) ) File.Move( Filename, Backup );
    return File.CreateText( Filename );
  }
  // When closing a file opened with CreateText, set Ok to true only if everything succeeded

  public static void Close( StreamWriter F, string Filename, bool Ok )
  { F.Close();
    // The backup is deleted only on success.
    if ( Ok )
    { string Backup = Filename + ".old";
      File.Delete( Backup );
    }
  }

  public static StreamReader OpenText( string Filename )
  { string Backup = Filename + ".old";
    // A surviving backup means the last write did not complete, so it is preferred. Returns null
    // when neither file exists.
    if ( File.Exists( Backup ) ) return File.OpenText( Backup );
    if ( File.Exists( Filename ) ) return File.OpenText( Filename );
    return null;
  }
}
