using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace SaveIt.TableSerializer
{
    /// <summary>
    /// A serializer that serializes SaveIt Tables in binary form.
    /// </summary>
    public abstract class BinaryTableSerializer : ITableSerializer
    {
        /// <summary>
        /// The current version.
        /// </summary>
        int version = VERSION;
        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>The password.</value>
        private string password;
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="SaveIt.TableSerializer.BinaryTableSerializer"/> uses compression.
        /// </summary>
        /// <value><c>true</c> if use compression; otherwise, <c>false</c>.</value>
        private bool useCompression;

        /// <summary>
        /// Serializes a SertializableTableObject.
        /// </summary>
        /// <param name="table">The table to be serialized.</param>
        public abstract void Serialize(SerializableTable table);
        /// <summary>
        /// Deserializes a SertializableTableObject.
        /// </summary>
        /// <returns>The deserialized table of objects.</returns>
        public abstract SerializableTable Deserialize();

        /// <summary>
        /// The fourcc code to identify SaveIt files.
        /// </summary>
        public const string FOURCC = "SVIT";
        /// <summary>
        /// The current version of the serializer.
        /// </summary>
        public const int VERSION = 2;

        protected BinaryTableSerializer()
        {
        }

        /// <summary>
        /// Serializes the object table into a stream.
        /// </summary>
        /// <param name="table">The table of objects to serialize.</param>
        /// <param name="stream">The stream to serialize the table into.</param>
        protected void SerializeStream(SerializableTable table, Stream stream)
        {
            BinaryWriter writer = new BinaryWriter(stream);

            // The header is always written uncompressed, before any zip data, so a reader can tell
            // how to read the rest.
            WriteHeader(writer);

            // A password forces the zip path even without compression, because the zip stream does
            // the encryption.
            if (useCompression || !string.IsNullOrEmpty(password))
            {
                ZipOutputStream zipStream = new ZipOutputStream(stream);

                if (!string.IsNullOrEmpty(password))
                    zipStream.Password = password;

                // The table goes into a single zip entry, "main".
                zipStream.PutNextEntry(new ZipEntry("main"));

                SerializeToStream(zipStream, table);

                // Finish completes the zip data without closing the underlying stream, which the
                // caller still uses.
                zipStream.Finish();
                return;
            }

            // no compression, serialize directly into stream
            SerializeToStream(stream, table);
        }

        /// <summary>
        /// Deserializes the object table from a stream.
        /// </summary>
        /// <param name="stream">The stream to deserialize from.</param>
        /// <returns>A serializable object table created from the stream.</returns>
        protected SerializableTable DeserializeStream(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);

            // Reading the header overwrites version and useCompression with the values from the
            // data and tells whether the data is encrypted, so the branch below follows the data.
            bool encrypted = ReadHeader(reader);

            if (useCompression || encrypted)
            {
                ZipInputStream zipStream = new ZipInputStream(stream);

                if (!string.IsNullOrEmpty(password))
                    zipStream.Password = password;

                // Only the first entry is read; data written by SerializeStream holds exactly one.
                zipStream.GetNextEntry();

                return DeserializeFromStream(zipStream);
            }

            // no compression, deserialize directly from stream
            return DeserializeFromStream(stream);
        }

        private void SerializeToStream(Stream stream, SerializableTable table)
        {
            BinaryWriter writer = new BinaryWriter(stream);

            // Versions up to 2 share one table layout.
            if (version <= 2)
                BinaryTableSerializerVersions.V1Dot0.Serialize(writer, table);
            else
                throw new SaveItInvalidDataException("Unsupported file version: " + version);
        }

        private SerializableTable DeserializeFromStream(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);

            if (version <= 2)
                return BinaryTableSerializerVersions.V1Dot0.Deserialize(reader);
            else
                throw new SaveItInvalidDataException("Unsupported file version: " + version);
        }

        /// <summary>
        /// Header layout: "SVIT" as 4 chars, int32 version, bool compressed, bool encrypted. With
        /// the default UTF-8 encoding this is 4 + 4 + 1 + 1 = 10 bytes.
        /// </summary>
        private bool ReadHeader(BinaryReader reader)
        {
            char[] fourcc = reader.ReadChars(4);
            if (new string(fourcc) != BinaryTableSerializer.FOURCC)
                throw new SaveItInvalidDataException("Data is no valid SaveIt format. Wrong FOURCC.");

            // Replaces this instance's version, so a later Serialize on the same instance writes
            // the version that was read.
            version = reader.ReadInt32();

            useCompression = reader.ReadBoolean();
            bool encrypted = reader.ReadBoolean();
            if (encrypted && string.IsNullOrEmpty(password))
                throw new SaveItInvalidDataException("Data is encrypted but no password was provided.");
            return encrypted;
        }

        private void WriteHeader(BinaryWriter writer)
        {
            // A char array is written without a length prefix, unlike Write(string), so the reader
            // takes exactly 4 chars.
            writer.Write(BinaryTableSerializer.FOURCC.ToCharArray());
            writer.Write(version);

            writer.Write(useCompression);
            writer.Write(!string.IsNullOrEmpty(password));
        }
    }
}
