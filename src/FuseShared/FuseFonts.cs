/*
 * Supplies fonts from embedded gzip-compressed, base64 payloads to two renderers: DirectWrite text
 * formats built on a custom in-memory font collection, and a WPF font family that points at copies
 * written to disk. CreateTextFormat and IsAvailable both go through LoadFontCollection. It
 * registers one shared EmbeddedFontLoader with each new factory and caches a single collection
 * tied to the factory that built it. On failure it records LastError and waits a minute before
 * trying again. EmbeddedFontLoader decodes every payload into unmanaged memory, and its enumerator
 * and streams give DirectWrite four-byte index keys and raw pointers into that memory.
 * GetWpfFontFamily writes the files through GetFontFilePaths and caches the resulting family under
 * the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.Gui.Chart;
using System.IO;
using System.IO.Compression;
using System.Net.WebSockets;
using NinjaTrader.Gui;
using NinjaTrader.Gui.SuperDom;
using System.Windows.Threading;
using SharpDX.Direct2D1;
using SharpDX;
using SharpDX.DirectWrite;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.Gui.Tools;
using System.Windows.Media;
using System.Windows;
using NinjaTrader.Core.FloatingPoint;
using Localization;



namespace NinjaTrader.NinjaScript.FuseShared
{
    public static partial class FuseFonts
    {
        // Embedded fonts for the bridge overlays. The font bytes are gzip+base64
        // embedded as strings and loaded into DirectWrite from memory; for WPF they
        // are written once to a local cache folder.
        // A failed load degrades to the default face with LastError set.

        private static readonly object syncRoot = new object();

        // Loader state; syncRoot guards all of it.
        private static string lastError;
        /// <summary>
        /// Cached WPF family, either disk-backed or the fallback face; once set, it is returned on
        /// every later call.
        /// </summary>
        private static System.Windows.Media.FontFamily mediaFontFamily;
        /// <summary>
        /// Set only after a disk-backed family is built, so the missing-file check in
        /// GetWpfFontFamily never runs for the fallback family.
        /// </summary>
        private static bool initialized;
        /// <summary>
        /// Valid only for cachedFactory; a call with a different factory builds a new collection
        /// and replaces both fields.
        /// </summary>
        private static FontCollection cachedCollection;
        private static SharpDX.DirectWrite.Factory cachedFactory;
        /// <summary>
        /// Factories the loader was last registered with, tracked separately so a file-loader
        /// registration that succeeded is not repeated if the collection-loader registration then
        /// throws.
        /// </summary>
        private static SharpDX.DirectWrite.Factory fileLoaderFactory;
        private static SharpDX.DirectWrite.Factory collectionLoaderFactory;
        private static bool loadFailed;
        /// <summary>
        /// Environment.TickCount at the last failure; int arithmetic is unchecked by default, so
        /// the elapsed-time subtraction stays correct across a TickCount wrap.
        /// </summary>
        private static int failedAtTick;
        /// <summary>
        /// Created once and reused for every factory; Invalidate leaves it, and its decoded
        /// payloads, in place.
        /// </summary>
        private static EmbeddedFontLoader fontLoader;
        /// <summary>
        /// Kept in a static field so the pointer handed to DirectWrite stays valid;
        /// CreateEnumeratorFromKey never reads its contents.
        /// </summary>
        private static DataStream collectionKeyStream;
        /// <summary>
        /// Null until WriteFontFiles has finished writing all three files.
        /// </summary>
        private static List<string> fontFilePaths;

        /// <summary>
        /// DirectWrite result code for a loader that is already registered; it is caught below so
        /// that registering again on the same factory counts as success.
        /// </summary>
        private const int DWriteAlreadyRegistered = unchecked((int)0x88985006);

        public static string LastError
        {
            get { return lastError; }
            private set { lastError = value; }
        }

        public static TextFormat CreateTextFormat(SharpDX.DirectWrite.Factory factory,
            SharpDX.DirectWrite.FontWeight weight, float size)
        {
            // Uses the normal font style.
            return CreateTextFormat(factory, weight, SharpDX.DirectWrite.FontStyle.Normal, size);
        }

        public static TextFormat CreateTextFormat(SharpDX.DirectWrite.Factory factory,
            SharpDX.DirectWrite.FontWeight weight,
            SharpDX.DirectWrite.FontStyle style,
            float size)
        {
            // Null when the factory is null, during the retry wait, or after a failed load; each
            // of these cases goes straight to the fallback face below.
            FontCollection c = LoadFontCollection(factory);
            if (c != null)
            {
                try
                {
                    return new TextFormat(factory,
                        UiStrings.PrimaryFamily(),
                        c,
                        weight,
                        style,
                        SharpDX.DirectWrite.FontStretch.Normal,
                        size);
                }
                catch (Exception ex)
                {
                    // A failure here only records LastError; loadFailed stays clear, so the next
                    // call reuses the cached collection and tries again.
                    LastError = UiStrings.FormatPatternFailure() +
                        ex.GetType().Name + UiStrings.DetailSeparator() + ex.Message;
                }
            }
            // Uses the factory's system font collection, looked up by family name.
            return new TextFormat(factory, UiStrings.FallbackFamily(), weight, style, size);
        }

        public static System.Windows.Media.FontFamily GetWpfFontFamily()
        {
            lock (syncRoot)
            {
                // Cached path: if the written files have since vanished, they are rewritten, but
                // the existing family object is still returned; write errors are ignored.
                if (mediaFontFamily != null) {
                    if (initialized && !FontFilesExist()) {
                        try { GetFontFilePaths(); } catch {}
                    }
                    return mediaFontFamily;
                }
                try
                {
                    // The trailing separator makes the Uri name a folder, so the WPF family name
                    // is resolved against the font files inside it; the first path's directory
                    // holds all three files.
                    Uri fontBaseUri = new Uri(Path.GetDirectoryName(GetFontFilePaths()[0]) + System.IO.Path.DirectorySeparatorChar);
                    mediaFontFamily = new System.Windows.Media.FontFamily(
                        fontBaseUri, UiStrings.WpfFamilyName());
                    initialized = true;
                }
                catch
                {
                    // This fallback is kept for the rest of the process; Invalidate does not clear
                    // it, and initialized stays false, so the files are not written again.
                    mediaFontFamily = new System.Windows.Media.FontFamily(UiStrings.FallbackFamily());
                }
                return mediaFontFamily;
            }
        }

        public static bool IsAvailable(SharpDX.DirectWrite.Factory factory)
        {
            // Runs a full load, so it can register the loader, fill the cache or start the retry
            // wait.
            return LoadFontCollection(factory) != null;
        }

        // Force a reload on next use.
        public static void Invalidate()
        {
            // Takes the same lock as the loader; the WPF family is not touched.
            lock (syncRoot)
            {
                // Dispose errors are ignored so the cache is always cleared.
                if (cachedCollection != null)
                    try { cachedCollection.Dispose(); } catch { }
                cachedCollection = null;
                cachedFactory = null;
                // Clearing loadFailed also ends any retry wait, so the next use tries at once.
                // Loader registrations stay in place.
                loadFailed = false;
            }
        }

        private static bool FontFilesExist()
        {
            // Reads the field once into a local; any I/O exception counts as a missing file.
            var paths = fontFilePaths;
            if (paths == null || paths.Count == 0) return false;
            try
            {
                foreach (string p in paths)
                    if (!System.IO.File.Exists(p)) return false;
                return true;
            } catch { return false; }
        }

        private static FontCollection LoadFontCollection(SharpDX.DirectWrite.Factory c)
        {
            if (c == null) return null;
            lock (syncRoot)
            {
                // A cache hit needs the same factory that built the collection.
                if (cachedCollection != null && cachedFactory == c)
                    return cachedCollection;
                // loadFailed is set only by the failure paths below. While it is set, every
                // caller gets null until 60000 ms have passed, and then one new attempt is made.
                if (loadFailed)
                {
                    // Retry after a while.
                    if (Environment.TickCount - failedAtTick < 60000)
                        return null;
                    // One new attempt is allowed; if it fails too, failedAtTick is reset and the
                    // wait starts over.
                    loadFailed = false;
                }
                try
                {
                    // Construction decodes every payload; if that throws, the catch below starts
                    // the retry wait.
                    if (fontLoader == null)
                        fontLoader = new EmbeddedFontLoader();
                    if (!object.ReferenceEquals(fileLoaderFactory, c))
                    {
                        try { c.RegisterFontFileLoader(fontLoader); }
                        catch (SharpDX.SharpDXException e) when (e.ResultCode.Code == DWriteAlreadyRegistered) { }
                        fileLoaderFactory = c;
                    }
                    if (!object.ReferenceEquals(collectionLoaderFactory, c))
                    {
                        try { c.RegisterFontCollectionLoader(fontLoader); }
                        catch (SharpDX.SharpDXException e) when (e.ResultCode.Code == DWriteAlreadyRegistered) { }
                        collectionLoaderFactory = c;
                    }
                    if (collectionKeyStream == null)
                    {
                        // A four-byte key holding the int 1, rewound so that DataPointer refers to
                        // its start.
                        collectionKeyStream = new DataStream(4, true, true);
                        collectionKeyStream.Write(1);
                        collectionKeyStream.Position = 0;
                    }
                    // Building the collection makes DirectWrite call CreateEnumeratorFromKey and
                    // open each file through the loader.
                    FontCollection fc = new FontCollection(c, fontLoader,
                        new DataPointer(collectionKeyStream.DataPointer, 4));
                    int familyIndex;
                    // A collection can build yet lack the expected family; that case is treated as
                    // a failure, like an exception.
                    if (!fc.FindFamilyName(UiStrings.PrimaryFamily(), out familyIndex))
                    {
                        fc.Dispose();
                        loadFailed = true;
                        failedAtTick = Environment.TickCount;
                        LastError = UiStrings.FamilyLookupFailure();
                        return null;
                    }
                    // Both fields are set together because the cache check above compares them as
                    // a pair.
                    cachedFactory = c;
                    cachedCollection = fc;
                    return fc;
                }
                catch (Exception ex)
                {
                    loadFailed = true;
                    failedAtTick = Environment.TickCount;
                    LastError = UiStrings.FailureReasonLabel() + ex.GetType().Name
                        + UiStrings.DetailSeparator() + ex.Message;
                    return null;
                }
            }
        }

        // Decode the embedded font bytes and write them into the local app-data
        // folder. Files are rewritten if missing or of the wrong size.
        // If the app-data folder is unavailable or fails, the temp folder is used.
        private static List<string> GetFontFilePaths()
        {
            string localApp = null;
            // Folder lookup errors are swallowed, which leaves localApp null and sends the write
            // to the temp folder.
            try { localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } catch {}
            if (!string.IsNullOrEmpty(localApp))
            {
                // Any write failure under app data falls through to the temp folder.
                try { return WriteFontFiles(Path.Combine(localApp, UiStrings.CacheFolderName(), UiStrings.CacheSubfolderName())); }
                catch {}
            }
            // Exceptions from this second attempt reach the caller; GetWpfFontFamily catches them
            // and uses the fallback.
            return WriteFontFiles(Path.Combine(System.IO.Path.GetTempPath(), UiStrings.CacheFolderName(), UiStrings.CacheSubfolderName()));
        }

        private static List<string> WriteFontFiles(string dir)
        {
            Directory.CreateDirectory(dir);
            var paths = new List<string>();
            // Each pair is a file name and its payload; paths are returned in this order.
            foreach (var f in new[] {
                new KeyValuePair<string, string>(UiStrings.FileNameNurr(),      UiStrings.PayloadNurr()),
                new KeyValuePair<string, string>(UiStrings.FileNameYoung(),     UiStrings.PayloadYoung()),
                new KeyValuePair<string, string>(UiStrings.FileNameDejaVu(),    UiStrings.PayloadDejaVu()),
            })
            {
                // Decoded on every call, even when the file already exists, because its decoded
                // length is needed for the size check.
                byte[] data = DecompressBase64(f.Value);
                string path = Path.Combine(dir, f.Key);
                FileInfo fi = new FileInfo(path);
                // Only the length is compared: an existing file of the same length as the decoded
                // data is kept whatever its contents.
                if (!fi.Exists || fi.Length != data.Length)
                {
                    // A unique temporary name keeps separate writers from clashing; the finished
                    // file is then moved into place.
                    string tmp = path + UiStrings.TmpExtSep() + System.Guid.NewGuid().ToString(UiStrings.TempFileGuidFormat()) + UiStrings.TempFileSuffix();
                    File.WriteAllBytes(tmp, data);
                    try
                    {
                        // Delete followed by Move replaces the file; if either step fails, the
                        // temp file is removed.
                        if (File.Exists(path)) File.Delete(path);
                        File.Move(tmp, path);
                    }
                    catch
                    {
                        try { File.Delete(tmp); } catch { }
                        // A failure is accepted if a file already exists at the path, for example
                        // one written by another writer; the error is rethrown only when no file
                        // exists.
                        if (!File.Exists(path)) throw;
                    }
                }
                paths.Add(path);
            }
            // fontFilePaths is set only after all three files are in place, and FontFilesExist reads
            // it.
            fontFilePaths = paths;
            // This is the same list that was stored in fontFilePaths.
            return paths;
        }

        /// <summary>
        /// Throws FormatException on bad base64 and InvalidDataException on a bad gzip stream; the
        /// whole output is buffered in memory.
        /// </summary>
        private static byte[] DecompressBase64(string b64)
        {
            byte[] raw = Convert.FromBase64String(b64);
            using (MemoryStream ms = new MemoryStream(raw))
            using (GZipStream gz = new GZipStream(ms, CompressionMode.Decompress))
            using (MemoryStream o = new MemoryStream())
            {
                gz.CopyTo(o);
                return o.ToArray();
            }
        }

        // --- DirectWrite custom font loader ---

        private sealed class EmbeddedFontLoader : SharpDX.CallbackBase,
            SharpDX.DirectWrite.FontCollectionLoader, SharpDX.DirectWrite.FontFileLoader
        {
            /// <summary>
            /// Entry i is the stream for file key i.
            /// </summary>
            private readonly EmbeddedFontStream[] fontData;
            /// <summary>
            /// Unmanaged array of ints in which slot i holds i; with three files it is 12 bytes
            /// holding 0, 1, 2 at offsets 0, 4, 8.
            /// </summary>
            private readonly nint keyBuffer;

            public EmbeddedFontLoader()
            {
                string[] files = new[] { UiStrings.PayloadNurr(), UiStrings.PayloadYoung(), UiStrings.PayloadDejaVu() };
                fontData = new EmbeddedFontStream[files.Length];
                keyBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(4 * files.Length);
                for (int i = 0; i < files.Length; i++)
                {
                    byte[] data = DecompressBase64(files[i]);
                    nint p = System.Runtime.InteropServices.Marshal.AllocHGlobal(data.Length);
                    System.Runtime.InteropServices.Marshal.Copy(data, 0, p, data.Length);
                    // The unmanaged copy lives as long as the stream that points at it.
                    fontData[i] = new EmbeddedFontStream(p, data.Length);
                    System.Runtime.InteropServices.Marshal.WriteInt32(keyBuffer, 4 * i, i);
                }
            }

            public int GetFontFileCount() { return fontData.Length; }

            /// <summary>
            /// Points at slot i; for i = 2 it is keyBuffer + 8, and reading an int there gives back
            /// 2.
            /// </summary>
            public nint GetFileKeyPointer(int i) { return new System.IntPtr(((System.IntPtr)keyBuffer).ToInt64() + 4 * i); }

            public SharpDX.DirectWrite.FontFileEnumerator CreateEnumeratorFromKey(
                SharpDX.DirectWrite.Factory factory, SharpDX.DataPointer collectionKey)
            {
                // The collection key is ignored, so every collection built from this loader lists
                // all files.
                return new EmbeddedFontEnumerator(factory, this);
            }

            public SharpDX.DirectWrite.FontFileStream CreateStreamFromKey(SharpDX.DataPointer fontFileReferenceKey)
            {
                // Keys must be exactly one int, and its value must index fontData; anything else
                // throws back into DirectWrite.
                if (fontFileReferenceKey.Size != 4)
                    throw new ArgumentException(UiStrings.BadStreamKeyMessage());
                int i = System.Runtime.InteropServices.Marshal.ReadInt32(fontFileReferenceKey.Pointer);
                if (i < 0 || i >= fontData.Length)
                    throw new ArgumentOutOfRangeException(UiStrings.BadStreamKeyMessage());
                // The same stream object is returned for every request for a given key.
                return fontData[i];
            }
        }

        private sealed class EmbeddedFontStream : SharpDX.CallbackBase, SharpDX.DirectWrite.FontFileStream
        {
            private readonly nint baseAddress;
            private readonly long fileSize;

            public EmbeddedFontStream(nint data, long size)
            {
                this.baseAddress = data;
                this.fileSize = size;
            }

            public void ReadFileFragment(out nint fragmentStart, long fileOffset,
                long fragmentSize, out nint fragmentContext)
            {
                fragmentContext = System.IntPtr.Zero;
                // The whole fragment must lie in the file; with fileSize 100, offset 90 and size
                // 20 the end would be 110, which exceeds 100 and throws.
                if (fileOffset < 0 || fragmentSize < 0 || fileOffset + fragmentSize > fileSize)
                {
                    fragmentStart = System.IntPtr.Zero;
                    throw new ArgumentOutOfRangeException(UiStrings.StreamFragmentOutOfBoundsMessage());
                }
                // Points directly into the unmanaged copy with no copying, which is why
                // ReleaseFileFragment has nothing to free.
                fragmentStart = new System.IntPtr(((System.IntPtr)baseAddress).ToInt64() + fileOffset);
            }

            public void ReleaseFileFragment(nint fragmentContext) { }
            public long GetFileSize() { return fileSize; }
            public long GetLastWriteTime() { return 0; }
        }

        private sealed class EmbeddedFontEnumerator : SharpDX.CallbackBase, SharpDX.DirectWrite.FontFileEnumerator
        {
            private readonly SharpDX.DirectWrite.Factory factory;
            private readonly EmbeddedFontLoader loader;
            /// <summary>
            /// Starts before the first file, so the first MoveNext selects index 0.
            /// </summary>
            private int index = -1;
            private SharpDX.DirectWrite.FontFile currentFile;

            public EmbeddedFontEnumerator(SharpDX.DirectWrite.Factory factory, EmbeddedFontLoader loader)
            {
                this.factory = factory;
                this.loader = loader;
            }

            public bool MoveNext()
            {
                // Each move disposes the previous FontFile, so only the current one is held.
                if (currentFile != null) { currentFile.Dispose(); currentFile = null; }
                index++;
                if (index >= loader.GetFontFileCount()) return false;
                // DirectWrite later passes this four-byte key back to CreateStreamFromKey to get
                // the file's bytes.
                currentFile = new SharpDX.DirectWrite.FontFile(factory, loader.GetFileKeyPointer(index), 4, loader);
                return true;
            }

            public SharpDX.DirectWrite.FontFile CurrentFontFile
            {
                // Adds a reference before returning, because the caller gets its own reference
                // while the enumerator disposes its copy on the next MoveNext.
                get
                {
                    ((SharpDX.IUnknown)currentFile).AddReference();
                    return currentFile;
                }
            }
        }
    }
}
