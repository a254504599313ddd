/*
 * Loads legacy record-store files (".rms") from one folder into memory and exposes them through a
 * read-only storage provider. The constructor parses every matching file with read, which walks a
 * Java object serialization stream: header, class descriptor, block-data header, then a counted
 * list of key/value entries. Parsed stores are kept in storageData, keyed by file name without
 * extension, and all lookups are served from there. A marker text file in the same folder records
 * a failed migration attempt, and delete removes the source files. Write operations throw
 * NotImplementedException. ByteBuffer supplies the sequential big-endian reads the parser needs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using com.alrilix.tokenlib.config;
using com.alrilix.tokenlib.storage;

/**
 * This code will read the old RMS data (structures saved by the previous versions of XTokenMessenger)
 * from the Android storage and is used to convert the data to the updates formats
 *  
 */
namespace XToken.Droid.AndroidStorage
{
    public class AndroidStorageReader : StorageProviderInterface
    {
        /// <summary>
        /// Stream header values of the Java object serialization protocol; read compares the first
        /// two shorts of each file against them.
        /// </summary>
        const UInt16 SERIALIZED_DATA_MAGIC = 0xACED;
        const UInt16 SERIALIZED_DATA_VERSION = 0x5;
        const Byte TC_NULL = 0x70;
        const Byte TC_CLASSDESC = 0x72;
        const Byte TC_OBJECT = 0x73;
        const Byte TC_BLOCKDATA = 0x77;
        const Byte TC_ENDBLOCKDATA = 0x78;
        const Byte TC_BLOCKDATALONG = 0x7A;
        const Byte SC_EXTERNALIZABLE = 0x04;
        const Byte SC_BLOCK_DATA = 0x08;
        /// <summary>
        /// Expected serialVersionUID of the stored class, compared with the 8-byte big-endian value
        /// that follows the class name.
        /// </summary>
        const UInt64 ALRILIX_STORAGE_CONTENT_UID = 11159929308094464328UL;
        const string ALRILIX_STORAGE_CONTENT_CLASS_NAME = "javax.microedition.rms.detail.StoreContents"; 


        /// <summary>
        /// Plain text file in the root folder. backupMessage writes it and StorageMigrationError
        /// reads it back; its name does not end in ".rms", so the constructor never parses it.
        /// </summary>
        public const String MIGRATION_ATTEMPTED_FILE = "MigrationAttempted";

        String rootFolder;

        /// <summary>
        /// Maps each store name (the file name without ".rms") to that store's entries. It is
        /// filled once in the constructor and never changed afterwards.
        /// </summary>
        private Dictionary<String, Dictionary<String, Byte[]>> storageData;

        /// <summary>
        /// Parses eagerly: a single malformed file makes read throw, and the whole constructor
        /// fails. Only the top level of rootPath is scanned.
        /// </summary>
        public AndroidStorageReader(String rootPath)
        {
            rootFolder = rootPath;
            storageData = new Dictionary<string, Dictionary<string, byte[]>>();

            var files = Directory.GetFiles(rootFolder);

            foreach (var fileName in files)
            {
                var simpleFileName = Path.GetFileName(fileName);
                if (simpleFileName.EndsWith(".rms"))
                {
                    var dict = read(fileName);
                    storageData.Add(Path.GetFileNameWithoutExtension(simpleFileName), dict);
                }
            }

        }

        public bool StorageExists
        {
            get
            {
                return storageData.Count > 0;
            }
        }

        /// <summary>
        /// Migration is reported as needed whenever at least one store was loaded, even if the
        /// marker file shows an earlier attempt.
        /// </summary>
        public bool StorageNeedsMigration
        {
            get
            {
                return StorageExists;
            }
        }

        /// <summary>
        /// Returns the text saved by backupMessage. It returns an empty string when no stores were
        /// loaded or no marker file exists.
        /// </summary>
        public string StorageMigrationError 
        { 
            get 
            {
                if(StorageExists)
                {
                    var migrationFilePath = Path.Combine(rootFolder, MIGRATION_ATTEMPTED_FILE);
                    if (File.Exists(migrationFilePath))
                        return File.ReadAllText(migrationFilePath);
                }
                return "";
            } 
        }

        /// <summary>
        /// Any mismatch with the expected layout throws AndroidStorageException. A truncated file
        /// throws from the array access inside ByteBuffer instead.
        /// </summary>
        private Dictionary<String, Byte[]> read(String fileName)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException();
            }

            Dictionary<String, Byte[]> dict = new Dictionary<string, byte[]>();
            ByteBuffer buffer = new ByteBuffer(File.ReadAllBytes(fileName));

            // Read header
            if (buffer.getShort() != SERIALIZED_DATA_MAGIC)
            {
                throw new AndroidStorageException("Invalid file");
            }

            if (buffer.getShort() != SERIALIZED_DATA_VERSION)
            {
                throw new AndroidStorageException("Invalid version");
            }

            if (buffer.getByte() != TC_OBJECT)
            {
                throw new AndroidStorageException("Invalid data");
            }

            // Read class info
            if (buffer.getByte() != TC_CLASSDESC)
            {
                throw new AndroidStorageException("Missing class description");
            }
            if (!buffer.getString().Equals(ALRILIX_STORAGE_CONTENT_CLASS_NAME))
            {
                throw new AndroidStorageException("Invalid class name");
            }
            if (buffer.getLong() != ALRILIX_STORAGE_CONTENT_UID)
            {
                throw new AndroidStorageException("Invalid class UID");
            }
            // The flags byte must be exactly 0x08 + 0x04 = 0x0C, meaning block data and
            // externalizable together with no other bit set.
            if (buffer.getByte() != SC_BLOCK_DATA + SC_EXTERNALIZABLE)
            {
                throw new AndroidStorageException("Invalid serialization type");
            }
            // Ignoring number of fields as it is zero
            buffer.getShort();
            if (buffer.getByte() != TC_ENDBLOCKDATA)
            {
                throw new AndroidStorageException("Missing end-block");
            }
            if (buffer.getByte() != TC_NULL)
            {
                throw new AndroidStorageException("Super class is not allowed");
            }

            // Read block data
            Byte blockDataType = buffer.getByte();
            // The block length is read only to move past it: 4 bytes in the long form, 1 byte in
            // the short form.
            if (blockDataType == TC_BLOCKDATALONG)
            {
                buffer.getInt(); // block data size - ignored
            }
            else if (blockDataType == TC_BLOCKDATA)
            {
                buffer.getByte(); // block data size - ignored
            }
            else
            {
                throw new AndroidStorageException("Invalid data size type");
            }

            // Read map size
            UInt32 count = buffer.getInt();
            // Post-decrement runs the body exactly count times; a count of 0 gives an empty
            // dictionary. Each entry is a 4-byte id, a 4-byte version, a key string, a 4-byte
            // length and that many value bytes. A repeated key makes dict.Add throw.
            while (count-- > 0)
            {
                buffer.getInt(); // Ignore next record ID
                buffer.getInt(); // Ignore record version

                String key = buffer.getString();
                UInt32 len = buffer.getInt();
                Byte[] value = buffer.getBytes(len);
                dict.Add(key, value);
            }

            return dict;
        }

        /// <summary>
        /// Returns false for an unknown store instead of throwing.
        /// </summary>
        public bool isSet(string tokenId, string keyName)
        {
            if (storageData.ContainsKey(tokenId))
            {
                return storageData[tokenId].ContainsKey(keyName);
            }
            else
            {
                return false;
            }

        }

        public string[] getRecordStores()
        {
            return storageData.Keys.ToArray();
        }

        /// <summary>
        /// Returns the stored dictionary itself, so changes made by the caller are seen by later
        /// isSet and getValue calls.
        /// </summary>
        public Dictionary<string, byte[]> getEntries(string tokenId)
        {
            if (String.IsNullOrEmpty(tokenId))
            {
                throw new ArgumentException();
            }

            if (!storageData.ContainsKey(tokenId))
            {
                throw new StorageException(Translation.t("ERROR_VALUE_NOT_FOUND") + ": "+ tokenId);
            }

            return storageData[tokenId];
        }

        /// <summary>
        /// Only the files are removed. storageData keeps its entries, so StorageExists stays true
        /// for this instance, and the marker file remains.
        /// </summary>
        public void delete()
        {
            foreach(var storeName in getRecordStores())
            {
                File.Delete(Path.Combine(rootFolder, storeName+".rms"));
            }
            
        }

        /// <summary>
        /// No checks are made: an unknown store or key throws KeyNotFoundException from the
        /// indexer.
        /// </summary>
        public byte[] getValue(string tokenId, string keyName)
        {
           return storageData[tokenId][keyName];
        }


        /// <summary>
        /// Overwrites any earlier message.
        /// </summary>
        public void backupMessage(string errorMsg)
        {
            File.WriteAllText(Path.Combine(rootFolder, MIGRATION_ATTEMPTED_FILE), errorMsg);
        }

        /// <summary>
        /// This reader supports no writes; this method and the next two always throw.
        /// </summary>
        public void deleteSubKey(string tokenId)
        {
            throw new NotImplementedException("AndroidStorageReader - deleteSubKey");
        }

        public void invalidateCache(string reason)
        {
            throw new NotImplementedException("AndroidStorageReader - invalidateCache");
        }

        public void setValue(string tokenId, string key, byte[] value)
        {
            throw new NotImplementedException("AndroidStorageReader - setValue");
        }
    }

    /// <summary>
    /// Sequential reader over a byte array. pos advances by the size of each value read, and no
    /// bounds are checked beyond normal array indexing.
    /// </summary>
    internal class ByteBuffer
    {
        Byte[] buffer;
        UInt32 pos;
        

        public ByteBuffer(Byte[] bytes)
        {
            buffer = bytes;
            pos = 0;
        }

        public byte getByte()
        {
            return buffer[pos++];
        }

        public byte[] getBytes(uint count)
        {
            var value = new Byte[count];
            Array.Copy(buffer, pos, value, 0, count);
            pos += count;
            return value;
        }

        public UInt16 getShort()
        {
            // The bytes are reversed because BitConverter reads in host order. On a little-endian
            // host, stream bytes AC ED become {ED, AC}, which gives 0xACED.
            var value = new Byte[] { buffer[pos + 1], buffer[pos] };
            pos += 2;
            return BitConverter.ToUInt16(value, 0);
        }

        public UInt32 getInt()
        {
            var value = new Byte[] { buffer[pos + 3], buffer[pos + 2], buffer[pos + 1], buffer[pos] };
            pos += 4;
            return BitConverter.ToUInt32(value, 0);
        }

        public UInt64 getLong()
        {
            var value = new Byte[] { buffer[pos + 7], buffer[pos + 6], buffer[pos + 5], buffer[pos + 4], buffer[pos + 3], buffer[pos + 2], buffer[pos + 1], buffer[pos] };
            pos += 8;
            return BitConverter.ToUInt64(value, 0);
        }

        /// <summary>
        /// Reads a 2-byte length followed by that many bytes, and each byte becomes the char with
        /// the same code. For example, length 3 with bytes 61 62 63 gives "abc".
        /// </summary>
        public string getString()
        {
            var len = getShort();

            var value = "";
            while (len-- > 0)
            {
                value += Convert.ToChar(getByte());
            }
            return value;
        }
    }
}
