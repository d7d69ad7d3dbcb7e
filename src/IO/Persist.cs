/*
 * Keeps one in-memory object of type T in step with an external store. PersistAndSync<T> loads and
 * saves it through a pluggable Persistence, and it listens to a Synchronizer that reports when the
 * store is created, changed or removed from outside. Init stores the persistence, attaches the
 * synchronizer and loads at once. Load and Save each detach the synchronizer while the store is
 * accessed and reattach it afterwards. A Retry result, and any unsuccessful reload after a
 * notification, is handed to asyncLoad with a 10 ms delay, and the volatile processingUpdate flag
 * makes new notifications wait while a reload is pending.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using com.quadaro.commons;
using System.Threading;
using System.Diagnostics;

namespace PelveRix.IO
{
    /// <summary>
    /// T needs a public parameterless constructor because CreateObject builds default instances
    /// with new T(), and the lazy Object getter relies on CreateObject.
    /// </summary>
    public class PersistAndSync<T> where T : new()
    {
        #region PersistAndSync Delegates
        /// <summary>
        /// Raised after a reload triggered by the synchronizer's Changed notification: before is
        /// the instance held before the reload, and after is the one the reload stored.
        /// </summary>
        public delegate void ChangedEvent(T before, T after);
        public delegate void CreatedEvent(T created);
        public delegate void ErrorEvent(string error, Exception associatedException);
        #endregion

        #region PersistAndSync Events
        public event CreatedEvent Created;
        public event ChangedEvent Changed;
        public event ErrorEvent Error;
        #endregion

        #region PersistAndSync Result Enum
        /// <summary>
        /// Outcome of a Load or Save. Retry makes the wrapper repeat the call after
        /// retryInMilliseconds, and Create makes Load build a default object. Failed takes the same
        /// path as Succeded in both Load and Save, which only reattaches the synchronizer.
        /// </summary>
        public enum PersistResult
        {
            Succeded,
            Failed,
            Retry,
            Create
        }
        #endregion

        #region PersistAndSync Persistence Class
        /// <summary>
        /// Abstract class
        /// </summary>
        public class Persistence
        {
            #region Properties
            /// <summary>
            /// The base class answers false for both CanLoad and CanSave; subclasses report whether
            /// their store is present.
            /// </summary>
            public virtual bool CanLoad
            {
                get
                {
                    bool ret = false;
                 
                    return ret;
                }
            }

            public virtual bool CanSave
            {
                get
                {
                    bool ret = false;

                    return ret;
                }
            }
            #endregion

            #region Methods
            /// <summary>
            /// The default implementation loads nothing: it clears the out value and reports
            /// Failed, so a wrapper using the base class ends up with an object created by the
            /// Object getter.
            /// </summary>
            public virtual PersistResult Load(out T targetObject)
            {
                targetObject = default(T);

                return PersistResult.Failed;
            }

            public virtual PersistResult Save(T targetObject)
            {
                return PersistResult.Failed;
            }
            #endregion
        }
        #endregion

        #region PersistAndSync Synchronizer Class
        /// <summary>
        /// Abstract Class
        /// Synchronizers must define Init and Uninit.
        /// </summary>
        public class Synchronizer
        {
            #region Delegates
            public delegate void CreatedEvent();
            public delegate void ChangedEvent();
            public delegate void RemovedEvent();
            #endregion

            #region Events
            /// <summary>
            /// Changed and Removed also use the CreatedEvent delegate, and all three are
            /// parameterless, so a handler learns only that the store was touched and must reload
            /// to see what changed.
            /// </summary>
            public event CreatedEvent Created;
            public event CreatedEvent Changed;
            public event CreatedEvent Removed;
            #endregion

            #region Methods
            /// <summary>
            /// Init starts watching and Uninit stops it. When a synchronizer is attached,
            /// PersistAndSync calls Uninit before every Load and Save and calls Init again
            /// afterwards, so implementations must cope with repeated Init/Uninit pairs.
            /// </summary>
            public virtual void Init() { }
            public virtual void Uninit() { }

            #region Fire Events
            /// <summary>
            /// The Fire methods let subclasses raise the events from their own callbacks; each one
            /// does nothing when no handler is attached.
            /// </summary>
            public void FireCreated()
            {
                if (Created != null)
                {
                    Created();
                }
            }

            public void FireChanged()
            {
                if (Changed != null)
                {
                    Changed();
                }
            }

            public void FireRemoved()
            {
                if (Removed != null)
                {
                    Removed();
                }
            }
            #endregion
            #endregion
        }
        #endregion

        /// <summary>
        /// Attaches nothing and loads nothing. Assign Persist and Synch and then call Load to
        /// populate the object; otherwise Object hands out a fresh new T().
        /// </summary>
        public PersistAndSync() { }

        /// <summary>
        /// Same as passing a null synchronizer: the object is loaded once, and later changes to the
        /// store are not observed.
        /// </summary>
        public PersistAndSync(Persistence persistObj)
        {
            Init(persistObj, null);
        }

        public PersistAndSync(Persistence persistObj, Synchronizer syncObj)
        {
            Init(persistObj, syncObj);
        }

        /// <summary>
        /// Delay in milliseconds used before retried loads and saves, before the first reload after
        /// a notification, and between polls of processingUpdate.
        /// </summary>
        const int retryInMilliseconds = 10;
        /// <summary>
        /// Overwritten by every LoadFromPersistence call made while persist is set, even one that
        /// fails, because the out parameter must always be assigned.
        /// </summary>
        protected T targetObject = default(T);
        /// <summary>
        /// Load retries, Save retries and notification reloads are all handed to asyncLoad; each
        /// use replaces its Target before calling Delay.
        /// </summary>
        protected DelayedDelegateEvent asyncLoad = new DelayedDelegateEvent(true);
        protected DelayedDelegateEvent asyncSave = new DelayedDelegateEvent(true);
        /// <summary>
        /// Set when a notification schedules a reload and cleared only when that reload succeeds.
        /// It is volatile because sync_Created and sync_Changed poll it in a sleep loop.
        /// </summary>
        protected volatile bool processingUpdate = false;

        /// <summary>
        /// When true, removal of the store makes sync_Removed write the current object back through
        /// Save.
        /// </summary>
        protected bool publisher = false;

        /// <summary>
        /// Converting to T goes through Object, so a wrapper with no loaded object yields a newly
        /// created default T rather than null.
        /// </summary>
        public static implicit operator T(PersistAndSync<T> target)
        {
            return target.Object;
        }

        /// <summary>
        /// The persistence must be set before Load runs. The synchronizer is attached first so that
        /// Load can detach it around the read and reattach it afterwards.
        /// </summary>
        protected void Init(Persistence persistObj, Synchronizer syncObj)
        {
            persist = persistObj;

            UpdateSynchronization(syncObj);

            // load from the persistence
            Load();
        }

        #region Properties
        /// <summary>
        /// Setting Persist does not reload; call Load afterwards to pick up the new store.
        /// </summary>
        public Persistence Persist 
        {
            get
            {
                return persist;
            }

            set
            {
                persist = value;
            }
        }

        /// <summary>
        /// Setting Synch uninitialises and unsubscribes the previous synchronizer before
        /// initialising and subscribing the new one; assigning null only detaches.
        /// </summary>
        public Synchronizer Synch
        {
            get
            {
                return sync;
            }

            set
            {
                UpdateSynchronization(value);
            }
        }

        /// <summary>
        /// Both CanLoad and CanSave report false when no persistence is set; otherwise they defer
        /// to the persistence.
        /// </summary>
        public bool CanLoad
        {
            get
            {
                bool ret = false;

                if (persist != null)
                {
                    ret = persist.CanLoad;
                }

                return ret;
            }
        }

        public bool CanSave
        {
            get
            {
                bool ret = false;

                if (persist != null)
                {
                    ret = persist.CanSave;
                }

                return ret;
            }
        }

        /// <summary>
        /// Lazily creates a default object when nothing is held, including after a load that left
        /// targetObject null.
        /// </summary>
        public T Object
        {
            get
            {
                if (targetObject == null)
                {
                    CreateObject();
                }

                return targetObject;
            }
        }

        public bool Publisher
        {
            get
            {
                return publisher;
            }

            set
            {
                publisher = value;
            }
        }
        #endregion

        #region Internal Methods
        protected void UpdateSynchronization(Synchronizer syncObj)
        {
            // if we have an existing sync, clean it up
            if (sync != null)
            {
                // Uninit comes before unsubscribing, so the old synchronizer stops producing
                // notifications before its handlers are removed.
                sync.Uninit();
                
                // remmove the callbacks
                sync.Created -= new PersistAndSync<T>.Synchronizer.CreatedEvent(sync_Created);
                sync.Changed -= new PersistAndSync<T>.Synchronizer.CreatedEvent(sync_Changed);
                sync.Removed -= new PersistAndSync<T>.Synchronizer.CreatedEvent(sync_Removed);
                sync = null;
            }

            // if the sync object is new, then init it
            if (syncObj != null)
            {
                sync = syncObj;

                // Init runs before the handlers are added, so a notification raised during Init
                // itself does not reach this wrapper.
                sync.Init();

                // add the callbacks
                sync.Created += new PersistAndSync<T>.Synchronizer.CreatedEvent(sync_Created);
                sync.Changed += new PersistAndSync<T>.Synchronizer.CreatedEvent(sync_Changed);
                sync.Removed += new PersistAndSync<T>.Synchronizer.CreatedEvent(sync_Removed);
            }
        }
        
        // when Object target is null, call create object with the default argument
        protected virtual void CreateObject()
        {
            // Virtual so that subclasses can seed a new object with their own defaults; the Object
            // getter and the Create result of Load both go through here.
            targetObject = new T();
        }
        #endregion

        protected Persistence persist;
        protected Synchronizer sync;

        /// <summary>
        /// Loads straight into targetObject through the out parameter, so the held object is
        /// replaced even when the result is Retry or Failed. Without a persistence it reports
        /// Failed and keeps the current object.
        /// </summary>
        virtual protected PersistResult LoadFromPersistence()
        {
            PersistResult retVal = PersistResult.Failed;

            if (persist != null)
            {
                retVal = persist.Load(out targetObject);
            }

            return retVal;
        }

        /// <summary>
        /// Without a persistence this reports Failed, which Save handles the same way as success.
        /// </summary>
        virtual protected PersistResult SaveToPersistence()
        {
            PersistResult retVal = PersistResult.Failed;

            if (persist != null)
            {
                retVal = persist.Save(targetObject);
            }

            return retVal;
        }

        /// <summary>
        /// The synchronizer is detached first so that no notifications are handled while the store
        /// is read. Example: a FilePersistence read that throws returns Retry, so Load reattaches
        /// the watcher and has asyncLoad call Load again after 10 ms. This repeats until a result
        /// other than Retry comes back.
        /// </summary>
        public void Load()
        {
            Synchronizer savedSync = sync;

            UpdateSynchronization(null);

            switch (LoadFromPersistence())
            {
                    // everything is ok
                case PersistResult.Succeded:
                // Failed also lands here: the synchronizer is reattached, and whatever the
                // persistence put into targetObject stays.
                default:
                    // reestablish the save synchronizer
                    UpdateSynchronization(savedSync);
                    break;

                    // the operation failed and needs to be retried
                    // call myself again after a short delay.
                case PersistResult.Retry:
                    UpdateSynchronization(savedSync);
                    asyncLoad.Target = new DelegateUtils.NoParameter(Load);
                    asyncLoad.Parameters = null;
                    asyncLoad.Delay("Retrying...Load", retryInMilliseconds);
                    break;

                    // create the object based on defaults.
                case PersistResult.Create:
                    {
                        // Create comes from a missing file or a null stream; the held object is
                        // replaced through CreateObject.
                        UpdateSynchronization(savedSync);

                        // create the object
                        CreateObject();
                    }
                    break;
            }
        }

        /// <summary>
        /// Mirrors Load. With a FileSynchronizer, the watcher is stopped during the write, and the
        /// replacement watcher created on reattach starts only after the write.
        /// </summary>
        public void Save()
        {
            Synchronizer savedSync = sync;

            UpdateSynchronization(null);

            switch (SaveToPersistence())
            {
                    // everything is ok
                case PersistResult.Succeded:
                // Create, Failed and Succeded all land here, so a Failed save is not retried.
                default:
                    // reestablish the save synchronizer
                    UpdateSynchronization(savedSync);
                    break;

                    // the operation failed and needs to be retried
                    // call myself again after a short delay.
                case PersistResult.Retry:
                    UpdateSynchronization(savedSync);
                    // Save retries share asyncLoad, so its Target is overwritten with Save.
                    asyncLoad.Target = new DelegateUtils.NoParameter(Save);
                    asyncLoad.Parameters = null;
                    asyncLoad.Delay("Retrying...Save", retryInMilliseconds);
                    break;
            }
        }

        /// <summary>
        /// Runs after sync_Changed's delay. tempObject is captured first because
        /// LoadFromPersistence replaces targetObject; on success, Changed receives that earlier
        /// instance and the new one, and processingUpdate is cleared. Any other result, including
        /// Create for a deleted file, reschedules this method and leaves processingUpdate set, so
        /// later notifications keep waiting.
        /// </summary>
        private void DelayedOnChanged()
        {
            T tempObject = this.Object;

            // if the load succeded, notify the outside world
            if (LoadFromPersistence() == PersistResult.Succeded)
            {
                Changed?.Invoke(tempObject, Object);

                processingUpdate = false;

                return;
            }

            // from here, we failed to load, try again shortly
            asyncLoad.Target = new DelegateUtils.NoParameter(DelayedOnChanged);
            asyncLoad.Parameters = null;
            asyncLoad.Delay("Retrying...DelayedOnChanged", retryInMilliseconds);
        }

        /// <summary>
        /// Same retry loop as DelayedOnChanged, but Created receives only the reloaded object.
        /// </summary>
        private void DelayedOnCreate()
        {
            // if the load succeded, notify the outside world
            if (LoadFromPersistence() == PersistResult.Succeded)
            {
                Created?.Invoke(Object);

                processingUpdate = false;

                return;
            }

            // from here, we failed to load, try again shortly
            asyncLoad.Target = new DelegateUtils.NoParameter(DelayedOnCreate);
            asyncLoad.Parameters = null;
            asyncLoad.Delay("Retrying...DelayedOnCreate", retryInMilliseconds);
        }

        /// <summary>
        /// Raises Error only when someone has subscribed; subclasses can use it to report failures.
        /// </summary>
        protected void FireError(string errorText, Exception e)
        {
            if (Error != null)
            {
                Error(errorText, e);
            }
        }

        /// <summary>
        /// Blocks the calling thread, polling every 10 ms, until any pending reload has succeeded,
        /// and then schedules DelayedOnCreate. For a FileSynchronizer the calling thread is the
        /// FileSystemWatcher callback thread. With no Created subscribers nothing is reloaded, and
        /// the held object stays as it was.
        /// </summary>
        private void sync_Created()
        {
            while (processingUpdate == true)
            {
                System.Threading.Thread.Sleep(retryInMilliseconds);
            }

            if (Created != null && 
                processingUpdate == false)
            {
                processingUpdate = true;

                asyncLoad.Target = new DelegateUtils.NoParameter(DelayedOnCreate);
                asyncLoad.Parameters = null;
                asyncLoad.Delay("DelayedOnCreate", retryInMilliseconds);
            }
        }

        /// <summary>
        /// Same as sync_Created, but it schedules DelayedOnChanged and does so only when Changed
        /// has subscribers.
        /// </summary>
        private void sync_Changed()
        {
            while (processingUpdate == true)
            {
                System.Threading.Thread.Sleep(retryInMilliseconds);
            }

            if (Changed != null &&
                processingUpdate == false)
            {
                processingUpdate = true;

                asyncLoad.Target = new DelegateUtils.NoParameter(DelayedOnChanged);
                asyncLoad.Parameters = null;
                asyncLoad.Delay("DelayedOnChanged", retryInMilliseconds);
            }
        }

        /// <summary>
        /// Only a publisher rewrites the store after it has been removed; Save stops the watcher
        /// while the file is recreated.
        /// </summary>
        private void sync_Removed()
        {
            if (this.Publisher == true)
            {
                Save();
            }
        }
    }

    /* useful generic classes that any app can use to implement synchronization and persintence strategies */
    public class FileSynchronizer<T> : PersistAndSync<T>.Synchronizer where T : new()
    {
        /// <summary>
        /// Created in Init and discarded in Uninit, so each Init/Uninit pair uses a new watcher.
        /// </summary>
        protected FileSystemWatcher fileWatcher;
        protected string filePath;

        public FileSynchronizer()
        {
        }

        /// <summary>
        /// The path is set only at construction, with no setter, so the parameterless constructor
        /// leaves it null, and Init needs it to build the watcher.
        /// </summary>
        public FileSynchronizer(string path)
        {
            filePath = path;
        }

        public string Path
        {
            get
            {
                return filePath;
            }
        }

        #region Methods
        public override void Init()
        {
            // Watches the path's directory with the file name as the filter, so only events for
            // that one file arrive.
            fileWatcher = new FileSystemWatcher(
                System.IO.Path.GetDirectoryName(this.Path),
                System.IO.Path.GetFileName(this.Path) );

            fileWatcher.EnableRaisingEvents = true;

            fileWatcher.Created += new FileSystemEventHandler(fileWatcher_Created);
            fileWatcher.Changed += new FileSystemEventHandler(fileWatcher_Changed);
            fileWatcher.Deleted += new FileSystemEventHandler(fileWatcher_Deleted);
        }

        /// <summary>
        /// Must follow Init, because it uses the watcher that Init created.
        /// </summary>
        public override void Uninit()
        {
            fileWatcher.EnableRaisingEvents = false;

            fileWatcher.Created -= new FileSystemEventHandler(fileWatcher_Created);
            fileWatcher.Changed -= new FileSystemEventHandler(fileWatcher_Changed);
            fileWatcher.Deleted -= new FileSystemEventHandler(fileWatcher_Deleted);

            fileWatcher = null;
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// Watcher callbacks map one to one onto the synchronizer's events, and no file details are
        /// passed on.
        /// </summary>
        private void fileWatcher_Created(object sender, FileSystemEventArgs e)
        {
            FireCreated();
        }

        private void fileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            FireChanged();
        }

        private void fileWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            FireRemoved();
        }

        #endregion
    }

    /// <summary>
    /// Stores T as plain XmlSerializer output in a single file and uses the file's presence to
    /// choose between loading and creating.
    /// </summary>
    public class FilePersistence<T> : PersistAndSync<T>.Persistence where T : new()
    {
        public FilePersistence()
        {
        }

        public FilePersistence(string path)
        {
            Path = path;
        }

        #region Properties
        protected string filePath;

        public string Path
        {
            get
            {
                return filePath;
            }

            set
            {
                filePath = value;
            }
        }

        /// <summary>
        /// Reads the whole file with one call and throws CriticalException instead of returning
        /// null when no path is set.
        /// </summary>
        public byte[] ByteArray
        {
            get
            {
                if (this.Path != null)
                {
                    // Use FileStream object to read the file.
                    using (FileStream fileToRead = new FileStream(this.Path, FileMode.Open, FileAccess.Read))
                    {
                        // Use FileStrem object to fill the data in Byte array
                        byte[] bytes = new Byte[fileToRead.Length];
                        fileToRead.Read(bytes, 0, System.Convert.ToInt32(fileToRead.Length));

                        return bytes;
                    }
                }

                throw new CriticalException("Please specify a Path before converting to a byte array.");
            }
        }

        /// <summary>
        /// Loading needs an existing file, while saving needs only a path, because Save creates the
        /// file.
        /// </summary>
        public override bool CanLoad
        {
            get
            {
                bool ret = false;

                // we must have a file path
                ret = (Path != null) && File.Exists(Path);

                return ret;
            }
        }

        public override bool CanSave
        {
            get
            {
                bool ret = false;

                // we must have a file path
                ret = (Path != null);

                return ret;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// With a null path nothing is read, and the result is Succeded with a default value, which
        /// the wrapper's Object getter turns into a new T.
        /// </summary>
        public override PersistAndSync<T>.PersistResult Load(out T targetObject)
        {
            PersistAndSync<T>.PersistResult ret = PersistAndSync<T>.PersistResult.Succeded;

            targetObject = default(T);

            if (this.Path != null)
            {
                if (File.Exists(this.Path) == false)
                {
                    // if the file does not exist return a status 
                    // that indicates to the consumer to create a 
                    // new object
                    ret = PersistAndSync<T>.PersistResult.Create;
                }
                else
                {
                    // Any read or parse error is logged and reported as Retry, so the wrapper
                    // reads the file again after 10 ms.
                    try
                    {
                        XmlSerializer xs = new XmlSerializer(typeof(T));
                        using XmlTextReader readFile = new XmlTextReader(this.Path);
                        // A null resolver stops external DTDs and entities from being fetched
                        // during parsing.
                        readFile.XmlResolver = null;

                        object o = xs.Deserialize(readFile);

                        readFile.Close();

                        if (o != null)
                        {
                            targetObject = (T)o;
                        }
                    }
                    catch (Exception e)
                    {
                        Log4NetHelper.LogInstance.Error(e.Message, e);
                        ret = PersistAndSync<T>.PersistResult.Retry;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// With a null path nothing is written, yet the result is still Succeded.
        /// </summary>
        public override PersistAndSync<T>.PersistResult Save(T targetObject)
        {
            PersistAndSync<T>.PersistResult ret = PersistAndSync<T>.PersistResult.Succeded;

            if (this.Path != null)
            {
                try
                {
                    // XmlTextWriter creates or overwrites the file, so the previous contents are
                    // replaced. Errors are logged and returned as Failed, which the wrapper does
                    // not retry.
                    XmlSerializer xs = new XmlSerializer(typeof(T));

                    using XmlTextWriter writeFile = new XmlTextWriter(Path, System.Text.Encoding.UTF8);

                    xs.Serialize(writeFile, targetObject);
                    writeFile.Flush();

                    writeFile.Close();
                }
                catch (Exception e)
                {
                    Log4NetHelper.LogInstance.Error(e.Message, e);
                    ret = PersistAndSync<T>.PersistResult.Failed;
                }
            }

            return ret;
        }
        #endregion
    }

    /// <summary>
    /// Stores T as XML in a stream supplied by the caller. Length, Position and SetLength are all
    /// used, so the stream must support seeking, and Save also needs it writable.
    /// </summary>
    public class StreamPersistence<T> : PersistAndSync<T>.Persistence where T : new()
    {
        public StreamPersistence()
        {
        }

        public StreamPersistence(Stream stream)
        {
            streamData = stream;
        }

        protected Stream streamData;

        public Stream Stream
        {
            get
            {
                return streamData;
            }
        }

        /// <summary>
        /// Loading needs a non-empty stream; saving needs only a stream.
        /// </summary>
        public override bool CanLoad
        {
            get
            {
                bool ret = false;

                ret = (Stream != null) && Stream.Length > 0;

                return ret;
            }
        }

        public override bool CanSave
        {
            get
            {
                bool ret = false;

                ret = (Stream != null);

                return ret;
            }
        }

        #region Methods
        private void _Load(Stream _streamData, out T targetObject)
        {
            XmlSerializer xs = new XmlSerializer(typeof(T));
            System.Xml.XmlTextReader readFile = null;

            streamData.Position = 0;    // important, reset position to 0

            readFile = new System.Xml.XmlTextReader(_streamData);
            readFile.XmlResolver = null;
            object obj = xs.Deserialize(readFile);

            if (obj != null)
            {
                targetObject = (T)obj;
                return;
            }

            targetObject = default(T);
            return;
        }

        /// <summary>
        /// Convert streams to memory streams if they are not already
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        private static MemoryStream Stream2MemoryStream(Stream stream)
        {
            MemoryStream newStream = null;

            // Rewinds the source, so the copy always covers the whole stream no matter where an
            // earlier write left the position.
            stream.Position = 0;

            // leaveOpen is true, so disposing the reader leaves the caller's stream open.
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                MemoryStream ns = new MemoryStream();

                const int bufferSize = 1024;
                byte[] buffer = new byte[bufferSize];
                int read;

                while ((read = reader.Read(buffer, 0, bufferSize)) > 0)
                {
                    ns.Write(buffer, 0, read);
                }

                // Rewound so that readers of the copy start at the beginning.
                ns.Position = 0;

                newStream = ns;
            }

            return newStream;
        }

        /// <summary>
        /// Keeps only the span from the first '&lt;' to the last '&gt;'. Example: bytes spelling
        /// "ab&lt;x&gt;1&lt;/x&gt;\r\n" become "&lt;x&gt;1&lt;/x&gt;", and the same text is
        /// returned in xmlString. Without a '&lt;' followed later by a '&gt;', the data comes back
        /// unchanged and xmlString stays empty.
        /// </summary>
        private byte[] fixXMLData(byte[] data, out string xmlString)
        {
            byte[] ret = data;

            xmlString = string.Empty;

            // FIX *tstsk File Format
            // this code is modified to handle the format change
            // with the *.tstsk files. The new file format added in 
            // SP 11 for TSD 9.1. The new file format contains 
            // "CabinetId = '{XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}"
            // before the <bars></bars> element.
            //
            // the FIX is to filter the XMLSerail type portion of 
            // the garbage attached by CLI system in SP12,
            // Be specific about what to do when the *tstsk file
            // is saved in new file format
            if (data.Length > 0)
            {
                string dataString = Encoding.UTF8.GetString(data);

                int startIndex = dataString.IndexOf("<");
                int lastIndex = dataString.LastIndexOf(">");

                if (startIndex >= 0 && lastIndex > startIndex)
                {
                    // Both ends are included: a '<' at index 2 and a '>' at index 9 give a
                    // substring of 8 characters.
                    dataString = dataString.Substring(startIndex, (lastIndex - startIndex) + 1);

                    ret = Encoding.UTF8.GetBytes(dataString);

                    xmlString = dataString;
                }
            }

            return ret;
        }

        /// <summary>
        /// A null stream asks the wrapper to create a default object. An empty stream gives
        /// Succeded with a default value, which the Object getter then creates lazily.
        /// </summary>
        public override PersistAndSync<T>.PersistResult Load(out T targetObject)
        {
            PersistAndSync<T>.PersistResult ret = PersistAndSync<T>.PersistResult.Succeded;

            targetObject = default(T);

            if (streamData != null)
            {
                if (streamData.Length > 0)
                {
                    string xmlString = string.Empty;

                    try
                    {
                        // convert the stream to a memory stream for debuggin reasons
                        MemoryStream debugStream = streamData as MemoryStream;

                        if (debugStream == null)
                        {
                            // Copying reads the whole stream from its start and leaves it open,
                            // as ToArray does on a MemoryStream that is passed in.
                            debugStream = Stream2MemoryStream(streamData);
                        }

                        // sometimes there is more garbage in the memory stream before the XML begins
                        byte[] streamBuffer = debugStream.ToArray();

                        // Only xmlString is parsed after this. If trimming found no markup it is
                        // empty, parsing throws, and the result is Retry.
                        streamBuffer = fixXMLData(streamBuffer, out xmlString);

                        // A fresh T supplies the type that picks the serializer and the expected
                        // root name; the saved root, named Root, is renamed to it.
                        object obj = new T();

                        SerializationUtil.DeserializeObject(ref obj, xmlString);

                        targetObject = (T)obj;
                    }
                    catch (Exception e)
                    {
                        Log4NetHelper.LogInstance.Error("Error Saving " + xmlString, e);
                        // Parse errors become Retry, so the wrapper reloads every 10 ms until the
                        // stream parses.
                        ret = PersistAndSync<T>.PersistResult.Retry;
                    }
                }
            }
            else
            {
                ret = PersistAndSync<T>.PersistResult.Create;
            }

            return ret;
        }

        /// <summary>
        /// SerializeObject wraps the content in a Root element with name and type attributes; on
        /// the way back, DeserializeObject drops those attributes and renames the root.
        /// </summary>
        public override PersistAndSync<T>.PersistResult Save(T targetObject)
        {
            PersistAndSync<T>.PersistResult ret = PersistAndSync<T>.PersistResult.Succeded;

            string xmlString = null;
            
            if (streamData != null)
            {
                try
                {
                    xmlString = SerializationUtil.SerializeObject(targetObject);

                    // reset the position
                    streamData.Position = 0;
                    // Truncating after rewinding keeps leftover bytes from a longer earlier save
                    // out of the result. A null target serializes to an empty string and leaves
                    // the stream empty, so a later Load returns Succeded with a default value.
                    streamData.SetLength(0);

                    byte[] myBytes = Encoding.UTF8.GetBytes(xmlString);
                    // The stream is left positioned at its end. Load does not depend on that,
                    // because it either copies from position 0 or uses ToArray.
                    streamData.Write(myBytes, 0, myBytes.Length);

                }
                catch (Exception e)
                {
                    Log4NetHelper.LogInstance.Error("Error Saving " + xmlString, e);

                    Trace.TraceError(this.ToString(), e, this);
                    // Failures return Failed, which the wrapper does not retry.
                    ret = PersistAndSync<T>.PersistResult.Failed;
                }
            }

            return ret;
        }

        #endregion
    }
}
