/*
 * Checks FindAndDeleteBackupSnapshotEx on a VM with two snapshots. A snapshot is found by its ID,
 * with or without the VM's moref. An ID that is unknown or already deleted returns -1. Deleting
 * one snapshot keeps the other.
 */
using Xunit;

namespace VCB_COM_4_0.Tests
{
    public class DeleteTests
    {
        [Fact]
        public void Delete_removes_only_the_named_snapshot()
        {
            using (Lab lab = new Lab())
            {
                lab.VM("web", "uuid-web", true, Lab.Disk(2000, 1000, 0, Lab.Flat("[ds1] web/web.vmdk", lab.Ds1)));
                Snap first = lab.Snapshot("uuid-web", "web", null);
                Snap second = lab.Snapshot("uuid-web", "web", null);
                // The deletes below tell the two snapshots apart by SnapID alone, so their IDs
                // must differ.
                Assert.NotEqual(first.SnapID, second.SnapID);

                // A moref that matches is not enough: an unknown snapshot ID still gives -1.
                Assert.Equal(-1, lab.Com.FindAndDeleteBackupSnapshotEx("uuid-web", "snapshot-none", first.MorefID));
                Assert.Equal(0, lab.Com.FindAndDeleteBackupSnapshotEx("uuid-web", first.SnapID, first.MorefID));
                // The same delete made a second time finds nothing, so a repeated call cannot
                // report success.
                Assert.Equal(-1, lab.Com.FindAndDeleteBackupSnapshotEx("uuid-web", first.SnapID, first.MorefID));

                // The second, a child of the first, is kept and found through the VM's UUID.
                Assert.Equal(0, lab.Com.FindAndDeleteBackupSnapshotEx("uuid-web", second.SnapID, ""));
                // After both deletes the VM has no snapshot left to match.
                Assert.Equal(-1, lab.Com.FindAndDeleteBackupSnapshotEx("uuid-web", second.SnapID, ""));
            }
        }
    }
}
