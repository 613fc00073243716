/*
 * Tests PlatSettingProvider's storage operations on T_FS_STORAGE and T_FS_STORAGE_APP, its file
 * store list on T_TPM_FILE_STORE, and its version reports built from ProductMap.config and the
 * product tables. Each test starts from Db.Reset and seeds rows through the local Storage and App
 * helpers or raw SQL. It then compares the provider's result, joined into one string, with the
 * expected text.
 */
using System;
using System.IO;
using System.Linq;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.ServiceImp;
using VALRELIO.Services.AccessGate.ServiceInterface.Model;
using Xunit;

namespace ServiceImp.Tests
{
    /// <summary>File storages, file stores and product version information (PlatSettingProvider) against PostgreSQL and ProductMap.config.</summary>
    public class FileStorageTests
    {
        private static PlatSettingProvider P => PlatSettingProvider.Instance;

        /// <summary>
        /// The title is always 'Title {id}', and both timestamps get the given date, so a later
        /// modify shows up when the two are compared.
        /// </summary>
        private static void Storage(string id, string path, string added, int status = 1)
        {
            Db.Exec(string.Format("INSERT INTO T_FS_STORAGE (F_STORAGE_ID, F_STORAGE_PATH, F_STORAGE_TITLE, F_STATUS, F_ADD_TIME, F_MODIFY_TIME) " +
                "VALUES ('{0}', '{1}', 'Title {0}', {2}, '{3}', '{3}')", id, path, status, added));
        }

        private static void App(string ns, string storageId)
        {
            Db.Exec(string.Format("INSERT INTO T_FS_STORAGE_APP (F_APP_NAMESPACE, F_APP_TITLE, F_STORAGE_ID) VALUES ('{0}', 'App {0}', '{1}')", ns, storageId));
        }

        /// <summary>
        /// Reads one storage row as path|title|status.
        /// </summary>
        private static string Row(string id) => Db.Scalar<string>("SELECT F_STORAGE_PATH || '|' || F_STORAGE_TITLE || '|' || F_STATUS FROM T_FS_STORAGE WHERE F_STORAGE_ID='" + id + "'");

        [Fact]
        public void GetFileStoreWithItsApps()
        {
            Db.Reset();
            Storage("s1", @"D:\files", "2024-01-01");
            Storage("s2", @"E:\files", "2024-01-02");
            App("App.A", "s1");
            App("App.B", "s1");
            App("App.C", "s2");
            var s = P.GetFileStore(Db.PlatId, "s1");
            // The add time comes back as the stored date, and StoragedApp holds only the two
            // namespaces bound to s1.
            Assert.Equal(@"s1 D:\files Title s1 1 2024-01-01", string.Join(" ", s.StorageId, s.Path, s.Title, s.Status, s.AddTime.ToString("yyyy-MM-dd")));
            Assert.Equal("App.A:App App.A:s1,App.B:App App.B:s1", string.Join(",", s.StoragedApp.OrderBy(a => a.AppNameSpace).Select(a => a.AppNameSpace + ":" + a.AppTitle + ":" + a.StorageId)));
            // An unknown storage id gives null rather than an empty record.
            Assert.Null(P.GetFileStore(Db.PlatId, "none"));
        }

        [Fact]
        public void FileStorageListOldestFirstWithApps()
        {
            Db.Reset();
            Storage("s2", @"E:\files", "2024-01-02");
            Storage("s1", @"D:\files", "2024-01-01");
            App("App.A", "s1");
            App("App.C", "s2");
            App("App.D", "s2");
            // s2 is inserted first but has the later add time, so the list follows add time with
            // s1 first. Each storage carries only its own apps.
            var list = P.GetFileStorageListByPlatId(Db.PlatId);
            Assert.Equal("s1:App.A|s2:App.C,App.D", string.Join("|", list.Select(s => s.StorageId + ":" + string.Join(",", s.StoragedApp.Select(a => a.AppNameSpace).OrderBy(a => a)))));
        }

        [Fact]
        public void InsertFileStoreNeedsIdAndPath()
        {
            Db.Reset();
            Assert.True(P.InsertFileStore(Db.PlatId, new FileStorage { StorageId = "s1", Path = @"D:\files", Title = "One", Status = 1 }));
            Assert.Equal(@"D:\files|One|1", Row("s1"));
            // The insert stamps both timestamps. The test checks only that they are set.
            Assert.Equal(1L, Db.Scalar<long>("SELECT COUNT(*) FROM T_FS_STORAGE WHERE F_ADD_TIME IS NOT NULL AND F_MODIFY_TIME IS NOT NULL"));
            // An empty id and a null path are each refused with ArgumentException. The count stays
            // at 1, so a refused call writes nothing.
            Assert.Throws<ArgumentException>(() => P.InsertFileStore(Db.PlatId, new FileStorage { StorageId = "", Path = @"F:\files" }));
            Assert.Throws<ArgumentException>(() => P.InsertFileStore(Db.PlatId, new FileStorage { StorageId = "s3", Path = null }));
            Assert.Equal(1L, Db.Scalar<long>("SELECT COUNT(*) FROM T_FS_STORAGE"));
        }

        [Fact]
        public void ModifyStorageStatusAndAppStorage()
        {
            Db.Reset();
            Storage("s1", @"D:\files", "2024-01-01");
            Storage("s2", @"E:\files", "2024-01-02");
            App("App.A", "s1");
            Assert.True(P.ModifyFileStorage(Db.PlatId, new FileStorage { StorageId = "s1", Path = @"F:\moved", Title = "Moved", Status = 2 }));
            Assert.Equal(@"F:\moved|Moved|2", Row("s1"));
            // The modify time is stamped from the current time, so it ends up later than the
            // seeded add time.
            Assert.True(Db.Scalar<bool>("SELECT F_MODIFY_TIME > F_ADD_TIME FROM T_FS_STORAGE WHERE F_STORAGE_ID='s1'"));

            // ChangeFileStoreStatus changes only the status, so s2's path and title stay as
            // seeded. An unknown id gives false.
            Assert.True(P.ChangeFileStoreStatus(Db.PlatId, "s2", 2));
            Assert.Equal(@"E:\files|Title s2|2", Row("s2"));
            Assert.False(P.ChangeFileStoreStatus(Db.PlatId, "none", 2));

            // Rebinding App.A to s2 succeeds. A namespace with no binding gives false.
            Assert.True(P.UpdateAppNameSpaceStorageId(Db.PlatId, "App.A", "s2"));
            Assert.False(P.UpdateAppNameSpaceStorageId(Db.PlatId, "App.None", "s2"));
            // Cached storages are dropped so the next reads show App.A under s2 and no app under
            // s1.
            CacheManager<object>.Reset();
            Assert.Empty(P.GetFileStore(Db.PlatId, "s1").StoragedApp);
            Assert.Equal("App.A", P.GetFileStore(Db.PlatId, "s2").StoragedApp.Single().AppNameSpace);
        }

        [Fact]
        public void FileStoreListNewestFirst()
        {
            Db.Reset();
            // Two stores: the older one has status 1 and the newer one has status 2 and a larger
            // index.
            Db.Exec("INSERT INTO T_TPM_FILE_STORE (F_STORE_ID, F_STORE_ALIAS, F_STORE_PATH, F_STORE_INDEX, F_STATUS, F_ADD_TIME, F_MODIFY_TIME) VALUES " +
                "('f1', 'Old', 'D:\\old', 1, 1, '2024-01-01', '2024-01-01'), ('f2', 'New', 'D:\\new', 2, 2, '2024-02-01', '2024-02-01')");
            var list = P.GetFileStoreListByPlatId(Db.PlatId);
            // The list is newest first. The store index appears as IIsWebVirtualDirIndex, status 1
            // reads UP and status 2 reads Down.
            Assert.Equal(@"f2 New D:\new 2 Down|f1 Old D:\old 1 UP", string.Join("|", list.Select(f => string.Join(" ", f.StoreId, f.StoreAlias, f.StorePath, f.IIsWebVirtualDirIndex, f.Status))));
        }

        [Fact]
        public void VersionInfoFromProductMapAndDatabase()
        {
            Db.Reset();
            // The map file is written two folders above the base directory, where the test expects
            // the provider to find it. GATE has an update time that parses, MAIL has one that does
            // not, and DOCS has empty update fields.
            File.WriteAllText(Path.Combine(new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Parent.FullName, "ProductMap.config"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Products>\n" +
                "  <Product ID=\"1\" Name=\"Gate\" Code=\"GATE\" Version=\"1.0\" LastUpdateVersion=\"1.2\" LastUpdateTime=\"2024-03-04 10:00:00\" />\n" +
                "  <Product ID=\"2\" Name=\"Mail\" Code=\"MAIL\" Version=\"2.0\" LastUpdateVersion=\"2.1\" LastUpdateTime=\"not a date\" />\n" +
                "  <Product ID=\"3\" Name=\"Docs\" Code=\"DOCS\" Version=\"3.0\" LastUpdateVersion=\"\" LastUpdateTime=\"\" />\n</Products>\n");
            Db.Exec("INSERT INTO T_TPM_PRODUCT (F_CODE, F_VERSION) VALUES ('GATE', '1.0'), ('MAIL', '2.0'), ('DOCS', '3.0')");
            Db.Exec("INSERT INTO T_TPM_PRODUCT_UPDATES (F_PRODUCT_CODE, F_UPDATE_VERSION, F_UPDATE_TIME) VALUES ('GATE', '1.1', '2024-01-01'), ('GATE', '1.2', '2024-03-04'), " +
                "('MAIL', '2.3', '2024-05-01'), ('MAIL', '2.1', '2024-02-01')");
            var list = P.GetVersionInfo(Db.PlatId).XmlVersionList;
            // NewVersion is the map's LastUpdateVersion. Flage is true for GATE and MAIL, whose
            // LastUpdateVersion is set, and false for DOCS. A time that does not parse, or an
            // empty one, gives an empty UpdateTime. GATE's newest update row, 1.2, matches the
            // map, so its list is empty. MAIL's newest row by time is 2.3 against the map's 2.1,
            // giving one entry that pairs database version 2.0 with 2.3.
            Assert.Equal(new[] { "1 Gate GATE 1.0 1.2 True " + new DateTime(2024, 3, 4).ToShortDateString() + " -", "2 Mail MAIL 2.0 2.1 True  2.0/2.3", "3 Docs DOCS 3.0  False  -" },
                list.Select(x => string.Join(" ", x.ID, x.Name, x.Code, x.Version, x.NewVersion, x.Flage, x.UpdateTime,
                    x.VersionList.Count == 0 ? "-" : string.Join(",", x.VersionList.Select(v => v.DBVersion + "/" + v.LastVersion)))));
        }

        [Fact]
        public void DbVersionListOfAProduct()
        {
            Db.Reset();
            Db.Exec("INSERT INTO T_TPM_PRODUCT (F_CODE, F_VERSION) VALUES ('GATE', '1.0'), ('MAIL', '2.0')");
            Db.Exec("INSERT INTO T_TPM_PRODUCT_UPDATES (F_PRODUCT_CODE, F_UPDATE_VERSION, F_UPDATE_TIME) VALUES ('GATE', '1.1', '2024-01-01'), ('GATE', '1.2', '2024-03-04'), ('MAIL', '2.1', '2024-02-01')");
            // The result holds GATE's version from T_TPM_PRODUCT and each GATE update row, but no
            // MAIL rows. An unknown code gives null.
            var v = P.GetDBVersionList(Db.PlatId, "GATE");
            Assert.Equal("1.0", v.Version);
            Assert.Equal("1.1 2024-01-01,1.2 2024-03-04", string.Join(",", v.VersionList.OrderBy(d => d.LastUpdateDate).Select(d => d.LastVersion + " " + d.LastUpdateDate.ToString("yyyy-MM-dd"))));
            Assert.Null(P.GetDBVersionList(Db.PlatId, "NONE"));
        }
    }
}
