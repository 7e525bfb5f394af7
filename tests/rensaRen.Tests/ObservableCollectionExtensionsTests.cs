/*
 * Checks that InsertSorted puts an item where its key sorts in an already sorted list, both
 * between items and after the last one.
 */
using System.Collections.ObjectModel;
using rensaRen.Utils;
using Xunit;

namespace rensaRen.Tests
{
    public class ObservableCollectionExtensionsTests
    {
        [Fact]
        public void ItemIsInsertedInSortOrder()
        {
            var plugins = new ObservableCollection<string> { "mpAlpha", "mpGamma" };

            plugins.InsertSorted("mpBeta", p => p);
            plugins.InsertSorted("mpZeta", p => p);

            Assert.Equal(new[] { "mpAlpha", "mpBeta", "mpGamma", "mpZeta" }, plugins);
        }
    }
}
