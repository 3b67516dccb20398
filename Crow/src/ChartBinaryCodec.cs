/*
 * Caches chart tables as binary files and turns them back into objects. TryWriteTable asks
 * TryEncodePayload for a payload, using the ICodec registered under the table name. It writes that
 * payload to a temporary file behind a header of Magic, FormatVersion, SchemaFingerprint and the
 * game-data hash, and follows it with an FNV-1a checksum before swapping the file into place.
 * TryReadTable checks each header field and the checksum in the same order, then hands the payload
 * to TryDecodePayload. The Write_/Read_ helper pairs define each chart type's wire layout through
 * the shared WriteString, ReadString, WriteArrayLength and ReadArrayLength primitives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public static partial class ChartBinaryCodec
{
    /// <summary>
    /// Stored as a single byte right after Magic; TryReadTable rejects any file whose byte differs,
    /// so changing the layout needs a new value here.
    /// </summary>
    public const int FormatVersion = 1;
    /// <summary>
    /// Upper bound on an encoded payload (64 MiB), enforced after encoding, before decoding, and on
    /// the length field read from a cache file.
    /// </summary>
    private const int MaxPayloadLength = 67108864;
    /// <summary>
    /// Upper bound on the UTF-8 byte length of one string, checked on both write and read so a
    /// corrupt length prefix cannot force a huge allocation.
    /// </summary>
    private const int MaxStringByteLength = 4194304;
    /// <summary>
    /// Upper bound on the element count of any serialized array; a larger count read from a stream
    /// is treated as corrupt data.
    /// </summary>
    private const int MaxArrayLength = 1000000;
    /// <summary>
    /// Whole-file size limit checked through FileInfo before TryReadTable loads the file into
    /// memory.
    /// </summary>
    private const long MaxCacheFileLength = 75497504L;

    /// <summary>
    /// Lazily filled by Registry() on first use and reused afterwards; maps a table name to the
    /// codec that reads and writes it.
    /// </summary>
    private static Dictionary<string, ICodec> _registry;

    /// <summary>
    /// Returns null rather than throwing when no codec is registered for the name, or when the
    /// registered entry is null.
    /// </summary>
    public static ICodec GetCodec(string tableName)
    {
        ICodec codec;
        if (!TryGetGenerated(tableName, out codec))
            return null;
        return codec;
    }

    /// <summary>
    /// Returns false, with payload null, for an empty name, a null table, an unknown name, a
    /// payload over MaxPayloadLength, or any exception thrown by the codec.
    /// </summary>
    public static bool TryEncodePayload(string tableName, object table, out byte[] payload)
    {
        payload = null;
        if (string.IsNullOrEmpty(tableName) || table == null)
            return false;

        var codec = GetCodec(tableName);
        if (codec == null)
            return false;

        try
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, StrictUtf8))
            {
                // The codec writes the whole table before the size is checked, so an oversized
                // table is fully encoded and then discarded.
                codec.Write(writer, table);
                // Flushes the writer so stream.Length counts every byte before it is compared
                // against the limit.
                writer.Flush();
                if (stream.Length > MaxPayloadLength)
                    return false;
                payload = stream.ToArray();
            }
            return true;
        }
        catch
        {
            payload = null;
            return false;
        }
    }

    /// <summary>
    /// Rejects oversized input before any parsing; all exceptions from the codec, such as a short
    /// stream or a bad length prefix, become a false result.
    /// </summary>
    public static bool TryDecodePayload(string tableName, byte[] payload, out object table)
    {
        table = null;
        if (string.IsNullOrEmpty(tableName) || payload == null || payload.Length > MaxPayloadLength)
            return false;

        var codec = GetCodec(tableName);
        if (codec == null)
            return false;

        try
        {
            // The stream is created as not writable, so decoding cannot change the caller's array.
            using (var stream = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(stream, StrictUtf8))
            {
                object decoded = codec.Read(reader);
                // A successful decode must consume the payload exactly: with a 40-byte payload,
                // stopping at position 36 means the bytes do not match this codec's layout, and
                // the result is false.
                if (decoded == null || stream.Position != stream.Length)
                    return false;
                table = decoded;
                return true;
            }
        }
        catch
        {
            table = null;
            return false;
        }
    }

    /// <summary>
    /// Sets found to false for an unknown name; the dictionary lookup throws on a null name, which
    /// GetCodec's callers avoid by rejecting empty names first.
    /// </summary>
    private static void TryGetGeneratedImpl(string tableName, ref ICodec codec, ref bool found)
    {
        found = Registry().TryGetValue(tableName, out codec);
    }

    private static void GetSchemaFingerprintImpl(ref string fingerprint)
    {
        // Written into every cache file header and compared on read, so a file written under a
        // different fingerprint is ignored rather than decoded with the wrong layout.
        fingerprint = "v1-375a3d4c566ea52b";
    }

    private static bool TryGetGenerated(string tableName, out ICodec codec)
    {
        codec = null;
        bool found = false;
        TryGetGeneratedImpl(tableName, ref codec, ref found);
        // Requires both a hit and a non-null codec, so a null registry entry counts as absent.
        return found && codec != null;
    }

    public static string SchemaFingerprint
    {
        get
        {
            string fingerprint = null;
            GetSchemaFingerprintImpl(ref fingerprint);
            // A null or empty fingerprint is reported as the sentinel "UNGENERATED", which
            // IsAvailable checks for.
            return string.IsNullOrEmpty(fingerprint) ? "UNGENERATED" : fingerprint;
        }
    }

    public static bool IsAvailable
    {
        get { return SchemaFingerprint != "UNGENERATED"; }
    }

    /// <summary>
    /// On success the file holds, in order: Magic, a format-version byte, the fingerprint string,
    /// the hash string, an int32 payload length, the payload, and a uint64 checksum. TryReadTable
    /// reads these in the same order.
    /// </summary>
    public static bool TryWriteTable(string path, string tableName, string gameDataHash, object table)
    {
        byte[] payload;
        if (!TryEncodePayload(tableName, table, out payload))
            return false;

        // Writing to a sibling temporary file first means a failed write never leaves a
        // half-written file at path.
        string tempPath = path + ".tmp";
        try
        {
            // The checksum covers only the payload bytes, not the header; the header fields are
            // validated by direct comparison instead.
            ulong checksum = Fnv1a64(payload);
            using (var file = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new BinaryWriter(file, StrictUtf8))
            {
                writer.Write(Magic);
                writer.Write((byte)FormatVersion);
                WriteString(writer, SchemaFingerprint);
                // A null hash is stored as an empty string, matching how TryReadTable treats a
                // null expected hash.
                WriteString(writer, gameDataHash ?? string.Empty);
                writer.Write(payload.Length);
                writer.Write(payload);
                writer.Write(checksum);
                writer.Flush();
            }

            // File.Move does not overwrite an existing target here, so the old cache is deleted
            // first. Between the delete and the move, path briefly does not exist.
            if (File.Exists(path))
                File.Delete(path);
            File.Move(tempPath, path);
            return true;
        }
        catch
        {
            // Cleanup of the temporary file is best effort. A failure there is swallowed so the
            // method still returns false instead of throwing.
            try
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch
            {
            }
            return false;
        }
    }

    /// <summary>
    /// Any mismatch in magic, version, fingerprint, hash, length or checksum returns false. Callers
    /// can treat false as "rebuild the cache" without telling the reasons apart.
    /// </summary>
    public static bool TryReadTable(string path, string tableName, string expectedGameDataHash, out object table)
    {
        table = null;
        if (!File.Exists(path))
            return false;

        try
        {
            // Checked before File.ReadAllBytes so an unexpectedly large file is never loaded into
            // memory.
            if (new FileInfo(path).Length > MaxCacheFileLength)
                return false;

            byte[] payload;
            using (var stream = new MemoryStream(File.ReadAllBytes(path)))
            using (var reader = new BinaryReader(stream, StrictUtf8))
            {
                for (int i = 0; i < Magic.Length; i++)
                {
                    if (reader.ReadByte() != Magic[i])
                        return false;
                }
                if (reader.ReadByte() != FormatVersion)
                    return false;
                if (ReadString(reader) != SchemaFingerprint)
                    return false;
                // A null expected hash matches only a file written with a null or empty hash,
                // since both are stored as an empty string.
                if (ReadString(reader) != (expectedGameDataHash ?? string.Empty))
                    return false;

                int payloadLength = reader.ReadInt32();
                // After the header, exactly the payload plus the 8-byte checksum must remain. For
                // example, 108 remaining bytes means payloadLength must be 100; any trailing or
                // missing bytes reject the file.
                long remaining = stream.Length - stream.Position;
                if (payloadLength < 0 || payloadLength > MaxPayloadLength || remaining < 8L || payloadLength != remaining - 8L)
                    return false;

                payload = reader.ReadBytes(payloadLength);
                // A guard that stays in place even though the remaining-length check above already
                // implies a full read.
                if (payload.Length != payloadLength)
                    return false;
                // Recomputes FNV-1a over the payload just read and compares it with the stored
                // value, catching corruption inside the payload.
                if (reader.ReadUInt64() != Fnv1a64(payload))
                    return false;
            }
            // Called after the reader is disposed, so the decode works on its own stream over the
            // verified payload bytes.
            return TryDecodePayload(tableName, payload, out table);
        }
        catch
        {
            table = null;
            return false;
        }
    }

    /// <summary>
    /// Layout: an int32 byte count, then the UTF-8 bytes. A null string is the single int32 -1 with
    /// no bytes, and an empty string is a count of 0.
    /// </summary>
    public static void WriteString(BinaryWriter w, string s)
    {
        if (s == null)
        {
            w.Write(-1);
            return;
        }

        byte[] bytes = StrictUtf8.GetBytes(s);
        // The check is on encoded bytes, not characters, so a string of multibyte characters hits
        // the limit sooner than its Length suggests.
        if (bytes.Length > MaxStringByteLength)
            throw new InvalidDataException("Chart string exceeds the supported byte length.");
        w.Write(bytes.Length);
        w.Write(bytes);
    }

    /// <summary>
    /// Reverses WriteString. A count below -1 or above MaxStringByteLength throws
    /// InvalidDataException, and a count longer than the rest of a seekable stream throws
    /// EndOfStreamException.
    /// </summary>
    public static string ReadString(BinaryReader r)
    {
        int length = r.ReadInt32();
        if (length == -1)
            return null;
        if (length < -1 || length > MaxStringByteLength)
            throw new InvalidDataException("Invalid chart string byte length.");

        // Checking the remaining bytes first means a corrupt count such as 4,000,000 with only 10
        // bytes left fails without allocating the buffer.
        EnsureRemaining(r, length);
        byte[] bytes = r.ReadBytes(length);
        // Covers non-seekable streams, where EnsureRemaining cannot check ahead and ReadBytes may
        // return fewer bytes.
        if (bytes.Length != length)
            throw new EndOfStreamException();
        return StrictUtf8.GetString(bytes);
    }

    /// <summary>
    /// Writes -1 for a null array, otherwise its Length. The caller writes the elements itself, and
    /// only when the array is non-null.
    /// </summary>
    public static void WriteArrayLength(BinaryWriter w, Array a)
    {
        if (a != null && a.Length > MaxArrayLength)
            throw new InvalidDataException("Chart array exceeds the supported length.");
        w.Write(a == null ? -1 : a.Length);
    }

    /// <summary>
    /// Returns -1 for null, 0 to MaxArrayLength for a real array, and throws for anything else.
    /// Callers allocate only when the result is non-negative, and their loops then run zero times
    /// for -1.
    /// </summary>
    public static int ReadArrayLength(BinaryReader r)
    {
        int length = r.ReadInt32();
        if (length < -1 || length > MaxArrayLength)
            throw new InvalidDataException("Invalid chart array length.");
        return length;
    }

    /// <summary>
    /// Does nothing for non-seekable streams, whose length is unknown; for seekable ones it throws
    /// when fewer than byteCount bytes remain.
    /// </summary>
    private static void EnsureRemaining(BinaryReader reader, int byteCount)
    {
        Stream stream = reader.BaseStream;
        if (stream.CanSeek && byteCount > stream.Length - stream.Position)
            throw new EndOfStreamException();
    }

    /// <summary>
    /// 64-bit FNV-1a: for each byte, XOR it into the hash and then multiply by the FNV prime,
    /// wrapping modulo 2^64. An empty array returns the offset basis unchanged.
    /// </summary>
    private static ulong Fnv1a64(byte[] data)
    {
        ulong hash = 14695981039346656037UL;
        foreach (byte value in data)
        {
            hash ^= value;
            hash *= 1099511628211UL;
        }
        return hash;
    }

    public static IReadOnlyList<string> TableNames
    {
        get { return GeneratedTableNames; }
    }

    /// <summary>
    /// Builds the name-to-codec map once and caches it in _registry. Several names map to separate
    /// instances of Codec_Chart_StageTable, so those tables share one wire layout.
    /// </summary>
    private static Dictionary<string, ICodec> Registry()
    {
        if (_registry != null)
            return _registry;

        var registry = new Dictionary<string, ICodec>
        {
            { "Artifact", new Codec_Chart_ArtifactTable() },
            { "Attendance", new Codec_Chart_AttendanceTable() },
            { "Avatar", new Codec_Chart_AvatarTable() },
            { "AvatarStage", new Codec_Chart_StageTable() },
            { "Coin", new Codec_Chart_CoinTable() },
            { "CoinStage", new Codec_Chart_StageTable() },
            { "Const", new Codec_Chart_ConstTable() },
            { "ContentsLock", new Codec_Chart_ContentsLockTable() },
            { "Core", new Codec_Chart_CoreTable() },
            { "Costume", new Codec_Chart_CostumeTable() },
            { "CostumeBonus", new Codec_Chart_CostumeBonusTable() },
            { "CostumeCombine", new Codec_Chart_CostumeCombineTable() },
            { "CostumeStage", new Codec_Chart_StageTable() },
            { "Coupon", new Codec_Chart_CouponTable() },
            { "DefenseStage", new Codec_Chart_StageTable() },
            { "Dungeon", new Codec_Chart_DungeonTable() },
            { "Enemy", new Codec_Chart_EnemyTable() },
            { "EquipmentStage", new Codec_Chart_EquipmentStageTable() },
            { "EventAttendance", new Codec_Chart_EventAttendanceTable() },
            { "EventInfo", new Codec_Chart_EventInfoTable() },
            { "EventMinigame", new Codec_Chart_EventMinigameTable() },
            { "EventMission", new Codec_Chart_EventMissionTable() },
            { "EventReward", new Codec_Chart_EventRewardTable() },
            { "EventShop", new Codec_Chart_EventShopTable() },
            { "EventShopList", new Codec_Chart_EventPurchaseTable() },
            { "ForbiddenWord", new Codec_Chart_ForbiddenWordTable() },
            { "GachaCatalog", new Codec_Chart_GachaCatalogTable() },
            { "GachaRate", new Codec_Chart_GachaRateTable() },
            { "GateStage", new Codec_Chart_StageTable() },
            { "GuideMission", new Codec_Chart_GuideMissionTable() },
            { "HighStatGrow", new Codec_Chart_HighLevelTable() },
            { "HotTime", new Codec_Chart_HottimeTable() },
            { "IdleRankStage", new Codec_Chart_StageTable() },
            { "JobPossesionGacha", new Codec_Chart_GrowthOptionTable() },
            { "JobStage", new Codec_Chart_JobStageTable() },
            { "KnightParts", new Codec_Chart_KnightPartsTable() },
            { "KnightPartsPoten", new Codec_Chart_KnightPartsPotenTable() },
            { "Level", new Codec_Chart_LevelTable() },
            { "LevelStatGrow", new Codec_Chart_GrowthUpgradeTable() },
            { "Mission", new Codec_Chart_MissionTable() },
            { "NewAttendance", new Codec_Chart_NewAttendanceTable() },
            { "NewMission", new Codec_Chart_NewMissionTable() },
            { "NewMissionBonus", new Codec_Chart_NewMissionBonusTable() },
            { "OfflineReward", new Codec_Chart_OfflineRewardTable() },
            { "Pass", new Codec_Chart_PassTable() },
            { "PassInfo", new Codec_Chart_PassInfoTable() },
            { "PossesionList", new Codec_Chart_PossesionListTable() },
            { "RaidKnightInfo", new Codec_Chart_RaidTimeTable() },
            { "RaidKnightStage", new Codec_Chart_RaidStageTable() },
            { "RandomBox", new Codec_Chart_RandomBoxTable() },
            { "RewardBuff", new Codec_Chart_RewardBuffTable() },
            { "Ring", new Codec_Chart_RingTable() },
            { "SetEffect", new Codec_Chart_CostumeSetEffectTable() },
            { "Shop", new Codec_Chart_ShopTable() },
            { "Skill", new Codec_Chart_SkillTable() },
            { "SkillBonus", new Codec_Chart_SkillBonusTable() },
            { "SkillPotential", new Codec_Chart_SkillPotentialTable() },
            { "SkillProduce", new Codec_Chart_SkillProduceTable() },
            { "SkillStage", new Codec_Chart_StageTable() },
            { "SpiritStat", new Codec_Chart_PetTable() },
            { "Stage", new Codec_Chart_StageTable() },
            { "StatGrow", new Codec_Chart_GrowthLevelTable() },
            { "String", new Codec_Chart_StringTable() },
            { "StringArray", new Codec_Chart_StringArrayTable() },
            { "SurpriseBox", new Codec_Chart_SurpriseBoxTable() },
            { "TimeZone", new Codec_Chart_TimeZoneTable() },
            { "Treasure", new Codec_Chart_GrowthRuneTable() },
            { "TreasureStage", new Codec_Chart_StageTable() },
            { "Tutorial", new Codec_Chart_TutorialTable() },
            { "Weapon", new Codec_Chart_WeaponTable() }
        };
        // Assigned only after the map is fully built, so a reader that sees _registry non-null
        // sees the complete dictionary.
        _registry = registry;
        return registry;
    }

    // ------------------------------------------------------------ Artifact
    private static void Write_Chart_ArtifactInfo(BinaryWriter w, Chart.ArtifactInfo v)
    {
        w.Write(v.ArtifactTable_Id);
        w.Write((int)v.Category);
        w.Write((int)v.Artifact_Type);
        w.Write(v.Grade);
        w.Write((int)v.Passive_Skill);
        w.Write(v.Increase_Per_Traning);
        w.Write(v.Max_Level_Count);
        w.Write((int)v.Upgrade_Price_Type);
        w.Write(v.Upgrade_Price);
        w.Write(v.Upgrade_Price_Rate);
        w.Write(v.Unlock_Stat_Id);
        w.Write(v.Unlock_Stat_Level);
        w.Write(v.Next_Level_Up_Value);
        w.Write((int)v.Next_Level_Rate_Type);
        w.Write(v.Next_Level_Rate_Value);
        w.Write(v.Decrease_Percent);
        w.Write(v.Decrease_Percent_Level_Count);
        w.Write(v.Decrease_Percent_Min);
        // The three strings sit between numeric fields, each carrying its own length prefix, so a
        // reordering here shifts every later field on read.
        WriteString(w, v.ArtifactTable_Name);
        WriteString(w, v.ArtifactTable_Desc);
        WriteString(w, v.Res_Image);
        w.Write(v.Sort_Index);
        w.Write(v.Reward_Gem_Per_Count);
    }

    /// <summary>
    /// Object-initializer expressions run in the order written, so the reads below consume the
    /// stream in the same order the writer produced it.
    /// </summary>
    private static Chart.ArtifactInfo Read_Chart_ArtifactInfo(BinaryReader r)
    {
        return new Chart.ArtifactInfo
        {
            ArtifactTable_Id = r.ReadInt32(),
            Category = (Chart.ArtifactCategory)r.ReadInt32(),
            Artifact_Type = (Chart.ArtifactType)r.ReadInt32(),
            Grade = r.ReadInt32(),
            Passive_Skill = (Chart.Stat)r.ReadInt32(),
            Increase_Per_Traning = r.ReadSingle(),
            Max_Level_Count = r.ReadInt32(),
            Upgrade_Price_Type = (Chart.CostType)r.ReadInt32(),
            Upgrade_Price = r.ReadDouble(),
            Upgrade_Price_Rate = r.ReadDouble(),
            Unlock_Stat_Id = r.ReadInt32(),
            Unlock_Stat_Level = r.ReadInt32(),
            Next_Level_Up_Value = r.ReadSingle(),
            Next_Level_Rate_Type = (Chart.CalculateType)r.ReadInt32(),
            Next_Level_Rate_Value = r.ReadSingle(),
            Decrease_Percent = r.ReadSingle(),
            Decrease_Percent_Level_Count = r.ReadInt32(),
            Decrease_Percent_Min = r.ReadSingle(),
            ArtifactTable_Name = ReadString(r),
            ArtifactTable_Desc = ReadString(r),
            Res_Image = ReadString(r),
            Sort_Index = r.ReadInt32(),
            Reward_Gem_Per_Count = r.ReadInt32()
        };
    }

    /// <summary>
    /// Table layout: an array length (-1 for null rows), then for each row a bool presence flag
    /// followed by the row body only when the flag is true.
    /// </summary>
    private static void Write_Chart_ArtifactTable(BinaryWriter w, Chart.ArtifactTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows == null)
            return;
        foreach (var row in v.rows)
        {
            // The per-row flag lets null entries survive a round trip as null at the same index.
            w.Write(row != null);
            if (row != null)
                Write_Chart_ArtifactInfo(w, row);
        }
    }

    /// <summary>
    /// With a count of -1, rows stays null and the loop is skipped; with 0, rows becomes an empty
    /// array.
    /// </summary>
    private static Chart.ArtifactTable Read_Chart_ArtifactTable(BinaryReader r)
    {
        var table = new Chart.ArtifactTable();
        int count = ReadArrayLength(r);
        // ReadArrayLength has already capped count, so this allocation is bounded by
        // MaxArrayLength before any row is read.
        table.rows = count < 0 ? null : new Chart.ArtifactInfo[count];
        for (int i = 0; i < count; i++)
        {
            bool present = r.ReadBoolean();
            table.rows[i] = present ? Read_Chart_ArtifactInfo(r) : null;
        }
        return table;
    }

    // ---------------------------------------------------------- Attendance
    private static void Write_Chart_AttendanceInfo(BinaryWriter w, Chart.AttendanceInfo v)
    {
        // Six fixed-width fields: three int32 values, two enum values as int32 and two doubles;
        // Read_Chart_AttendanceInfo must keep the same order.
        w.Write(v.AttendanceTable_Id);
        w.Write(v.date);
        w.Write((int)v.Reward_Type);
        w.Write(v.Reward_Value);
        w.Write((int)v.Reward_Ads_Type);
        w.Write(v.Reward_Ads_Value);
    }

    private static Chart.AttendanceInfo Read_Chart_AttendanceInfo(BinaryReader r)
    {
        return new Chart.AttendanceInfo
        {
            AttendanceTable_Id = r.ReadInt32(),
            date = r.ReadInt32(),
            Reward_Type = (Chart.CostType)r.ReadInt32(),
            Reward_Value = r.ReadDouble(),
            Reward_Ads_Type = (Chart.CostType)r.ReadInt32(),
            Reward_Ads_Value = r.ReadDouble()
        };
    }

    /// <summary>
    /// Same length-plus-presence-flag layout as the artifact table, with attendance rows as the
    /// body.
    /// </summary>
    private static void Write_Chart_AttendanceTable(BinaryWriter w, Chart.AttendanceTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows == null)
            return;
        foreach (var row in v.rows)
        {
            w.Write(row != null);
            if (row != null)
                Write_Chart_AttendanceInfo(w, row);
        }
    }

    /// <summary>
    /// Mirrors Write_Chart_AttendanceTable; a missing presence byte or a row cut short throws,
    /// which TryDecodePayload reports as false.
    /// </summary>
    private static Chart.AttendanceTable Read_Chart_AttendanceTable(BinaryReader r)
    {
        var table = new Chart.AttendanceTable();
        int count = ReadArrayLength(r);
        table.rows = count < 0 ? null : new Chart.AttendanceInfo[count];
        for (int i = 0; i < count; i++)
        {
            bool present = r.ReadBoolean();
            table.rows[i] = present ? Read_Chart_AttendanceInfo(r) : null;
        }
        return table;
    }

    // -------------------------------------------------------------- Avatar
    private static void Write_Chart_AvatarInfo(BinaryWriter w, Chart.AvatarInfo v)
    {
        // Nine scalar fields come first, followed by five length-prefixed arrays and a few
        // trailing fields.
        w.Write(v.AvatarTable_Id);
        w.Write(v.Upgrade_Step);
        w.Write((int)v.Avatar_Unlock_Mission);
        w.Write(v.Grade);
        w.Write(v.Avatar_Unlock_Mission_Id);
        w.Write(v.Avatar_Unlock_MIssion_Value);
        w.Write(v.Upgrade_Price);
        w.Write(v.Upgrade_Price_Rate);
        w.Write(v.Limit_Upgrade_Level);

        // Each array gets its own length prefix, and elements are written only when it is
        // non-null. A null array and an empty array therefore read back differently, as null and
        // as a zero-length array.
        WriteArrayLength(w, v.Avatar_Skill_Min_Level);
        if (v.Avatar_Skill_Min_Level != null)
        {
            foreach (int level in v.Avatar_Skill_Min_Level)
                w.Write(level);
        }

        WriteArrayLength(w, v.Avatar_Skill_Max_Level);
        if (v.Avatar_Skill_Max_Level != null)
        {
            foreach (int level in v.Avatar_Skill_Max_Level)
                w.Write(level);
        }

        WriteArrayLength(w, v.Avatar_Skill);
        if (v.Avatar_Skill != null)
        {
            // Stat values are written as int32 to match the cast used when reading Avatar_Skill.
            foreach (var skill in v.Avatar_Skill)
                w.Write((int)skill);
        }

        WriteArrayLength(w, v.Avatar_Skill_Value);
        if (v.Avatar_Skill_Value != null)
        {
            foreach (double value in v.Avatar_Skill_Value)
                w.Write(value);
        }

        // This scalar sits between the skill-value array and the rate-value array, so the reader
        // must read it at exactly this point.
        w.Write((int)v.Avatar_Skill_Rate_Type);

        WriteArrayLength(w, v.Avatar_Skill_Rate_Value);
        if (v.Avatar_Skill_Rate_Value != null)
        {
            foreach (double value in v.Avatar_Skill_Rate_Value)
                w.Write(value);
        }

        WriteString(w, v.Avatar_Title);
        WriteString(w, v.Avatar_Mission_Desc);
        WriteString(w, v.Avatar_Resource);
        w.Write(v.Sort_Index);
    }

    /// <summary>
    /// Uses sequential assignments instead of an initializer because each array's length has to be
    /// read before the array can be allocated and filled.
    /// </summary>
    private static Chart.AvatarInfo Read_Chart_AvatarInfo(BinaryReader r)
    {
        var info = new Chart.AvatarInfo();
        info.AvatarTable_Id = r.ReadInt32();
        info.Upgrade_Step = r.ReadInt32();
        info.Avatar_Unlock_Mission = (Chart.MissionType)r.ReadInt32();
        info.Grade = r.ReadInt32();
        info.Avatar_Unlock_Mission_Id = r.ReadInt32();
        info.Avatar_Unlock_MIssion_Value = r.ReadDouble();
        info.Upgrade_Price = r.ReadDouble();
        info.Upgrade_Price_Rate = r.ReadDouble();
        info.Limit_Upgrade_Level = r.ReadInt32();

        int minLevelCount = ReadArrayLength(r);
        // A length of -1 restores null, so the loop below runs zero times.
        info.Avatar_Skill_Min_Level = minLevelCount < 0 ? null : new int[minLevelCount];
        for (int i = 0; i < minLevelCount; i++)
            info.Avatar_Skill_Min_Level[i] = r.ReadInt32();

        int maxLevelCount = ReadArrayLength(r);
        info.Avatar_Skill_Max_Level = maxLevelCount < 0 ? null : new int[maxLevelCount];
        for (int i = 0; i < maxLevelCount; i++)
            info.Avatar_Skill_Max_Level[i] = r.ReadInt32();

        int skillCount = ReadArrayLength(r);
        info.Avatar_Skill = skillCount < 0 ? null : new Chart.Stat[skillCount];
        for (int i = 0; i < skillCount; i++)
            info.Avatar_Skill[i] = (Chart.Stat)r.ReadInt32();

        int skillValueCount = ReadArrayLength(r);
        info.Avatar_Skill_Value = skillValueCount < 0 ? null : new double[skillValueCount];
        for (int i = 0; i < skillValueCount; i++)
            info.Avatar_Skill_Value[i] = r.ReadDouble();

        // Read between the two double arrays, matching the writer's placement of
        // Avatar_Skill_Rate_Type.
        info.Avatar_Skill_Rate_Type = (Chart.CalculateType)r.ReadInt32();

        int rateValueCount = ReadArrayLength(r);
        info.Avatar_Skill_Rate_Value = rateValueCount < 0 ? null : new double[rateValueCount];
        for (int i = 0; i < rateValueCount; i++)
            info.Avatar_Skill_Rate_Value[i] = r.ReadDouble();

        info.Avatar_Title = ReadString(r);
        info.Avatar_Mission_Desc = ReadString(r);
        info.Avatar_Resource = ReadString(r);
        info.Sort_Index = r.ReadInt32();
        return info;
    }

    /// <summary>
    /// Same row-table layout as the other tables, with avatar rows as the body.
    /// </summary>
    private static void Write_Chart_AvatarTable(BinaryWriter w, Chart.AvatarTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows == null)
            return;
        foreach (var row in v.rows)
        {
            w.Write(row != null);
            if (row != null)
                Write_Chart_AvatarInfo(w, row);
        }
    }

    /// <summary>
    /// Each present row is decoded by Read_Chart_AvatarInfo, including all its nested arrays.
    /// </summary>
    private static Chart.AvatarTable Read_Chart_AvatarTable(BinaryReader r)
    {
        var table = new Chart.AvatarTable();
        int count = ReadArrayLength(r);
        table.rows = count < 0 ? null : new Chart.AvatarInfo[count];
        for (int i = 0; i < count; i++)
        {
            bool present = r.ReadBoolean();
            table.rows[i] = present ? Read_Chart_AvatarInfo(r) : null;
        }
        return table;
    }

    // ---------------------------------------------------------------- Coin
    private static void Write_Chart_CoinInfo(BinaryWriter w, Chart.CoinInfo v)
    {
        // Strings and numeric fields are interleaved. Four fields are doubles, three are bools
        // written as one byte each, and the type-valued field is written as an int32.
        w.Write(v.CoinTable_Id);
        WriteString(w, v.Coin_Text);
        w.Write((int)v.CoinTable_Title);
        WriteString(w, v.Coin_Name);
        WriteString(w, v.Coin_Desc);
        w.Write(v.Default_Setting_Coin);
        w.Write(v.Max_Drop_Count);
        w.Write(v.Max_Possesion_Count);
        w.Write(v.Daily_Reset_Coin_Value);
        w.Write(v.Coin_Value_Contraction);
        w.Write(v.Sort_Index);
        w.Write(v.Display);
        w.Write(v.Event_Coin);
        w.Write(v.Event_Coin_Value);
        WriteString(w, v.Coin_Update_Date_Time);
        w.Write(v.Grade);

        // Claim_Contents comes last, as a length prefix followed by one int32 per enum value.
        WriteArrayLength(w, v.Claim_Contents);
        if (v.Claim_Contents != null)
        {
            foreach (var claim in v.Claim_Contents)
                w.Write((int)claim);
        }
    }

    /// <summary>
    /// Reads in the writer's order; the bool fields use ReadBoolean, matching the one-byte values
    /// written by w.Write(bool).
    /// </summary>
    private static Chart.CoinInfo Read_Chart_CoinInfo(BinaryReader r)
    {
        var info = new Chart.CoinInfo();
        info.CoinTable_Id = r.ReadInt32();
        info.Coin_Text = ReadString(r);
        info.CoinTable_Title = (Chart.CostType)r.ReadInt32();
        info.Coin_Name = ReadString(r);
        info.Coin_Desc = ReadString(r);
        info.Default_Setting_Coin = r.ReadDouble();
        info.Max_Drop_Count = r.ReadDouble();
        info.Max_Possesion_Count = r.ReadDouble();
        info.Daily_Reset_Coin_Value = r.ReadDouble();
        info.Coin_Value_Contraction = r.ReadBoolean();
        info.Sort_Index = r.ReadInt32();
        info.Display = r.ReadBoolean();
        info.Event_Coin = r.ReadBoolean();
        info.Event_Coin_Value = r.ReadDouble();
        info.Coin_Update_Date_Time = ReadString(r);
        info.Grade = r.ReadInt32();

        int claimCount = ReadArrayLength(r);
        // A length of -1 leaves Claim_Contents null, and 0 gives an empty array.
        info.Claim_Contents = claimCount < 0 ? null : new Chart.ClaimContents[claimCount];
        for (int i = 0; i < claimCount; i++)
            info.Claim_Contents[i] = (Chart.ClaimContents)r.ReadInt32();
        return info;
    }

    /// <summary>
    /// Same length-plus-presence-flag table layout as the other tables.
    /// </summary>
    private static void Write_Chart_CoinTable(BinaryWriter w, Chart.CoinTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows == null)
            return;
        foreach (var row in v.rows)
        {
            w.Write(row != null);
            if (row != null)
                Write_Chart_CoinInfo(w, row);
        }
    }

    /// <summary>
    /// Mirrors Write_Chart_CoinTable; each present row is decoded through Read_Chart_CoinInfo.
    /// </summary>
    private static Chart.CoinTable Read_Chart_CoinTable(BinaryReader r)
    {
        var table = new Chart.CoinTable();
        int count = ReadArrayLength(r);
        table.rows = count < 0 ? null : new Chart.CoinInfo[count];
        for (int i = 0; i < count; i++)
        {
            bool present = r.ReadBoolean();
            table.rows[i] = present ? Read_Chart_CoinInfo(r) : null;
        }
        return table;
    }

    // --------------------------------------------------------------- Const
    private static void Write_Chart_ConstInfo(BinaryWriter w, Chart.ConstInfo v)
    {
        // Fields are written as the id, the name string and then Value. A reader must consume them
        // in this order, with Value's width set by its declared type.
        w.Write(v.ConstTable_Id);
        WriteString(w, v.Const_Name);
        w.Write(v.Value);
    }
}
