/*
 * Checks the toolkit services on which the promotion code is built: the dependency factory, the
 * file system provider, storage with its settings and cache, and the two store providers. The
 * constructor resets the host before each test. File checks go through OpenFileAsync with the
 * WriteAsync and ReadAsync helpers and are then compared with the real files in Host.LocalFolder.
 * The store checks first run with nothing offered and then after the default StoreContext offers
 * "pro" and "gold".
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using CommonToolkit.Core.DependencyInjection.Factory;
using CommonToolkit.Core.FileSystem.UWP;
using CommonToolkit.Core.Storage;
using CommonToolkit.Core.Store;
using CommonToolkit.Core.Store.UWP;
using CommonToolkit.Core.Store.WPF;
using Windows.Services.Store;
using Xunit;
using FileMode = CommonToolkit.Core.FileSystem.FileMode;

namespace PromotionService.Tests
{
    public class ToolkitTests
    {
        public ToolkitTests()
        {
            Host.Reset();
        }

        /// <summary>
        /// Never bound, so the factory must report that no binding exists for it.
        /// </summary>
        private interface IUnbound
        {
        }

        [Fact]
        public void CommonFactoryHandsOutOneInstancePerBinding()
        {
            Assert.False(CommonFactory.IsBindingExist(typeof(IUnbound)));
            // Two lookups of the same binding return the same instance.
            Assert.Same(CommonFactory.GetInstance<IStorageProvider>(), CommonFactory.GetInstance<IStorageProvider>());
        }

        [Fact]
        public async Task FileSystemProviderWritesAppendsAndTruncatesFiles()
        {
            var provider = new FileSystemProvider();
            // Create makes the missing "new/folders" path; Append then adds "!" after "hello
            // world".
            await WriteAsync(provider, "new/folders/file.txt", FileMode.Create, "hello world");
            await WriteAsync(provider, "new/folders/file.txt", FileMode.Append, "!");
            Assert.Equal("hello world!", await ReadAsync(provider, "new/folders/file.txt"));

            // Truncate drops the old 12 characters, so only "hi" is left.
            await WriteAsync(provider, "new/folders/file.txt", FileMode.Truncate, "hi");
            Assert.Equal("hi", await ReadAsync(provider, "new/folders/file.txt"));
            // The real file under the local folder has the same content, so provider paths are
            // relative to that folder.
            Assert.Equal("hi", Host.ReadLocalFile("new/folders/file.txt"));
        }

        [Fact]
        public async Task FileSystemProviderCopiesFindsAndDeletes()
        {
            var provider = new FileSystemProvider();
            await WriteAsync(provider, "source/a.txt", FileMode.Create, "a");
            await WriteAsync(provider, "source/inner/b.txt", FileMode.Create, "b");

            await provider.CopyAsync("source/a.txt", "copy/a.txt");
            // "target/inner/b.txt" is found afterwards, so the nested folder is copied too.
            await provider.CopyFolderAsync("source", "target", false);

            Assert.True(await provider.IsFileExistAsync("copy/a.txt"));
            Assert.Equal("b", await ReadAsync(provider, "target/inner/b.txt"));

            // Two copies between the same two files in opposite directions, started while both files are open, both end.
            var openSource = await provider.OpenFileAsync("source/a.txt", FileMode.Open);
            var openCopy = await provider.OpenFileAsync("copy/a.txt", FileMode.Open);
            var copies = Task.WhenAll(provider.CopyAsync("source/a.txt", "copy/a.txt"), provider.CopyAsync("copy/a.txt", "source/a.txt"));
            openSource.Dispose();
            openCopy.Dispose();
            // Bounded by 5 seconds, so copies that block each other fail the test instead of
            // hanging it.
            Assert.Same(copies, await Task.WhenAny(copies, Task.Delay(5000)));
            // Only "a.txt" is listed, not "inner/b.txt", so the search covers the given folder and
            // not its subfolders.
            Assert.Equal(new[] { "a.txt" }, (await provider.FindFilesAsync("target/")).Select(file => file.Name));

            Assert.True(await provider.DeleteFileAsync("copy/a.txt"));
            Assert.False(await provider.IsFileExistAsync("copy/a.txt"));
            // Deleting a file that is gone returns false instead of throwing.
            Assert.False(await provider.DeleteFileAsync("copy/a.txt"));
            Assert.True(await provider.DeleteFolderAsync("target"));
            Assert.False(Directory.Exists(Path.Combine(Host.LocalFolder, "target")));
        }

        [Fact]
        public async Task FileSystemProviderRefusesMissingFilesAndResourceChanges()
        {
            var provider = new FileSystemProvider();
            // Open mode doesn't create a missing file.
            await Assert.ThrowsAsync<FileNotFoundException>(() => provider.OpenFileAsync("missing.txt", FileMode.Open));
            await Assert.ThrowsAsync<InvalidOperationException>(() => provider.DeleteFileAsync("ms-appx:///PromotionService.Tests.exe"));
            // "source.txt" doesn't exist, yet the error isn't FileNotFoundException, so the
            // package destination is refused before the source is looked up.
            await Assert.ThrowsAsync<InvalidOperationException>(() => provider.CopyAsync("source.txt", "ms-appx:///copy.txt"));
        }

        [Fact]
        public async Task StorageProviderKeepsFilesAndSettings()
        {
            var storage = CommonFactory.GetInstance<IStorageProvider>();
            await storage.WriteToFileAsync("Data/contract.json", new Contract("secret"));
            Assert.Equal("secret", (await storage.ReadFromFileAsync<Contract>("Data/contract.json")).Secret);
            // A missing file and a missing cache entry both read as null.
            Assert.Null(await storage.ReadFromFileAsync<Contract>("Data/missing.json"));
            Assert.Null(await CacheProvider.Instance.ReadFromCacheAsync<Contract>("missing/cache"));

            await CacheProvider.Instance.WriteIntoCacheAsync("Cache", new Contract("cached"));
            // The cache entry "Cache" can be read back as a storage file of the same name.
            Assert.Equal("cached", (await storage.ReadFromFileAsync<Contract>("Cache")).Secret);

            var id = Guid.NewGuid();
            storage.WriteToSettings("DeviceId", id);
            storage.WriteToSettings("isRated", true);
            storage.WriteToSettings("PromotionService.LastPurchaseUpdate", 42L);
            Assert.Equal(id, storage.ReadFromSettings<Guid>("DeviceId"));
            Assert.True(storage.ReadFromSettings<bool>("isRated"));
            Assert.Equal(42L, storage.ReadFromSettings<long>("PromotionService.LastPurchaseUpdate"));
            // Reading the Guid under "DeviceId" as a string gives null, not a converted value.
            Assert.Null(storage.ReadFromSettings<string>("DeviceId"));

            storage.DeleteFromSetting("isRated");
            // A deleted setting reads as the type's default, false here.
            Assert.False(storage.ReadFromSettings<bool>("isRated"));
        }

        [Fact]
        public async Task StoreContextProviderSellsOnlyWhatTheStoreOffers()
        {
            var store = new StoreContextProvider();
            // With nothing offered there are no active products, a purchase fails with
            // NotPurchased, and a message box about the Internet connection is shown.
            Assert.Empty(await store.GetActiveProductsAsync());
            Assert.False(await store.IsAnyProductPurchasedAsync("pro"));
            Assert.Equal(PurchaseStatus.NotPurchased, await store.BuyAsync("pro", false));
            var shown = Assert.Single(Host.MessageBox.Shown);
            Assert.Equal("No Internet connection", shown.Title);
            Assert.Contains("Check your Internet connection", shown.Content);

            StoreContext.GetDefault().OfferProduct("9NPRO", "pro", "$1.99");
            StoreContext.GetDefault().OfferProduct("9NGOLD", "gold", "$4.99");
            store = new StoreContextProvider();
            string purchased = null;
            store.PurchaseSuccessful += (sender, e) => purchased = e.ProductId;
            Assert.Equal("$1.99", await store.GetProductFormattedPriceAsync("pro"));
            Assert.Equal(PurchaseStatus.Purchased, await store.BuyAsync("pro", false));
            Assert.Equal("pro", purchased);
            Assert.True(await store.IsProductPurchasedAsync("pro"));
            // IsAnyProductPurchasedAsync needs one of the given products, while
            // IsProductPurchasedAsync with the same two needs both, and "gold" isn't bought yet.
            Assert.True(await store.IsAnyProductPurchasedAsync("gold", "pro"));
            Assert.False(await store.IsProductPurchasedAsync("gold", "pro"));
            Assert.Equal("pro", Assert.Single(await store.GetActiveProductsAsync()).ProductId);
            // Buying an owned product returns AlreadyPurchased.
            Assert.Equal(PurchaseStatus.AlreadyPurchased, await store.BuyAsync("pro", false));

            // StoreProvider sees the purchase of "pro" made through StoreContextProvider and
            // raises its own PurchaseSuccessful.
            var storeProvider = new StoreProvider();
            storeProvider.PurchaseSuccessful += (sender, e) => purchased = e.ProductId;
            Assert.True(await storeProvider.IsProductPurchasedAsync("pro"));
            // The prices come back keyed by product id.
            Assert.Equal("$4.99", (await storeProvider.GetAnyProductFormattedPriceAsync("gold"))["gold"]);
            Assert.Equal(PurchaseStatus.Purchased, await storeProvider.BuyAsync("gold", false));
            Assert.Equal("gold", purchased);
            Assert.True(await storeProvider.IsProductPurchasedAsync("gold", "pro"));
        }

        /// <summary>
        /// Disposing the writer before the stream flushes the text into the file before the method
        /// returns.
        /// </summary>
        private static async Task WriteAsync(FileSystemProvider provider, string path, FileMode mode, string text)
        {
            using (var stream = await provider.OpenFileAsync(path, mode))
            using (var writer = new StreamWriter(stream))
            {
                await writer.WriteAsync(text);
            }
        }

        /// <summary>
        /// Opens the file in Open mode and reads all of its text.
        /// </summary>
        private static async Task<string> ReadAsync(FileSystemProvider provider, string path)
        {
            using (var stream = await provider.OpenFileAsync(path, FileMode.Open))
            using (var reader = new StreamReader(stream))
            {
                return await reader.ReadToEndAsync();
            }
        }

        /// <summary>
        /// The data is kept in a private field marked DataMember, with a read-only property, so the
        /// round trip has to restore the field itself.
        /// </summary>
        [DataContract]
        private class Contract
        {
            [DataMember]
            private string secret;

            public Contract(string secret)
            {
                this.secret = secret;
            }

            public string Secret => this.secret;
        }
    }
}
