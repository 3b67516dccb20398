/*
 * Builds and reads a binary pack of chart tables, each body produced or parsed by
 * ChartBinaryCodec, and wraps packs in gzip with fixed header bytes. A pack is a payload followed
 * by its SHA-256. The payload holds four magic bytes, a version byte, six length-prefixed header
 * strings and a table count. It then holds, per table in TableNames order, the name, content hash,
 * row count, body length, body and body SHA-256. Encode and decode both require the stored
 * generation to equal ComputeGeneration over the identity strings and content hashes. Each Try
 * method reports failure as false with null outputs instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

public static class ChartPackCodec
{
    public const int FormatVersion = 2;
    /// <summary>
    /// Limit of 256 MiB (268,435,456 bytes), used for a whole pack, for gzip input and for
    /// decompressed output.
    /// </summary>
    public const int MaxPackBytes = 256 << 20;
    public const int MaxPayloadBytes = 64 << 20; // 단일 테이블 payload 상한 64 MiB
    /// <summary>
    /// Row counts outside 0..2,000,000 are rejected on both encode and decode.
    /// </summary>
    public const int MaxRowCount = 2000000;

    private const int Sha256Length = 32;
    /// <summary>
    /// Limits for the length-prefixed strings are counted in UTF-8 bytes, not characters; a Korean
    /// syllable takes three bytes, so a 128-byte limit fits 42 of them.
    /// </summary>
    private const int MaxEnvironmentBytes = 128;
    private const int MaxProjectIdBytes = 256;
    private const int MaxPlatformBytes = 32;
    private const int MaxAppVersionBytes = 64;
    private const int MaxSchemaFingerprintBytes = 256;
    private const int MaxGenerationBytes = 64;
    private const int MaxTableNameBytes = 256;
    private const int MaxContentHashBytes = 256;
    /// <summary>
    /// Decompression copies through a buffer of 81,920 bytes.
    /// </summary>
    private const int CopyBufferBytes = 80 << 10;
    /// <summary>
    /// The smallest gzip data accepted is the fixed 10-byte header plus the 8-byte CRC32 and length
    /// trailer, so that header patching and the trailer read stay inside the array.
    /// </summary>
    private const int MinimumGzipBytes = 10 + 8;

    /// <summary>
    /// Every pack payload starts with these four ASCII bytes, followed by the version byte.
    /// </summary>
    private static readonly byte[] Magic = { (byte)'C', (byte)'P', (byte)'K', (byte)'2' };
    /// <summary>
    /// UTF-8 without a byte order mark that throws on invalid bytes or lone surrogates; those
    /// exceptions reach the Try methods' catch blocks and become a false or null result.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

    /// <summary>
    /// Per-table record whose constructor stores its values unchecked; range and format checks
    /// happen in the encode and decode paths.
    /// </summary>
    public sealed class TableMetadata
    {
        public TableMetadata(string contentHash, int rowCount)
        {
            ContentHash = contentHash;
            RowCount = rowCount;
        }

        public string ContentHash { get; }
        public int RowCount { get; }
    }

    /// <summary>
    /// Identity of a pack plus per-table metadata keyed by table name; the constructor stores
    /// everything as given, including a null Tables.
    /// </summary>
    public sealed class Metadata
    {
        public Metadata(
            string environment,
            string projectId,
            string platform,
            string appVersion,
            string schemaFingerprint,
            string generation,
            IReadOnlyDictionary<string, TableMetadata> tables)
        {
            Environment = environment;
            ProjectId = projectId;
            Platform = platform;
            AppVersion = appVersion;
            SchemaFingerprint = schemaFingerprint;
            Generation = generation;
            Tables = tables;
        }

        public string Environment { get; }
        public string ProjectId { get; }
        public string Platform { get; }
        public string AppVersion { get; }
        public string SchemaFingerprint { get; }
        public string Generation { get; }
        public IReadOnlyDictionary<string, TableMetadata> Tables { get; }
    }

    /// <summary>
    /// Returns false, with packBytes null, unless the inputs pass ValidateEncodeInputs, every table
    /// encodes, and the result fits MaxPackBytes. Validation guarantees that both dictionaries hold
    /// every name in TableNames, so the indexers in the loop cannot miss.
    /// </summary>
    public static bool TryEncode(
        IReadOnlyDictionary<string, object> tables,
        Metadata metadata,
        out byte[] packBytes)
    {
        packBytes = null;
        if (!ValidateEncodeInputs(tables, metadata))
            return false;

        try
        {
            // The writer uses StrictUtf8 and leaves the stream open, so ToArray can be read after
            // writing; BinaryWriter writes the int32 length fields little-endian.
            using (MemoryStream outputPayload = new MemoryStream())
            using (BinaryWriter outputWriter = new BinaryWriter(outputPayload, StrictUtf8, true))
            {
                outputWriter.Write(Magic);
                outputWriter.Write((byte)FormatVersion);
                WriteRequiredString(outputWriter, metadata.Environment);
                WriteRequiredString(outputWriter, metadata.ProjectId);
                WriteRequiredString(outputWriter, metadata.Platform);
                WriteRequiredString(outputWriter, metadata.AppVersion);
                WriteRequiredString(outputWriter, metadata.SchemaFingerprint);
                WriteRequiredString(outputWriter, metadata.Generation);
                // Tables are written in TableNames order, not dictionary order, and the decoder
                // demands that same order.
                outputWriter.Write(ChartBinaryCodec.TableNames.Count);
                for (int tableIndex = 0; tableIndex < ChartBinaryCodec.TableNames.Count; tableIndex++)
                {
                    string tableName = ChartBinaryCodec.TableNames[tableIndex];
                    object table = tables[tableName];
                    TableMetadata tableMetadata = metadata.Tables[tableName];
                    if (!ChartBinaryCodec.TryEncodePayload(tableName, table, out byte[] payload))
                        return false;
                    if (payload == null || payload.Length > MaxPayloadBytes)
                        return false;

                    WriteRequiredString(outputWriter, tableName);
                    WriteRequiredString(outputWriter, tableMetadata.ContentHash);
                    outputWriter.Write(tableMetadata.RowCount);
                    outputWriter.Write(payload.Length);
                    outputWriter.Write(payload);
                    outputWriter.Write(ComputeSha256(payload, 0, payload.Length));
                    // This check runs after each table so an oversized pack stops early; 32 bytes
                    // are held back for the whole-pack hash.
                    if (outputPayload.Length > MaxPackBytes - Sha256Length)
                        return false;
                }

                outputWriter.Flush();
                byte[] payloadBytes = outputPayload.ToArray();
                if (payloadBytes.Length > MaxPackBytes - Sha256Length)
                    return false;

                // The pack is the payload followed by its SHA-256; a 1,000-byte payload gives a
                // 1,032-byte pack.
                byte[] payloadHash = ComputeSha256(payloadBytes, 0, payloadBytes.Length);
                packBytes = new byte[payloadBytes.Length + payloadHash.Length];
                Buffer.BlockCopy(payloadBytes, 0, packBytes, 0, payloadBytes.Length);
                Buffer.BlockCopy(payloadHash, 0, packBytes, payloadBytes.Length, payloadHash.Length);
                return true;
            }
        }
        catch
        {
            packBytes = null;
            return false;
        }
    }

    /// <summary>
    /// Accepts a pack only if the expected identity strings are valid, the expected schema
    /// fingerprint matches the codec's, and every stored field equals what the caller expects. Both
    /// outputs stay null on any failure. onTableDecoded may already have fired for earlier tables
    /// when a later table fails.
    /// </summary>
    public static bool TryDecode(
        byte[] packBytes,
        string expectedEnvironment,
        string expectedProjectId,
        string expectedPlatform,
        string expectedAppVersion,
        string expectedSchemaFingerprint,
        out Dictionary<string, object> tables,
        out Metadata metadata,
        Action<int> onTableDecoded = null)
    {
        tables = null;
        metadata = null;
        if (!ValidateExpectedIdentity(
            expectedEnvironment,
            expectedProjectId,
            expectedPlatform,
            expectedAppVersion,
            expectedSchemaFingerprint))
        {
            return false;
        }

        // MinimumPackBytes is 57, so shorter input is rejected before any hashing, and oversized
        // buffers are rejected before any work.
        if (packBytes == null || packBytes.Length < MinimumPackBytes || packBytes.Length > MaxPackBytes)
            return false;

        try
        {
            // The last 32 bytes hold the SHA-256 of everything before them. The hash computed over
            // the payload is compared with those stored bytes, and the comparison scans all 32
            // bytes even after a mismatch.
            int payloadLength = packBytes.Length - Sha256Length;
            byte[] declaredTrailer = ComputeSha256(packBytes, 0, payloadLength);
            if (!BytesEqual(packBytes, payloadLength, declaredTrailer, 0, Sha256Length))
                return false;

            Dictionary<string, byte[]> payloads = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            Dictionary<string, TableMetadata> tableMetadata = new Dictionary<string, TableMetadata>(StringComparer.Ordinal);
            string packEnvironment;
            string packProjectId;
            string packPlatform;
            string packAppVersion;
            string packSchemaFingerprint;
            string packGeneration;
            // The read-only stream covers only the payload, so the trailer is never parsed as data
            // and CanRead limits every read to the payload's end.
            using (MemoryStream payloadStream = new MemoryStream(packBytes, 0, payloadLength, false, true))
            using (BinaryReader reader = new BinaryReader(payloadStream, StrictUtf8, true))
            {
                // Header fields are read and compared in the order they were written; the first
                // mismatch stops decoding.
                if (!ReadAndMatchMagic(reader, payloadStream))
                    return false;
                if (!CanRead(payloadStream, 1) || reader.ReadByte() != FormatVersion)
                    return false;
                if (!TryReadRequiredString(reader, payloadStream, MaxEnvironmentBytes, out packEnvironment))
                    return false;
                if (!string.Equals(packEnvironment, expectedEnvironment, StringComparison.Ordinal))
                    return false;
                if (!TryReadRequiredString(reader, payloadStream, MaxProjectIdBytes, out packProjectId))
                    return false;
                if (!string.Equals(packProjectId, expectedProjectId, StringComparison.Ordinal))
                    return false;
                if (!TryReadRequiredString(reader, payloadStream, MaxPlatformBytes, out packPlatform))
                    return false;
                if (!string.Equals(packPlatform, expectedPlatform, StringComparison.Ordinal))
                    return false;
                if (!TryReadRequiredString(reader, payloadStream, MaxAppVersionBytes, out packAppVersion))
                    return false;
                if (!string.Equals(packAppVersion, expectedAppVersion, StringComparison.Ordinal))
                    return false;
                if (!TryReadRequiredString(reader, payloadStream, MaxSchemaFingerprintBytes, out packSchemaFingerprint))
                    return false;
                if (!string.Equals(packSchemaFingerprint, expectedSchemaFingerprint, StringComparison.Ordinal))
                    return false;
                if (!TryReadRequiredString(reader, payloadStream, MaxGenerationBytes, out packGeneration))
                    return false;
                // The generation must be 64 lowercase hex characters here and is later checked
                // against a value recomputed from the pack.
                if (!IsSha256Hex(packGeneration))
                    return false;

                if (!CanRead(payloadStream, sizeof(int)))
                    return false;
                int tableCount = reader.ReadInt32();
                // The table count must equal the size of the codec's list exactly, so a corrupted
                // count cannot drive the loop.
                if (tableCount != ChartBinaryCodec.TableNames.Count)
                    return false;

                for (int tableIndex = 0; tableIndex < tableCount; tableIndex++)
                {
                    if (!TryReadRequiredString(
                        reader,
                        payloadStream,
                        MaxTableNameBytes,
                        out string tableName))
                    {
                        return false;
                    }
                    // Each stored name must sit at the same index it has in TableNames.
                    string expectedName = ChartBinaryCodec.TableNames[tableIndex];
                    if (!string.Equals(tableName, expectedName, StringComparison.Ordinal))
                        return false;
                    if (payloads.ContainsKey(tableName))
                        return false;

                    if (!TryReadRequiredString(
                        reader,
                        payloadStream,
                        MaxContentHashBytes,
                        out string tableContentHash))
                    {
                        return false;
                    }
                    if (!IsValidMetadataString(tableContentHash, MaxContentHashBytes))
                        return false;

                    if (!CanRead(payloadStream, sizeof(int) + sizeof(int)))
                        return false;

                    // Row count and body size are bounds-checked before any allocation. The
                    // following CanRead makes sure the whole body and its 32-byte digest remain in
                    // the stream, so neither ReadBytes can come up short in practice.
                    int rowCount = reader.ReadInt32();
                    if (rowCount < 0 || rowCount > MaxRowCount)
                        return false;

                    int payloadSize = reader.ReadInt32();
                    if (payloadSize < 0 || payloadSize > MaxPayloadBytes)
                        return false;
                    if (!CanRead(payloadStream, checked(payloadSize + Sha256Length)))
                        return false;

                    byte[] payload = reader.ReadBytes(payloadSize);
                    if (payload.Length != payloadSize)
                        return false;

                    byte[] payloadDigest = reader.ReadBytes(Sha256Length);
                    if (payloadDigest.Length != Sha256Length)
                        return false;
                    // Each table body's own SHA-256 is verified, separately from the whole-pack
                    // hash.
                    byte[] computedDigest = ComputeSha256(payload, 0, payload.Length);
                    if (!BytesEqual(payloadDigest, 0, computedDigest, 0, Sha256Length))
                        return false;

                    payloads.Add(tableName, payload);
                    tableMetadata.Add(tableName, new TableMetadata(tableContentHash, rowCount));
                }

                // Any bytes left between the last table and the trailer make the pack invalid.
                if (payloadStream.Position != payloadStream.Length)
                    return false;
            }

            // Pack 내부 테이블 순서가 유효해도 각 테이블은 명시적 파서로 검증한다.
            string expectedGeneration = ComputeGeneration(
                packEnvironment,
                packProjectId,
                packPlatform,
                packAppVersion,
                packSchemaFingerprint,
                tableMetadata);
            // The generation covers only the identity strings and the table names with their
            // content hashes. Row counts and body bytes are checked only by the digests above.
            if (!string.Equals(packGeneration, expectedGeneration, StringComparison.Ordinal))
                return false;

            Dictionary<string, object> decodedTables = new Dictionary<string, object>(
                ChartBinaryCodec.TableNames.Count,
                StringComparer.Ordinal);
            // Bodies are decoded only after the whole pack has checked out, again in TableNames
            // order; a null decoded table counts as failure.
            for (int tableIndex = 0; tableIndex < ChartBinaryCodec.TableNames.Count; tableIndex++)
            {
                string tableName = ChartBinaryCodec.TableNames[tableIndex];
                if (!ChartBinaryCodec.TryDecodePayload(
                    tableName,
                    payloads[tableName],
                    out object decodedTable))
                {
                    return false;
                }
                if (decodedTable == null)
                    return false;

                decodedTables.Add(tableName, decodedTable);
                // The progress value is 1-based: with three tables the callback sees 1, 2, then 3.
                onTableDecoded?.Invoke(tableIndex + 1);
            }

            tables = decodedTables;
            metadata = new Metadata(
                packEnvironment,
                packProjectId,
                packPlatform,
                packAppVersion,
                packSchemaFingerprint,
                packGeneration,
                tableMetadata);
            return true;
        }
        catch
        {
            tables = null;
            metadata = null;
            return false;
        }
    }

    /// <summary>
    /// Gzips a pack and then overwrites header bytes, so the same input and the same compressor
    /// output give the same bytes.
    /// </summary>
    public static bool TryCompressDeterministic(byte[] packBytes, out byte[] gzipBytes)
    {
        gzipBytes = null;
        if (packBytes == null || packBytes.Length > MaxPackBytes)
            return false;

        try
        {
            using (MemoryStream compressed = new MemoryStream())
            {
                // Disposing the GZipStream flushes the deflate data and writes the CRC32 and
                // length trailer, so ToArray must come after this block; leaveOpen keeps the
                // MemoryStream usable for that.
                using (GZipStream gzip = new GZipStream(compressed, CompressionLevel.Optimal, true))
                {
                    gzip.Write(packBytes, 0, packBytes.Length);
                }
                gzipBytes = compressed.ToArray();
            }
            // The length check comes before patching so that indexes 4 to 9 exist.
            if (gzipBytes.Length < MinimumGzipBytes || gzipBytes.Length > MaxPackBytes)
                return false;

            // In the gzip header layout, bytes 4-7 are the modification time, set to zero, and
            // byte 9 is the operating system, set to 255 (unknown). Those bytes therefore do not
            // depend on when or where compression ran.
            gzipBytes[4] = 0;
            gzipBytes[5] = 0;
            gzipBytes[6] = 0;
            gzipBytes[7] = 0;
            gzipBytes[9] = 0xFF;
            return true;
        }
        catch
        {
            gzipBytes = null;
            return false;
        }
    }

    /// <summary>
    /// Accepts only a plain gzip header: magic bytes 1F 8B, method 8 (deflate) and flag byte 0,
    /// meaning no extra field, file name or comment.
    /// </summary>
    public static bool TryDecompress(byte[] gzipBytes, out byte[] packBytes)
    {
        packBytes = null;
        if (gzipBytes == null || gzipBytes.Length < MinimumGzipBytes || gzipBytes.Length > MaxPackBytes)
            return false;

        if (gzipBytes[0] != 0x1F || gzipBytes[1] != 0x8B || gzipBytes[2] != 0x08)
            return false;
        if (gzipBytes[3] != 0x00)
            return false;

        try
        {
            using (MemoryStream inputStream = new MemoryStream(gzipBytes, false))
            using (GZipStream gzip = new GZipStream(inputStream, CompressionMode.Decompress, true))
            using (MemoryStream output = new MemoryStream())
            {
                byte[] buffer = new byte[CopyBufferBytes];
                // Output is capped at MaxPackBytes. The test subtracts bytesRead from the limit
                // instead of adding it to the length, so it cannot overflow, and passing the cap
                // returns false instead of growing further.
                while (true)
                {
                    int bytesRead = gzip.Read(buffer, 0, buffer.Length);
                    if (bytesRead == 0)
                        break;
                    if (output.Length > MaxPackBytes - bytesRead)
                        return false;
                    output.Write(buffer, 0, bytesRead);
                }

                // GZip trailer: little-endian CRC32 + ISIZE(original length mod 2^32).
                // 출력 길이를 선언값과 대조해 trailing garbage/잘림을 명시적으로 거부한다.
                uint declaredLength = ReadUInt32LittleEndian(gzipBytes, gzipBytes.Length - sizeof(uint));
                // For 300 bytes of output, the last four bytes of the gzip data must be 2C 01 00
                // 00.
                if (declaredLength != unchecked((uint)output.Length))
                    return false;

                packBytes = output.ToArray();
                return true;
            }
        }
        catch
        {
            packBytes = null;
            return false;
        }
    }

    /// <summary>
    /// Returns null when any identity string is invalid, when the table map does not hold exactly
    /// one entry per TableNames name, or when a content hash is invalid. Otherwise it hashes the
    /// identity strings and each name and content-hash pair in TableNames order, in the same
    /// length-prefixed form as the pack, and returns 64 lowercase hex characters. Dictionary
    /// enumeration order has no effect, and row counts are not part of the input.
    /// </summary>
    public static string ComputeGeneration(
        string environment,
        string projectId,
        string platform,
        string appVersion,
        string schemaFingerprint,
        IReadOnlyDictionary<string, TableMetadata> tables)
    {
        if (!IsValidMetadataString(environment, MaxEnvironmentBytes))
            return null;
        if (!IsValidMetadataString(projectId, MaxProjectIdBytes))
            return null;
        if (!IsValidMetadataString(platform, MaxPlatformBytes))
            return null;
        if (!IsValidMetadataString(appVersion, MaxAppVersionBytes))
            return null;
        if (!IsValidMetadataString(schemaFingerprint, MaxSchemaFingerprintBytes))
            return null;
        if (tables == null || tables.Count != ChartBinaryCodec.TableNames.Count)
            return null;

        try
        {
            using (MemoryStream identityStream = new MemoryStream())
            using (BinaryWriter identityWriter = new BinaryWriter(identityStream, StrictUtf8, true))
            {
                WriteRequiredString(identityWriter, environment);
                WriteRequiredString(identityWriter, projectId);
                WriteRequiredString(identityWriter, platform);
                WriteRequiredString(identityWriter, appVersion);
                WriteRequiredString(identityWriter, schemaFingerprint);
                for (int i = 0; i < ChartBinaryCodec.TableNames.Count; i++)
                {
                    string tableName = ChartBinaryCodec.TableNames[i];
                    if (!tables.TryGetValue(tableName, out TableMetadata tableMetadata) || tableMetadata == null)
                        return null;
                    if (!IsValidMetadataString(tableMetadata.ContentHash, MaxContentHashBytes))
                        return null;

                    WriteRequiredString(identityWriter, tableName);
                    WriteRequiredString(identityWriter, tableMetadata.ContentHash);
                }

                identityWriter.Flush();
                // checked turns an identity stream longer than int.MaxValue into an exception,
                // which the catch maps to null.
                byte[] generation = ComputeSha256(identityStream.ToArray(), 0, checked((int)identityStream.Length));
                return ToLowerHex(generation);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Four magic bytes + 1 version byte + 20 + the 32-byte trailer = 57.
    /// </summary>
    private static int MinimumPackBytes =>
        Magic.Length + sizeof(byte) + 20 + Sha256Length;

    /// <summary>
    /// Checks everything TryEncode relies on: valid identity strings, a well-formed generation, and
    /// both dictionaries sized to TableNames with an entry for every name. It also requires
    /// non-null tables and metadata, valid content hashes, row counts within 0..MaxRowCount, and a
    /// generation equal to the one recomputed from the metadata. Callers must therefore take
    /// Generation from ComputeGeneration.
    /// </summary>
    private static bool ValidateEncodeInputs(
        IReadOnlyDictionary<string, object> tables,
        Metadata metadata)
    {
        if (tables == null || metadata == null || metadata.Tables == null)
            return false;
        if (!ValidateExpectedIdentity(
            metadata.Environment,
            metadata.ProjectId,
            metadata.Platform,
            metadata.AppVersion,
            metadata.SchemaFingerprint))
        {
            return false;
        }
        if (!IsSha256Hex(metadata.Generation))
            return false;
        if (tables.Count != ChartBinaryCodec.TableNames.Count)
            return false;
        if (metadata.Tables.Count != ChartBinaryCodec.TableNames.Count)
            return false;

        // Rejects a TableNames list that repeats a name.
        HashSet<string> seenTableNames = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < ChartBinaryCodec.TableNames.Count; i++)
        {
            string tableName = ChartBinaryCodec.TableNames[i];
            if (!seenTableNames.Add(tableName))
                return false;

            if (!tables.TryGetValue(tableName, out object payload) || payload == null)
                return false;
            if (!metadata.Tables.TryGetValue(tableName, out TableMetadata tableMetadata))
                return false;
            if (tableMetadata == null)
                return false;
            if (!IsValidMetadataString(tableMetadata.ContentHash, MaxContentHashBytes))
                return false;
            if (tableMetadata.RowCount < 0 || tableMetadata.RowCount > MaxRowCount)
                return false;
        }

        string expectedGeneration = ComputeGeneration(
            metadata.Environment,
            metadata.ProjectId,
            metadata.Platform,
            metadata.AppVersion,
            metadata.SchemaFingerprint,
            metadata.Tables);
        return string.Equals(metadata.Generation, expectedGeneration, StringComparison.Ordinal);
    }

    /// <summary>
    /// Beyond the format checks, the schema fingerprint must equal
    /// ChartBinaryCodec.SchemaFingerprint exactly, so packs are built and read only for the codec's
    /// current schema.
    /// </summary>
    private static bool ValidateExpectedIdentity(
        string environment,
        string projectId,
        string platform,
        string appVersion,
        string schemaFingerprint)
    {
        if (!IsValidMetadataString(environment, MaxEnvironmentBytes))
            return false;
        if (!IsValidMetadataString(projectId, MaxProjectIdBytes))
            return false;
        if (!IsValidMetadataString(platform, MaxPlatformBytes))
            return false;
        if (!IsValidMetadataString(appVersion, MaxAppVersionBytes))
            return false;
        if (!IsValidMetadataString(schemaFingerprint, MaxSchemaFingerprintBytes))
            return false;

        return string.Equals(
            schemaFingerprint,
            ChartBinaryCodec.SchemaFingerprint,
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Null or empty fails. Length is measured in strict UTF-8 bytes, and a string the encoder
    /// cannot handle, such as one with a lone surrogate, throws inside the try and fails. Any
    /// control character, including tab and newline, is also rejected.
    /// </summary>
    private static bool IsValidMetadataString(string value, int maxBytes)
    {
        if (string.IsNullOrEmpty(value))
            return false;
        try
        {
            int byteCount = StrictUtf8.GetByteCount(value);
            if (byteCount <= 0 || byteCount > maxBytes)
                return false;
            for (int i = 0; i < value.Length; i++)
            {
                if (char.IsControl(value[i]))
                    return false;
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Uppercase hex is rejected, matching the lowercase form ToLowerHex produces.
    /// </summary>
    private static bool IsSha256Hex(string value)
    {
        if (value == null || value.Length != 64)
            return false;
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            bool isDigit = c >= '0' && c <= '9';
            bool isLowerHex = c >= 'a' && c <= 'f';
            if (!isDigit && !isLowerHex)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Each byte becomes two digits with the high nibble first: 0xAB gives "ab".
    /// </summary>
    private static string ToLowerHex(byte[] bytes)
    {
        const string hexDigits = "0123456789abcdef";
        char[] chars = new char[checked(bytes.Length * 2)];
        for (int i = 0; i < bytes.Length; i++)
        {
            chars[i * 2] = hexDigits[bytes[i] >> 4];
            chars[i * 2 + 1] = hexDigits[bytes[i] & 0x0F];
        }
        return new string(chars);
    }

    /// <summary>
    /// Least significant byte first: 2C 01 00 00 reads as 300. The caller must make sure four bytes
    /// are available at offset.
    /// </summary>
    private static uint ReadUInt32LittleEndian(byte[] bytes, int offset)
    {
        return (uint)bytes[offset]
            | ((uint)bytes[offset + 1] << 8)
            | ((uint)bytes[offset + 2] << 16)
            | ((uint)bytes[offset + 3] << 24);
    }

    /// <summary>
    /// Writes a 4-byte length, then the raw UTF-8 bytes with no terminator. Callers validate the
    /// value first, since an empty string would be written here yet rejected when read back.
    /// </summary>
    private static void WriteRequiredString(BinaryWriter writer, string value)
    {
        byte[] bytes = StrictUtf8.GetBytes(value);
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    /// <summary>
    /// The length is checked against maxBytes and the remaining stream before ReadBytes, so a
    /// corrupted length cannot cause a large allocation. Invalid UTF-8 throws from GetString and is
    /// left to the caller's catch.
    /// </summary>
    private static bool TryReadRequiredString(
        BinaryReader reader,
        Stream stream,
        int maxBytes,
        out string value)
    {
        value = null;
        if (!CanRead(stream, sizeof(int)))
            return false;

        int size = reader.ReadInt32();
        if (size <= 0 || size > maxBytes)
            return false;
        if (!CanRead(stream, size))
            return false;

        byte[] data = reader.ReadBytes(size);
        if (data.Length != size)
            return false;
        value = StrictUtf8.GetString(data);
        return IsValidMetadataString(value, maxBytes);
    }

    private static bool ReadAndMatchMagic(BinaryReader reader, Stream stream)
    {
        if (!CanRead(stream, Magic.Length))
            return false;

        for (int i = 0; i < Magic.Length; i++)
        {
            if (reader.ReadByte() != Magic[i])
                return false;
        }

        return true;
    }

    /// <summary>
    /// Negative counts fail; otherwise the count is compared with the bytes between the current
    /// position and the stream's length.
    /// </summary>
    private static bool CanRead(Stream stream, long byteCount)
    {
        if (byteCount < 0)
            return false;
        long remaining = checked(stream.Length - stream.Position);
        return byteCount <= remaining;
    }

    /// <summary>
    /// Creates and disposes a SHA256 instance on each call.
    /// </summary>
    private static byte[] ComputeSha256(byte[] bytes, int offset, int count)
    {
        using (SHA256 sha256 = SHA256.Create())
        {
            return sha256.ComputeHash(bytes, offset, count);
        }
    }

    /// <summary>
    /// Null arrays and bad ranges return false instead of throwing. The loop ORs together the XOR
    /// of every byte pair without stopping early, so any difference leaves a nonzero result.
    /// </summary>
    private static bool BytesEqual(byte[] left, int leftOffset, byte[] right, int rightOffset, int count)
    {
        if (left == null || right == null)
            return false;
        if (leftOffset < 0 || rightOffset < 0 || count < 0)
            return false;
        if (left.Length - leftOffset < count || right.Length - rightOffset < count)
            return false;

        int difference = 0;
        for (int i = 0; i < count; i++)
            difference |= left[leftOffset + i] ^ right[rightOffset + i];
        return difference == 0;
    }
}
