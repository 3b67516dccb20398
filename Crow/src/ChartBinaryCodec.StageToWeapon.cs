/*
 * Converts chart row records and the tables that hold them to and from a binary stream: stage,
 * string-array, string, surprise-box, time-zone and tutorial rows each have a write and a read
 * method, and the weapon row has a writer. Every row method writes its fields in a fixed order
 * with no names or tags, so the matching reader has to consume exactly the same fields, in the
 * same order and at the same widths. Each table method writes a length prefix for its rows array
 * and a presence flag before each row, then hands non-null rows to the row method. Strings and
 * array lengths go through the class's WriteString, ReadString, WriteArrayLength and
 * ReadArrayLength helpers, which both directions must use the same way.
 */
using System;
using System.IO;

public static partial class ChartBinaryCodec
{
    /// <summary>
    /// Only the order of the calls below defines the StageInfo layout. Adding, removing or
    /// reordering a field here without the same change in Read_Chart_StageInfo shifts every later
    /// read, and the result is wrong values rather than an error, until the reader runs past the
    /// end of the stream.
    /// </summary>
    private static void Write_Chart_StageInfo(BinaryWriter w, Chart.StageInfo v)
    {
        w.Write(v.Idx);
        WriteString(w, v.Map_Img);
        w.Write(v.Chapter_Info);
        WriteString(w, v.Main_Desc);
        WriteString(w, v.Sub_Desc);
        // The enum goes out as its Int32 value. The reader casts it back without a range check, so
        // a number that Chart.StageType does not define still round-trips unchanged.
        w.Write((Int32)v.Stage_Type);
        w.Write(v.Stage_Limit_time);
        w.Write(v.Enemy_Count);
        // Every array has the same shape: a length prefix, then its elements if the array is not
        // null. Read_Chart_StageInfo turns a negative prefix into a null array and a zero prefix
        // into an empty one.
        WriteArrayLength(w, v.Enemy_Id);
        if (v.Enemy_Id != null) for (int __i0 = 0; __i0 < v.Enemy_Id.Length; __i0++) { w.Write(v.Enemy_Id[__i0]); }
        // Worked example: Enemy_Hp = {10.5, 20, 30} gives the prefix followed by three 8-byte
        // doubles, 24 bytes in all. The reader refills it with ReadDouble, so this field must stay
        // double-typed on both sides.
        WriteArrayLength(w, v.Enemy_Hp);
        if (v.Enemy_Hp != null) for (int __i1 = 0; __i1 < v.Enemy_Hp.Length; __i1++) { w.Write(v.Enemy_Hp[__i1]); }
        WriteArrayLength(w, v.Enemy_Damage);
        if (v.Enemy_Damage != null) for (int __i2 = 0; __i2 < v.Enemy_Damage.Length; __i2++) { w.Write(v.Enemy_Damage[__i2]); }
        // Enemy_Group and the two location arrays after it are each written with their own length.
        // Nothing here checks that related arrays are the same length, so mismatched lengths are
        // stored and reloaded exactly as they are.
        WriteArrayLength(w, v.Enemy_Group);
        if (v.Enemy_Group != null) for (int __i3 = 0; __i3 < v.Enemy_Group.Length; __i3++) { w.Write(v.Enemy_Group[__i3]); }
        WriteArrayLength(w, v.Enemy_Group_Location_X);
        if (v.Enemy_Group_Location_X != null) for (int __i4 = 0; __i4 < v.Enemy_Group_Location_X.Length; __i4++) { w.Write(v.Enemy_Group_Location_X[__i4]); }
        WriteArrayLength(w, v.Enemy_Group_Location_Y);
        if (v.Enemy_Group_Location_Y != null) for (int __i5 = 0; __i5 < v.Enemy_Group_Location_Y.Length; __i5++) { w.Write(v.Enemy_Group_Location_Y[__i5]); }
        WriteArrayLength(w, v.Enemy_Spawn_Time);
        if (v.Enemy_Spawn_Time != null) for (int __i6 = 0; __i6 < v.Enemy_Spawn_Time.Length; __i6++) { w.Write(v.Enemy_Spawn_Time[__i6]); }
        WriteArrayLength(w, v.Enemy_Respawn_Time);
        if (v.Enemy_Respawn_Time != null) for (int __i7 = 0; __i7 < v.Enemy_Respawn_Time.Length; __i7++) { w.Write(v.Enemy_Respawn_Time[__i7]); }
        WriteArrayLength(w, v.Reward_Enemy_Id);
        if (v.Reward_Enemy_Id != null) for (int __i8 = 0; __i8 < v.Reward_Enemy_Id.Length; __i8++) { w.Write(v.Reward_Enemy_Id[__i8]); }
        WriteArrayLength(w, v.Reward_Type);
        // Each CostType element is cast to Int32 and so takes 4 bytes, matching the reader's
        // per-element ReadInt32 and cast back to Chart.CostType.
        if (v.Reward_Type != null) for (int __i9 = 0; __i9 < v.Reward_Type.Length; __i9++) { w.Write((Int32)v.Reward_Type[__i9]); }
        WriteArrayLength(w, v.Reward_Percent);
        if (v.Reward_Percent != null) for (int __i10 = 0; __i10 < v.Reward_Percent.Length; __i10++) { w.Write(v.Reward_Percent[__i10]); }
        WriteArrayLength(w, v.Reward_Value);
        if (v.Reward_Value != null) for (int __i11 = 0; __i11 < v.Reward_Value.Length; __i11++) { w.Write(v.Reward_Value[__i11]); }
        // This single float sits between two arrays and has no prefix of its own. Its place in the
        // sequence is the only thing that tells the reader where it is.
        w.Write(v.Equipment_Drop_Percent);
        WriteArrayLength(w, v.Equipment_Id);
        if (v.Equipment_Id != null) for (int __i12 = 0; __i12 < v.Equipment_Id.Length; __i12++) { w.Write(v.Equipment_Id[__i12]); }
        WriteArrayLength(w, v.Equipment_Drop_Rate);
        if (v.Equipment_Drop_Rate != null) for (int __i13 = 0; __i13 < v.Equipment_Drop_Rate.Length; __i13++) { w.Write(v.Equipment_Drop_Rate[__i13]); }
        // The reader takes this value with ReadDouble, so the overload picked here has to be the
        // double one. Changing the field's type changes the width and misaligns everything after
        // it.
        w.Write(v.Unlock_Battle_Score);
        WriteArrayLength(w, v.BattleCalculator_Step_Enemy_Count);
        if (v.BattleCalculator_Step_Enemy_Count != null) for (int __i14 = 0; __i14 < v.BattleCalculator_Step_Enemy_Count.Length; __i14++) { w.Write(v.BattleCalculator_Step_Enemy_Count[__i14]); }
        WriteArrayLength(w, v.BattleCalculator_Step_Time);
        if (v.BattleCalculator_Step_Time != null) for (int __i15 = 0; __i15 < v.BattleCalculator_Step_Time.Length; __i15++) { w.Write(v.BattleCalculator_Step_Time[__i15]); }
        WriteArrayLength(w, v.BattleCalculator_Reward_type);
        if (v.BattleCalculator_Reward_type != null) for (int __i16 = 0; __i16 < v.BattleCalculator_Reward_type.Length; __i16++) { w.Write((Int32)v.BattleCalculator_Reward_type[__i16]); }
        WriteArrayLength(w, v.BattleCalculator_Reward_Value);
        if (v.BattleCalculator_Reward_Value != null) for (int __i17 = 0; __i17 < v.BattleCalculator_Reward_Value.Length; __i17++) { w.Write(v.BattleCalculator_Reward_Value[__i17]); }
        WriteArrayLength(w, v.Offline_Reward_Type);
        if (v.Offline_Reward_Type != null) for (int __i18 = 0; __i18 < v.Offline_Reward_Type.Length; __i18++) { w.Write((Int32)v.Offline_Reward_Type[__i18]); }
        WriteArrayLength(w, v.Offline_Reward_Value);
        if (v.Offline_Reward_Value != null) for (int __i19 = 0; __i19 < v.Offline_Reward_Value.Length; __i19++) { w.Write(v.Offline_Reward_Value[__i19]); }
        WriteArrayLength(w, v.EventReward_Type);
        if (v.EventReward_Type != null) for (int __i20 = 0; __i20 < v.EventReward_Type.Length; __i20++) { w.Write((Int32)v.EventReward_Type[__i20]); }
        // EventReward_Percent is one float that sits between the EventReward_Type and
        // EventReward_Percent_Rate arrays. It is easy to confuse with the array after it, but it
        // is a separate field.
        w.Write(v.EventReward_Percent);
        WriteArrayLength(w, v.EventReward_Percent_Rate);
        if (v.EventReward_Percent_Rate != null) for (int __i21 = 0; __i21 < v.EventReward_Percent_Rate.Length; __i21++) { w.Write(v.EventReward_Percent_Rate[__i21]); }
        w.Write(v.Reward_Treasure_Count);
        WriteArrayLength(w, v.Reward_Treasure_Id);
        if (v.Reward_Treasure_Id != null) for (int __i22 = 0; __i22 < v.Reward_Treasure_Id.Length; __i22++) { w.Write(v.Reward_Treasure_Id[__i22]); }
        WriteArrayLength(w, v.Reward_Treasure_Percent);
        if (v.Reward_Treasure_Percent != null) for (int __i23 = 0; __i23 < v.Reward_Treasure_Percent.Length; __i23++) { w.Write(v.Reward_Treasure_Percent[__i23]); }
        w.Write(v.Defense_Hp);
        WriteArrayLength(w, v.Reward_Possesion_Type);
        // Unlike the other reward type arrays, this one holds Chart.Stat values. They are still
        // written as Int32 per element.
        if (v.Reward_Possesion_Type != null) for (int __i24 = 0; __i24 < v.Reward_Possesion_Type.Length; __i24++) { w.Write((Int32)v.Reward_Possesion_Type[__i24]); }
        WriteArrayLength(w, v.Reward_Possesion_Value);
        if (v.Reward_Possesion_Value != null) for (int __i25 = 0; __i25 < v.Reward_Possesion_Value.Length; __i25++) { w.Write(v.Reward_Possesion_Value[__i25]); }
        w.Write(v.Unlock_Stat_Slot);
        w.Write(v.Damage_Sum_Value);
        w.Write(v.Recommend_Battle_Score);
        WriteArrayLength(w, v.PC_Location);
        // PC_Location is the last field of a StageInfo record. Any field appended after it must
        // also be appended at the end of Read_Chart_StageInfo.
        if (v.PC_Location != null) for (int __i26 = 0; __i26 < v.PC_Location.Length; __i26++) { w.Write(v.PC_Location[__i26]); }
    }

    /// <summary>
    /// Builds a new StageInfo and fills it field by field in the writer's order. The stream must be
    /// positioned at the start of a StageInfo record, which Read_Chart_StageTable ensures after a
    /// true presence flag. If the stream ends early, BinaryReader throws EndOfStreamException and
    /// the half-filled object is never returned.
    /// </summary>
    private static Chart.StageInfo Read_Chart_StageInfo(BinaryReader r)
    {
        Chart.StageInfo v = new Chart.StageInfo();
        v.Idx = r.ReadInt32();
        v.Map_Img = ReadString(r);
        v.Chapter_Info = r.ReadInt32();
        v.Main_Desc = ReadString(r);
        v.Sub_Desc = ReadString(r);
        // The cast does not validate, so any Int32 becomes a Chart.StageType value.
        v.Stage_Type = (Chart.StageType)r.ReadInt32();
        v.Stage_Limit_time = r.ReadInt32();
        v.Enemy_Count = r.ReadInt32();
        // When the prefix is negative, the array stays null and the loop below runs zero times,
        // because 0 < a negative length is false at once. It therefore never indexes into the null
        // array.
        int __len0 = ReadArrayLength(r);
        v.Enemy_Id = __len0 < 0 ? (int[])null : new int[__len0];
        for (int __i0 = 0; __i0 < __len0; __i0++) { v.Enemy_Id[__i0] = r.ReadInt32(); }
        int __len1 = ReadArrayLength(r);
        v.Enemy_Hp = __len1 < 0 ? (double[])null : new double[__len1];
        for (int __i1 = 0; __i1 < __len1; __i1++) { v.Enemy_Hp[__i1] = r.ReadDouble(); }
        int __len2 = ReadArrayLength(r);
        v.Enemy_Damage = __len2 < 0 ? (double[])null : new double[__len2];
        for (int __i2 = 0; __i2 < __len2; __i2++) { v.Enemy_Damage[__i2] = r.ReadDouble(); }
        int __len3 = ReadArrayLength(r);
        v.Enemy_Group = __len3 < 0 ? (int[])null : new int[__len3];
        for (int __i3 = 0; __i3 < __len3; __i3++) { v.Enemy_Group[__i3] = r.ReadInt32(); }
        int __len4 = ReadArrayLength(r);
        v.Enemy_Group_Location_X = __len4 < 0 ? (float[])null : new float[__len4];
        for (int __i4 = 0; __i4 < __len4; __i4++) { v.Enemy_Group_Location_X[__i4] = r.ReadSingle(); }
        int __len5 = ReadArrayLength(r);
        v.Enemy_Group_Location_Y = __len5 < 0 ? (float[])null : new float[__len5];
        for (int __i5 = 0; __i5 < __len5; __i5++) { v.Enemy_Group_Location_Y[__i5] = r.ReadSingle(); }
        int __len6 = ReadArrayLength(r);
        v.Enemy_Spawn_Time = __len6 < 0 ? (int[])null : new int[__len6];
        for (int __i6 = 0; __i6 < __len6; __i6++) { v.Enemy_Spawn_Time[__i6] = r.ReadInt32(); }
        int __len7 = ReadArrayLength(r);
        v.Enemy_Respawn_Time = __len7 < 0 ? (int[])null : new int[__len7];
        for (int __i7 = 0; __i7 < __len7; __i7++) { v.Enemy_Respawn_Time[__i7] = r.ReadInt32(); }
        int __len8 = ReadArrayLength(r);
        v.Reward_Enemy_Id = __len8 < 0 ? (int[])null : new int[__len8];
        for (int __i8 = 0; __i8 < __len8; __i8++) { v.Reward_Enemy_Id[__i8] = r.ReadInt32(); }
        int __len9 = ReadArrayLength(r);
        // Enum arrays are read element by element as Int32 and cast, mirroring the per-element
        // cast in the writer.
        v.Reward_Type = __len9 < 0 ? (Chart.CostType[])null : new Chart.CostType[__len9];
        for (int __i9 = 0; __i9 < __len9; __i9++) { v.Reward_Type[__i9] = (Chart.CostType)r.ReadInt32(); }
        int __len10 = ReadArrayLength(r);
        v.Reward_Percent = __len10 < 0 ? (float[])null : new float[__len10];
        for (int __i10 = 0; __i10 < __len10; __i10++) { v.Reward_Percent[__i10] = r.ReadSingle(); }
        int __len11 = ReadArrayLength(r);
        v.Reward_Value = __len11 < 0 ? (double[])null : new double[__len11];
        for (int __i11 = 0; __i11 < __len11; __i11++) { v.Reward_Value[__i11] = r.ReadDouble(); }
        // This scalar must be read between the Reward_Value and Equipment_Id arrays, which is
        // where the writer put it.
        v.Equipment_Drop_Percent = r.ReadSingle();
        int __len12 = ReadArrayLength(r);
        v.Equipment_Id = __len12 < 0 ? (int[])null : new int[__len12];
        for (int __i12 = 0; __i12 < __len12; __i12++) { v.Equipment_Id[__i12] = r.ReadInt32(); }
        int __len13 = ReadArrayLength(r);
        v.Equipment_Drop_Rate = __len13 < 0 ? (float[])null : new float[__len13];
        for (int __i13 = 0; __i13 < __len13; __i13++) { v.Equipment_Drop_Rate[__i13] = r.ReadSingle(); }
        v.Unlock_Battle_Score = r.ReadDouble();
        int __len14 = ReadArrayLength(r);
        v.BattleCalculator_Step_Enemy_Count = __len14 < 0 ? (int[])null : new int[__len14];
        for (int __i14 = 0; __i14 < __len14; __i14++) { v.BattleCalculator_Step_Enemy_Count[__i14] = r.ReadInt32(); }
        int __len15 = ReadArrayLength(r);
        v.BattleCalculator_Step_Time = __len15 < 0 ? (int[])null : new int[__len15];
        for (int __i15 = 0; __i15 < __len15; __i15++) { v.BattleCalculator_Step_Time[__i15] = r.ReadInt32(); }
        int __len16 = ReadArrayLength(r);
        v.BattleCalculator_Reward_type = __len16 < 0 ? (Chart.CostType[])null : new Chart.CostType[__len16];
        for (int __i16 = 0; __i16 < __len16; __i16++) { v.BattleCalculator_Reward_type[__i16] = (Chart.CostType)r.ReadInt32(); }
        int __len17 = ReadArrayLength(r);
        v.BattleCalculator_Reward_Value = __len17 < 0 ? (double[])null : new double[__len17];
        for (int __i17 = 0; __i17 < __len17; __i17++) { v.BattleCalculator_Reward_Value[__i17] = r.ReadDouble(); }
        int __len18 = ReadArrayLength(r);
        v.Offline_Reward_Type = __len18 < 0 ? (Chart.CostType[])null : new Chart.CostType[__len18];
        for (int __i18 = 0; __i18 < __len18; __i18++) { v.Offline_Reward_Type[__i18] = (Chart.CostType)r.ReadInt32(); }
        int __len19 = ReadArrayLength(r);
        v.Offline_Reward_Value = __len19 < 0 ? (double[])null : new double[__len19];
        for (int __i19 = 0; __i19 < __len19; __i19++) { v.Offline_Reward_Value[__i19] = r.ReadDouble(); }
        int __len20 = ReadArrayLength(r);
        v.EventReward_Type = __len20 < 0 ? (Chart.CostType[])null : new Chart.CostType[__len20];
        for (int __i20 = 0; __i20 < __len20; __i20++) { v.EventReward_Type[__i20] = (Chart.CostType)r.ReadInt32(); }
        // Read as a single float here; the array read next is EventReward_Percent_Rate.
        v.EventReward_Percent = r.ReadSingle();
        int __len21 = ReadArrayLength(r);
        v.EventReward_Percent_Rate = __len21 < 0 ? (float[])null : new float[__len21];
        for (int __i21 = 0; __i21 < __len21; __i21++) { v.EventReward_Percent_Rate[__i21] = r.ReadSingle(); }
        v.Reward_Treasure_Count = r.ReadInt32();
        int __len22 = ReadArrayLength(r);
        v.Reward_Treasure_Id = __len22 < 0 ? (int[])null : new int[__len22];
        for (int __i22 = 0; __i22 < __len22; __i22++) { v.Reward_Treasure_Id[__i22] = r.ReadInt32(); }
        int __len23 = ReadArrayLength(r);
        v.Reward_Treasure_Percent = __len23 < 0 ? (float[])null : new float[__len23];
        for (int __i23 = 0; __i23 < __len23; __i23++) { v.Reward_Treasure_Percent[__i23] = r.ReadSingle(); }
        v.Defense_Hp = r.ReadDouble();
        int __len24 = ReadArrayLength(r);
        // These elements are cast to Chart.Stat, matching the writer's handling of
        // Reward_Possesion_Type.
        v.Reward_Possesion_Type = __len24 < 0 ? (Chart.Stat[])null : new Chart.Stat[__len24];
        for (int __i24 = 0; __i24 < __len24; __i24++) { v.Reward_Possesion_Type[__i24] = (Chart.Stat)r.ReadInt32(); }
        int __len25 = ReadArrayLength(r);
        v.Reward_Possesion_Value = __len25 < 0 ? (double[])null : new double[__len25];
        for (int __i25 = 0; __i25 < __len25; __i25++) { v.Reward_Possesion_Value[__i25] = r.ReadDouble(); }
        v.Unlock_Stat_Slot = r.ReadInt32();
        v.Damage_Sum_Value = r.ReadDouble();
        v.Recommend_Battle_Score = r.ReadDouble();
        int __len26 = ReadArrayLength(r);
        v.PC_Location = __len26 < 0 ? (float[])null : new float[__len26];
        for (int __i26 = 0; __i26 < __len26; __i26++) { v.PC_Location[__i26] = r.ReadSingle(); }
        return v;
    }

    /// <summary>
    /// Writes the rows array's length, then for each slot a one-byte bool flag and, only when the
    /// flag is true, that row's fields. Example: rows {a, null, b} gives prefix 3, true plus a's
    /// fields, false, true plus b's fields. If rows itself is null, only the prefix is written.
    /// </summary>
    private static void Write_Chart_StageTable(BinaryWriter w, Chart.StageTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null) for (int __i = 0; __i < v.rows.Length; __i++)
        {
            // The flag comes before each row because the reader could not otherwise tell a null
            // slot from the first field of a row.
            w.Write(v.rows[__i] != null);
            if (v.rows[__i] != null) Write_Chart_StageInfo(w, v.rows[__i]);
        }
    }

    /// <summary>
    /// Mirrors Write_Chart_StageTable. It reads the prefix (negative gives a null rows array), then
    /// one flag per slot, and reads a full StageInfo only after a true flag. Null slots therefore
    /// come back in their original positions.
    /// </summary>
    private static Chart.StageTable Read_Chart_StageTable(BinaryReader r)
    {
        Chart.StageTable v = new Chart.StageTable();
        int __len = ReadArrayLength(r);
        v.rows = __len < 0 ? (Chart.StageInfo[])null : new Chart.StageInfo[__len];
        for (int __i = 0; __i < __len; __i++)
        {
            bool __hasProp = r.ReadBoolean();
            // After a false flag, nothing past that one byte belongs to this slot, so the next
            // iteration reads the next flag directly.
            v.rows[__i] = __hasProp ? Read_Chart_StageInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes the id, then the Reference_Table string, then the Reference_Column array, with each
    /// element passed through WriteString rather than written raw.
    /// </summary>
    private static void Write_Chart_StringArrayInfo(BinaryWriter w, Chart.StringArrayInfo v)
    {
        w.Write(v.StringArrayTable_Id);
        WriteString(w, v.Reference_Table);
        WriteArrayLength(w, v.Reference_Column);
        if (v.Reference_Column != null) for (int __i27 = 0; __i27 < v.Reference_Column.Length; __i27++) { WriteString(w, v.Reference_Column[__i27]); }
    }

    private static Chart.StringArrayInfo Read_Chart_StringArrayInfo(BinaryReader r)
    {
        Chart.StringArrayInfo v = new Chart.StringArrayInfo();
        v.StringArrayTable_Id = r.ReadInt32();
        v.Reference_Table = ReadString(r);
        int __len27 = ReadArrayLength(r);
        // A negative prefix gives a null Reference_Column; otherwise each element is read back
        // with ReadString, in the order it was written.
        v.Reference_Column = __len27 < 0 ? (string[])null : new string[__len27];
        for (int __i27 = 0; __i27 < __len27; __i27++) { v.Reference_Column[__i27] = ReadString(r); }
        return v;
    }

    /// <summary>
    /// Uses the same prefix-and-presence-flag layout as the other table writers, delegating each
    /// non-null row to Write_Chart_StringArrayInfo.
    /// </summary>
    private static void Write_Chart_StringArrayTable(BinaryWriter w, Chart.StringArrayTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null) for (int __i = 0; __i < v.rows.Length; __i++)
        {
            w.Write(v.rows[__i] != null);
            if (v.rows[__i] != null) Write_Chart_StringArrayInfo(w, v.rows[__i]);
        }
    }

    /// <summary>
    /// Reads that layout back, restoring null rows wherever the flag was false.
    /// </summary>
    private static Chart.StringArrayTable Read_Chart_StringArrayTable(BinaryReader r)
    {
        Chart.StringArrayTable v = new Chart.StringArrayTable();
        int __len = ReadArrayLength(r);
        v.rows = __len < 0 ? (Chart.StringArrayInfo[])null : new Chart.StringArrayInfo[__len];
        for (int __i = 0; __i < __len; __i++)
        {
            bool __hasProp = r.ReadBoolean();
            v.rows[__i] = __hasProp ? Read_Chart_StringArrayInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes the Int32 id, then String_Key, then the KR, EN, JP, TW and PT strings in that order.
    /// Read_Chart_StringInfo relies on exactly this order.
    /// </summary>
    private static void Write_Chart_StringInfo(BinaryWriter w, Chart.StringInfo v)
    {
        w.Write(v.StringTable_Id);
        WriteString(w, v.String_Key);
        WriteString(w, v.KR);
        WriteString(w, v.EN);
        WriteString(w, v.JP);
        WriteString(w, v.TW);
        WriteString(w, v.PT);
    }

    private static Chart.StringInfo Read_Chart_StringInfo(BinaryReader r)
    {
        // C# evaluates object-initializer assignments in textual order, so these reads consume the
        // stream in the same sequence the writer used. Reordering lines inside the initializer
        // changes which stored value lands in which field.
        return new Chart.StringInfo
        {
            StringTable_Id = r.ReadInt32(),
            String_Key = ReadString(r),
            KR = ReadString(r),
            EN = ReadString(r),
            JP = ReadString(r),
            TW = ReadString(r),
            PT = ReadString(r),
        };
    }

    /// <summary>
    /// Uses the same table layout: a rows length, then a flag per slot, with the row's fields only
    /// after a true flag.
    /// </summary>
    private static void Write_Chart_StringTable(BinaryWriter w, Chart.StringTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null) for (int __i = 0; __i < v.rows.Length; __i++)
        {
            w.Write(v.rows[__i] != null);
            if (v.rows[__i] != null) Write_Chart_StringInfo(w, v.rows[__i]);
        }
    }

    /// <summary>
    /// Reads the table layout back, calling Read_Chart_StringInfo only for slots whose flag is
    /// true.
    /// </summary>
    private static Chart.StringTable Read_Chart_StringTable(BinaryReader r)
    {
        Chart.StringTable v = new Chart.StringTable();
        int __len = ReadArrayLength(r);
        v.rows = __len < 0 ? (Chart.StringInfo[])null : new Chart.StringInfo[__len];
        for (int __i = 0; __i < __len; __i++)
        {
            bool __hasProp = r.ReadBoolean();
            v.rows[__i] = __hasProp ? Read_Chart_StringInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Three different enums are written here as Int32: Condition_Type, Product_Reward_Type and
    /// Product_Type. Each needs the matching cast on the reading side.
    /// </summary>
    private static void Write_Chart_SurpriseBoxInfo(BinaryWriter w, Chart.SurpriseBoxInfo v)
    {
        w.Write(v.SurpriseBoxTable_Id);
        WriteString(w, v.SurpriseBox_Name);
        WriteString(w, v.SurpriseBox_Desc);
        w.Write((Int32)v.Condition_Type);
        w.Write(v.Condition_Value);
        w.Write(v.Condition_Time);
        w.Write(v.Condition_Rarity);
        // Product_Reward_Type and Product_Type are adjacent 4-byte values of different enum types.
        // If they were swapped on one side only, the sizes would still match, so nothing would
        // fail and the two fields would silently trade values.
        w.Write((Int32)v.Product_Reward_Type);
        w.Write((Int32)v.Product_Type);
        w.Write(v.Product_Id);
        w.Write(v.Product_Value);
        w.Write(v.Duration_Time);
        w.Write(v.Daily_Limit_Count);
        WriteString(w, v.Res_Name);
    }

    private static Chart.SurpriseBoxInfo Read_Chart_SurpriseBoxInfo(BinaryReader r)
    {
        // The initializer order doubles as the read order and has to match
        // Write_Chart_SurpriseBoxInfo line for line.
        return new Chart.SurpriseBoxInfo
        {
            SurpriseBoxTable_Id = r.ReadInt32(),
            SurpriseBox_Name = ReadString(r),
            SurpriseBox_Desc = ReadString(r),
            Condition_Type = (Chart.MissionType)r.ReadInt32(),
            Condition_Value = r.ReadDouble(),
            Condition_Time = r.ReadInt32(),
            Condition_Rarity = r.ReadSingle(),
            Product_Reward_Type = (CostItem.Type)r.ReadInt32(),
            Product_Type = (Chart.CostType)r.ReadInt32(),
            Product_Id = r.ReadInt32(),
            Product_Value = r.ReadDouble(),
            Duration_Time = r.ReadInt32(),
            Daily_Limit_Count = r.ReadInt32(),
            Res_Name = ReadString(r),
        };
    }

    /// <summary>
    /// Uses the same prefix-and-flag table layout, delegating each non-null row to
    /// Write_Chart_SurpriseBoxInfo.
    /// </summary>
    private static void Write_Chart_SurpriseBoxTable(BinaryWriter w, Chart.SurpriseBoxTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null) for (int __i = 0; __i < v.rows.Length; __i++)
        {
            w.Write(v.rows[__i] != null);
            if (v.rows[__i] != null) Write_Chart_SurpriseBoxInfo(w, v.rows[__i]);
        }
    }

    /// <summary>
    /// Reads the table layout back, using Read_Chart_SurpriseBoxInfo for each flagged row.
    /// </summary>
    private static Chart.SurpriseBoxTable Read_Chart_SurpriseBoxTable(BinaryReader r)
    {
        Chart.SurpriseBoxTable v = new Chart.SurpriseBoxTable();
        int __len = ReadArrayLength(r);
        v.rows = __len < 0 ? (Chart.SurpriseBoxInfo[])null : new Chart.SurpriseBoxInfo[__len];
        for (int __i = 0; __i < __len; __i++)
        {
            bool __hasProp = r.ReadBoolean();
            v.rows[__i] = __hasProp ? Read_Chart_SurpriseBoxInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes three fields: the Int32 idx, the TimeZoneId string, and the Int32 Time. The reader
    /// takes them back in that order.
    /// </summary>
    private static void Write_Chart_TimeZoneInfo(BinaryWriter w, Chart.TimeZoneInfo v)
    {
        w.Write(v.idx);
        WriteString(w, v.TimeZoneId);
        w.Write(v.Time);
    }

    /// <summary>
    /// As with the other initializer-based readers, the textual order of these assignments is the
    /// stream order.
    /// </summary>
    private static Chart.TimeZoneInfo Read_Chart_TimeZoneInfo(BinaryReader r)
    {
        return new Chart.TimeZoneInfo
        {
            idx = r.ReadInt32(),
            TimeZoneId = ReadString(r),
            Time = r.ReadInt32(),
        };
    }

    /// <summary>
    /// Uses the same table layout, writing each non-null TimeZoneInfo after its flag.
    /// </summary>
    private static void Write_Chart_TimeZoneTable(BinaryWriter w, Chart.TimeZoneTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null) for (int __i = 0; __i < v.rows.Length; __i++)
        {
            w.Write(v.rows[__i] != null);
            if (v.rows[__i] != null) Write_Chart_TimeZoneInfo(w, v.rows[__i]);
        }
    }

    /// <summary>
    /// Reads the table layout back, restoring null slots from false flags.
    /// </summary>
    private static Chart.TimeZoneTable Read_Chart_TimeZoneTable(BinaryReader r)
    {
        Chart.TimeZoneTable v = new Chart.TimeZoneTable();
        int __len = ReadArrayLength(r);
        v.rows = __len < 0 ? (Chart.TimeZoneInfo[])null : new Chart.TimeZoneInfo[__len];
        for (int __i = 0; __i < __len; __i++)
        {
            bool __hasProp = r.ReadBoolean();
            v.rows[__i] = __hasProp ? Read_Chart_TimeZoneInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Mixes Int32 fields, strings, two enums (Action and Msg_Position) and two bools, all in a
    /// fixed order that Read_Chart_TutorialInfo repeats.
    /// </summary>
    private static void Write_Chart_TutorialInfo(BinaryWriter w, Chart.TutorialInfo v)
    {
        w.Write(v.TutorialTable_Id);
        w.Write(v.depth);
        w.Write(v.Step);
        WriteString(w, v.Text);
        w.Write((Int32)v.Action);
        WriteString(w, v.Target);
        // Msg_Position is a GuideTooltip.Direction, not a Chart enum, but it is written as Int32
        // in the same way.
        w.Write((Int32)v.Msg_Position);
        WriteString(w, v.Msg_Desc);
        // A bool is written as one byte. ReadBoolean on the other side treats any nonzero byte as
        // true.
        w.Write(v.RedDot);
        w.Write(v.Show_Time);
        w.Write(v.Mission_Complete);
    }

    /// <summary>
    /// The two ReadBoolean calls must stay at the positions of RedDot and Mission_Complete. Moving
    /// one would make it consume a byte belonging to a neighbouring Int32.
    /// </summary>
    private static Chart.TutorialInfo Read_Chart_TutorialInfo(BinaryReader r)
    {
        return new Chart.TutorialInfo
        {
            TutorialTable_Id = r.ReadInt32(),
            depth = r.ReadInt32(),
            Step = r.ReadInt32(),
            Text = ReadString(r),
            Action = (Chart.TutorialAction)r.ReadInt32(),
            Target = ReadString(r),
            Msg_Position = (GuideTooltip.Direction)r.ReadInt32(),
            Msg_Desc = ReadString(r),
            RedDot = r.ReadBoolean(),
            Show_Time = r.ReadInt32(),
            Mission_Complete = r.ReadBoolean(),
        };
    }

    /// <summary>
    /// Uses the same table layout, delegating each non-null row to Write_Chart_TutorialInfo.
    /// </summary>
    private static void Write_Chart_TutorialTable(BinaryWriter w, Chart.TutorialTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null) for (int __i = 0; __i < v.rows.Length; __i++)
        {
            w.Write(v.rows[__i] != null);
            if (v.rows[__i] != null) Write_Chart_TutorialInfo(w, v.rows[__i]);
        }
    }

    /// <summary>
    /// Reads the table layout back, with one Read_Chart_TutorialInfo call per true flag.
    /// </summary>
    private static Chart.TutorialTable Read_Chart_TutorialTable(BinaryReader r)
    {
        Chart.TutorialTable v = new Chart.TutorialTable();
        int __len = ReadArrayLength(r);
        v.rows = __len < 0 ? (Chart.TutorialInfo[])null : new Chart.TutorialInfo[__len];
        for (int __i = 0; __i < __len; __i++)
        {
            bool __hasProp = r.ReadBoolean();
            v.rows[__i] = __hasProp ? Read_Chart_TutorialInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Follows the same conventions as the stage writer. Scalar fields and single enums are written
    /// directly, with enums as Int32, while each array gets its own length prefix and is written
    /// element by element.
    /// </summary>
    private static void Write_Chart_WeaponInfo(BinaryWriter w, Chart.WeaponInfo v)
    {
        w.Write(v.WeaponTable_Id);
        WriteString(w, v.Weapon_Desc);
        WriteString(w, v.Weapon_Resource);
        w.Write(v.Grade);
        w.Write(v.Tier);
        w.Write(v.Limit);
        w.Write(v.Max_Level);
        w.Write(v.Level_Up_Price);
        w.Write(v.Level_Up_Price_Rate);
        // The five Possesion_Skill arrays are each prefixed separately. Their lengths are not
        // checked against each other.
        WriteArrayLength(w, v.Possesion_Skill);
        if (v.Possesion_Skill != null) for (int __i0 = 0; __i0 < v.Possesion_Skill.Length; __i0++) { w.Write((Int32)v.Possesion_Skill[__i0]); }
        WriteArrayLength(w, v.Possesion_Skill_Value);
        if (v.Possesion_Skill_Value != null) for (int __i1 = 0; __i1 < v.Possesion_Skill_Value.Length; __i1++) { w.Write(v.Possesion_Skill_Value[__i1]); }
        WriteArrayLength(w, v.Possesion_Skill_Rate_Type);
        if (v.Possesion_Skill_Rate_Type != null) for (int __i2 = 0; __i2 < v.Possesion_Skill_Rate_Type.Length; __i2++) { w.Write((Int32)v.Possesion_Skill_Rate_Type[__i2]); }
        WriteArrayLength(w, v.Possesion_Skill_Rate_Value);
        if (v.Possesion_Skill_Rate_Value != null) for (int __i3 = 0; __i3 < v.Possesion_Skill_Rate_Value.Length; __i3++) { w.Write(v.Possesion_Skill_Rate_Value[__i3]); }
        WriteArrayLength(w, v.Possesion_Skill_Max_Level);
        if (v.Possesion_Skill_Max_Level != null) for (int __i4 = 0; __i4 < v.Possesion_Skill_Max_Level.Length; __i4++) { w.Write(v.Possesion_Skill_Max_Level[__i4]); }
        // The Equip_Skill group uses single values, not arrays. Both enums in it are written as
        // Int32, with a scalar value after each.
        w.Write((Int32)v.Equip_Skill);
        w.Write(v.Equip_Skill_Value);
        w.Write((Int32)v.Equip_Skill_Rate_Type);
        w.Write(v.Equip_Skill_Rate_Value);
        w.Write(v.Equip_Skill_Max_Level);
        WriteArrayLength(w, v.Limit_Skill);
        if (v.Limit_Skill != null) for (int __i5 = 0; __i5 < v.Limit_Skill.Length; __i5++) { w.Write((Int32)v.Limit_Skill[__i5]); }
        WriteArrayLength(w, v.Limit_Skill_Value);
        if (v.Limit_Skill_Value != null) for (int __i6 = 0; __i6 < v.Limit_Skill_Value.Length; __i6++) { w.Write(v.Limit_Skill_Value[__i6]); }
        // Set_Group_Id is a lone scalar between the Limit_Skill arrays and the Set_Skill arrays.
        // Its position alone identifies it in the stream.
        w.Write(v.Set_Group_Id);
        WriteArrayLength(w, v.Set_Skill);
        // Set_Skill elements are enums cast to Int32, 4 bytes each. Set_Skill_Value after it
        // carries its own separate prefix.
        if (v.Set_Skill != null) for (int __i7 = 0; __i7 < v.Set_Skill.Length; __i7++) { w.Write((Int32)v.Set_Skill[__i7]); }
        WriteArrayLength(w, v.Set_Skill_Value);
        if (v.Set_Skill_Value != null) for (int __i8 = 0; __i8 < v.Set_Skill_Value.Length; __i8++) { w.Write(v.Set_Skill_Value[__i8]); }
    }
}
