/*
 * Implements StorageProviderInterface over a single XML document. A StorageData holds named
 * RecordStores (token ids), and each store holds key and byte-array KV pairs. Every public call
 * locks the instance and loads the whole document on first need. After a change it writes the
 * whole document back. invalidateCache and delete drop the cached copy so the next call reloads.
 * Failures are wrapped in StorageProviderException, except that getValue lets its own
 * StorageProviderException instances through unchanged.
 */
using com.alrilix.tokenlib.storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace TokenLib
{
    public class XStorageProvider : StorageProviderInterface
    {
        /// <summary>
        /// Static, so all instances read and write the same source; load, save and delete
        /// dereference it, so it must be assigned before first use.
        /// </summary>
        public static IStorageProviderSource source;
        /// <summary>
        /// Null means not loaded; every operation checks this under the lock and loads from source
        /// before touching the data.
        /// </summary>
        private StorageData loadedData;

        public string[] getRecordStores()
        {
            try
            {
                lock (this)
                {
                    if (loadedData == null)
                    {
                        load();
                    }
                    // Names come back in the order the stores appear in the stored list.
                    return loadedData.recordStores.Select(r => r.name).ToArray();
                }
            }
            catch (Exception e)
            {
                throw new StorageProviderException("getRecordStores", e);
            }
        }

        public byte[] getValue(string tokenId, string key)
        {
            if (tokenId == null) throw new ArgumentNullException("tokenId");
            if (key == null) throw new ArgumentNullException("key");
            try
            {
                lock (this)
                {
                    if (loadedData == null)
                    {
                        load();
                    }
                    // SingleOrDefault throws if two stores share a name; that error is caught
                    // below and wrapped as a general getValue failure.
                    var recordStore = loadedData.recordStores.SingleOrDefault(r => r.name == tokenId);
                    // A missing key in an existing store raises the NotFound subtype, while a
                    // missing store raises the plain StorageProviderException.
                    if (recordStore != null)
                    {
                        var value = recordStore.values.SingleOrDefault(v => v.key == key);
                        if (value != null) return value.value;

                        //not found
                        throw new StorageProviderException_NotFound("Value not found: " + key);
                    }

                    //else
                    throw new StorageProviderException("Store not found: " + tokenId);
                }
            }
            catch (StorageProviderException)
            {
                // Rethrows as-is so the not-found subtype and its message are not wrapped again by
                // the general handler below.
                throw;
            }
            catch (Exception e)
            {
                throw new StorageProviderException("getValue", e);
            }
        }

        public void setValue(string tokenId, string key, byte[] value)
        {
            if (tokenId == null) throw new ArgumentNullException("tokenId");
            if (key == null) throw new ArgumentNullException("key");
            if (value == null) throw new ArgumentNullException("value");

            try
            {
                lock (this)
                {
                    if (loadedData == null)
                    {
                        load();
                    }
                    // Set when a store or key entry is created, so a new entry is written even if
                    // later comparisons would skip the save.
                    bool shouldSave = false;

                    var recordStore = loadedData.recordStores.SingleOrDefault(r => r.name == tokenId);
                    if (recordStore == null)
                    {
                        recordStore = new RecordStore(tokenId);
                        loadedData.recordStores.Add(recordStore);
                        shouldSave = true;
                    }

                    var v = recordStore.values.SingleOrDefault(a => a.key == key);
                    if (v == null)
                    {
                        v = new KV(key);
                        recordStore.values.Add(v);
                        shouldSave = true;
                    }

                    // Writes only for a new entry or changed bytes; for example, setting the same
                    // three bytes again skips the disk write.
                    if (shouldSave || v.value == null || value == null || !v.value.SequenceEqual(value))
                    {
                        // Stores the caller's array reference itself, so later changes to that
                        // array alter the cached value.
                        v.value = value;
                        save();
                    }
                }
            }
            catch (Exception e)
            {
                throw new StorageProviderException("setValue", e);
            }
        }

        public bool isSet(string tokenId, string key)
        {
            if (tokenId == null) throw new ArgumentNullException("tokenId");
            if (key == null) throw new ArgumentNullException("key");

            try
            {
                lock (this)
                {
                    if (loadedData == null)
                    {
                        load();
                    }

                    var recordStore = loadedData.recordStores.SingleOrDefault(r => r.name == tokenId);
                    if (recordStore != null)
                    {
                        // Only the presence of the KV entry is checked, not its value.
                        return recordStore.values.SingleOrDefault(v => v.key == key) != null;
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                throw new StorageProviderException("isSet", e);
            }
        }

        public void deleteSubKey(string tokenId)
        {
            if (tokenId == null) throw new ArgumentNullException("tokenId");

            try
            {
                lock (this)
                {
                    if (loadedData == null)
                    {
                        load();
                    }
                    var recordStore = loadedData.recordStores.SingleOrDefault(r => r.name == tokenId);
                    if (recordStore != null)
                    {
                        // Removing the store drops all its keys at once; an unknown token id
                        // changes nothing and writes nothing.
                        loadedData.recordStores.Remove(recordStore);
                        save();
                    }
                }
            }
            catch (Exception e)
            {
                throw new StorageProviderException("deleteSubKey", e);
            }
        }

        //delete whole storage
        public void delete()
        {
            try
            {
                lock (this)
                {
                    // The source is deleted before the cache is cleared. If the source then
                    // returns null, the next load starts from an empty StorageData.
                    source.Delete();
                    loadedData = null;
                }
            }
            catch (Exception e)
            {
                throw new StorageProviderException("delete", e);
            }
        }

        public void invalidateCache(string reason)
        {
            lock(this)
            {
                // Drops only the cached copy and leaves the file untouched, so the next call
                // re-reads it from source.
                loadedData = null;
            }
        }


        private void load()
        {
            using (var inputStream = source.LoadOrNull())
            {
                // A null stream means nothing is stored yet, so start with an empty document
                // instead of failing.
                if (inputStream == null)
                {
                    loadedData = new StorageData();
                }
                else
                {
                    // XmlSerializer works on public fields and needs parameterless constructors,
                    // which is why the support classes below are shaped that way.
                    var ser = new XmlSerializer(typeof(StorageData));
                    loadedData = (StorageData)ser.Deserialize(inputStream);
                }
            }
        }


        private void save()
        {
            // The whole StorageData is serialized on every save; there are no partial updates.
            using (var outputStream = source.Save())
            {
                var ser = new XmlSerializer(typeof(StorageData));
                ser.Serialize(outputStream, loadedData);
            }
        }
    }


    //support classes
    public class StorageData
    {
        /// <summary>
        /// One entry per token id; names must stay unique because every lookup uses
        /// SingleOrDefault.
        /// </summary>
        public List<RecordStore> recordStores = new List<RecordStore>();

        public StorageData() { }
    }

    public class RecordStore
    {
        /// <summary>
        /// Parameterless constructor lets XmlSerializer create instances during load.
        /// </summary>
        public RecordStore() { }

        public RecordStore(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// The token id this store belongs to, matched by exact, case-sensitive string equality in
        /// the provider.
        /// </summary>
        public string name;
        public List<KV> values = new List<KV>();
    }

    public class KV
    {
        public KV() { }

        public KV(string key)
        {
            this.key = key;
        }

        public string key;
        /// <summary>
        /// Raw bytes, which XmlSerializer writes as base64 text.
        /// </summary>
        public byte[] value;
    }
}
