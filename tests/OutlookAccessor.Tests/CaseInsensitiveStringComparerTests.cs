/*
 * Checks that sorting with the shared comparer orders addresses regardless of case. The two
 * spellings of Bob compare equal, and List.Sort is not stable, so either may come first and both
 * are lowercased before the comparison.
 */
using System.Collections.Generic;
using Teldera.Utility;
using Xunit;

public class CaseInsensitiveStringComparerTests
{
    [Fact]
    public void SortsAddressesWhateverTheirCase()
    {
        var addresses = new List<string> { "carol@example.com", "Bob@example.com", "alice@example.com", "BOB@example.com" };

        addresses.Sort(CaseInsensitiveStringComparer.Instance);

        Assert.Equal("alice@example.com", addresses[0]);
        Assert.Equal("bob@example.com", addresses[1].ToLowerInvariant());
        Assert.Equal("bob@example.com", addresses[2].ToLowerInvariant());
        Assert.Equal("carol@example.com", addresses[3]);
    }
}
