/*
 * Include returns false when it adds a new item and true when the item is already there, and
 * removing the current item inside foreach still visits all three.
 */
using System.Collections.Generic;

public class SetTests
{
  [Fact]
  public void IncludeTellsWhetherPresentAndRemoveDuringEnumerationWorks()
  { Set<string> S = new Set<string>();
    Assert.False( S.Include( "a" ) );
    Assert.True( S.Include( "a" ) );
    S.Include( "b" ); S.Include( "c" );
    int n = 0;
    foreach ( string x in S ) { S.Remove( x ); n++; }
    Assert.Equal( 3, n );
    Assert.Equal( 0, S.Count );
  }
}
