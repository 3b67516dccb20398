public static partial class ChartBinaryCodec
{
    // ── EnemyInfo ────────────────────────────────────────
    private static void Write_Chart_EnemyInfo(System.IO.BinaryWriter w, Chart.EnemyInfo v)
    {
        // Serializes chart rows and tables to and from a binary stream. The rows cover enemies,
        // equipment stages, event attendance, event info, minigames, missions and event purchases.
        // Each Info writer emits its fields in a fixed order through a BinaryWriter, and the
        // matching reader pulls them back in exactly that order; the stream holds no field names
        // or tags, so position alone gives a value its meaning. Each Table writer emits an array
        // length and then, for each row, a presence flag and the row body; its reader mirrors this
        // by calling the Info reader. Arrays and strings go through shared length and string
        // helpers, and enums travel as int values.
        w.Write(v.EnemyTable_Id);
        w.Write(v.Chase_Range);
        w.Write(v.Patrol_Range);
        w.Write(v.Attack_Speed);
        w.Write(v.Attack_Range);
        w.Write(v.Move_Speed);
        // The enum goes out as its underlying int value, 4 bytes, so renumbering EnemyType members
        // changes what already written data decodes to.
        w.Write((int)v.Enemy_Type);
        // Priority_Type, CrowdControl_Type and Undead_Type are read back with ReadBoolean, one
        // byte each, so they must stay bool fields; a different field type would pick another
        // Write overload and shift every later field in the stream.
        w.Write(v.Priority_Type);
        w.Write(v.Enemy_Scale);
        w.Write(v.CrowdControl_Type);
        w.Write(v.Undead_Type);
        // Both strings go through WriteString, which ReadString must mirror, and they come after
        // every fixed-size field: 4 bytes for the id, 20 for five floats, 4 for the enum, 4 for
        // the scale and 3 for the bools. That makes 35 bytes before the names.
        WriteString(w, v.Enemy_Name);
        WriteString(w, v.Res_Name);
    }
    private static Chart.EnemyInfo Read_Chart_EnemyInfo(System.IO.BinaryReader r)
    {
        // Object initializer assignments run in textual order, so these reads happen in the listed
        // sequence; reordering lines here changes how the stream is consumed and must be matched
        // in Write_Chart_EnemyInfo. A stream that ends early makes BinaryReader throw
        // EndOfStreamException, and no partial row is returned.
        return new Chart.EnemyInfo
        {
            EnemyTable_Id = r.ReadInt32(),
            Chase_Range = r.ReadSingle(),
            Patrol_Range = r.ReadSingle(),
            Attack_Speed = r.ReadSingle(),
            Attack_Range = r.ReadSingle(),
            Move_Speed = r.ReadSingle(),
            Enemy_Type = (Chart.EnemyType)r.ReadInt32(),
            Priority_Type = r.ReadBoolean(),
            Enemy_Scale = r.ReadSingle(),
            CrowdControl_Type = r.ReadBoolean(),
            Undead_Type = r.ReadBoolean(),
            Enemy_Name = ReadString(r),
            Res_Name = ReadString(r),
        };
    }

    // ── EnemyTable ──────────────────────────────────────────
    private static void Write_Chart_EnemyTable(System.IO.BinaryWriter w, Chart.EnemyTable v)
    {
        // The table is written as an array length from the shared helper, then for each slot a
        // one-byte presence flag and, only when that flag is true, the row body. For rows [a,
        // null, b] the stream holds length 3, true, a's fields, false, true, b's fields.
        WriteArrayLength(w, v.rows);
        // When rows is null, only the length helper's output is written and no flags follow.
        if (v.rows != null)
            for (int i = 0; i < v.rows.Length; i++)
            {
                // The flag keeps null slots in place: a null row costs one byte and comes back as
                // null at the same index.
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null)
                    Write_Chart_EnemyInfo(w, v.rows[i]);
            }
    }
    private static Chart.EnemyTable Read_Chart_EnemyTable(System.IO.BinaryReader r)
    {
        var t = new Chart.EnemyTable();
        // A negative length means no array, so rows becomes null and the loop below does not run;
        // zero gives an empty array, not null.
        int len = ReadArrayLength(r);
        t.rows = len >= 0 ? new Chart.EnemyInfo[len] : null;
        for (int i = 0; i < len; i++)
        {
            // The flag decides whether a row body follows; reading it out of step with the writer
            // would misalign every later byte.
            bool hasVal = r.ReadBoolean();
            t.rows[i] = hasVal ? Read_Chart_EnemyInfo(r) : null;
        }
        return t;
    }

    // ── EquipmentStageInfo ──────────────────────────────────
    private static void Write_Chart_EquipmentStageInfo(System.IO.BinaryWriter w, Chart.EquipmentStageInfo v)
    {
        // Scalars and arrays are interleaved in a fixed order. Each array is a length from
        // WriteArrayLength followed by its elements, and the elements are skipped when the array
        // is null. This order is the only contract with Read_Chart_EquipmentStageInfo, so a new
        // field has to go in at the same position on both sides.
        w.Write(v.Equipment_Count_Value);
        // Grade_Percent and Tier_Percent are read back as floats, so three entries take the length
        // prefix plus 12 bytes.
        WriteArrayLength(w, v.Grade_Percent);
        if (v.Grade_Percent != null) for (int i = 0; i < v.Grade_Percent.Length; i++) w.Write(v.Grade_Percent[i]);
        WriteArrayLength(w, v.Tier_Percent);
        if (v.Tier_Percent != null) for (int i = 0; i < v.Tier_Percent.Length; i++) w.Write(v.Tier_Percent[i]);
        w.Write(v.Idx);
        WriteString(w, v.Map_Img);
        w.Write(v.Chapter_Info);
        WriteString(w, v.Main_Desc);
        WriteString(w, v.Sub_Desc);
        // Stage_Type is sent as int and restored by a cast to Chart.StageType.
        w.Write((int)v.Stage_Type);
        w.Write(v.Stage_Limit_time);
        // Enemy_Count is its own int and is not tied to the length of Enemy_Id or the other enemy
        // arrays; nothing here checks that they agree.
        w.Write(v.Enemy_Count);
        // Each enemy array carries its own length, so parallel arrays of different sizes round
        // trip unchanged. Enemy_Hp and Enemy_Damage are read as doubles at 8 bytes per element;
        // the location arrays are floats at 4.
        WriteArrayLength(w, v.Enemy_Id);
        if (v.Enemy_Id != null) for (int i = 0; i < v.Enemy_Id.Length; i++) w.Write(v.Enemy_Id[i]);
        WriteArrayLength(w, v.Enemy_Hp);
        if (v.Enemy_Hp != null) for (int i = 0; i < v.Enemy_Hp.Length; i++) w.Write(v.Enemy_Hp[i]);
        WriteArrayLength(w, v.Enemy_Damage);
        if (v.Enemy_Damage != null) for (int i = 0; i < v.Enemy_Damage.Length; i++) w.Write(v.Enemy_Damage[i]);
        WriteArrayLength(w, v.Enemy_Group);
        if (v.Enemy_Group != null) for (int i = 0; i < v.Enemy_Group.Length; i++) w.Write(v.Enemy_Group[i]);
        WriteArrayLength(w, v.Enemy_Group_Location_X);
        if (v.Enemy_Group_Location_X != null) for (int i = 0; i < v.Enemy_Group_Location_X.Length; i++) w.Write(v.Enemy_Group_Location_X[i]);
        WriteArrayLength(w, v.Enemy_Group_Location_Y);
        if (v.Enemy_Group_Location_Y != null) for (int i = 0; i < v.Enemy_Group_Location_Y.Length; i++) w.Write(v.Enemy_Group_Location_Y[i]);
        WriteArrayLength(w, v.Enemy_Spawn_Time);
        if (v.Enemy_Spawn_Time != null) for (int i = 0; i < v.Enemy_Spawn_Time.Length; i++) w.Write(v.Enemy_Spawn_Time[i]);
        WriteArrayLength(w, v.Enemy_Respawn_Time);
        if (v.Enemy_Respawn_Time != null) for (int i = 0; i < v.Enemy_Respawn_Time.Length; i++) w.Write(v.Enemy_Respawn_Time[i]);
        WriteArrayLength(w, v.Reward_Enemy_Id);
        if (v.Reward_Enemy_Id != null) for (int i = 0; i < v.Reward_Enemy_Id.Length; i++) w.Write(v.Reward_Enemy_Id[i]);
        // Enum arrays such as Reward_Type are written element by element as ints, matching the
        // (Chart.CostType) casts on the read side.
        WriteArrayLength(w, v.Reward_Type);
        if (v.Reward_Type != null) for (int i = 0; i < v.Reward_Type.Length; i++) w.Write((int)v.Reward_Type[i]);
        WriteArrayLength(w, v.Reward_Percent);
        if (v.Reward_Percent != null) for (int i = 0; i < v.Reward_Percent.Length; i++) w.Write(v.Reward_Percent[i]);
        WriteArrayLength(w, v.Reward_Value);
        if (v.Reward_Value != null) for (int i = 0; i < v.Reward_Value.Length; i++) w.Write(v.Reward_Value[i]);
        // A single float placed between two arrays; the reader expects it after Reward_Value and
        // before Equipment_Id.
        w.Write(v.Equipment_Drop_Percent);
        WriteArrayLength(w, v.Equipment_Id);
        if (v.Equipment_Id != null) for (int i = 0; i < v.Equipment_Id.Length; i++) w.Write(v.Equipment_Id[i]);
        WriteArrayLength(w, v.Equipment_Drop_Rate);
        if (v.Equipment_Drop_Rate != null) for (int i = 0; i < v.Equipment_Drop_Rate.Length; i++) w.Write(v.Equipment_Drop_Rate[i]);
        // Unlock_Battle_Score is read back with ReadDouble, so it takes 8 bytes here.
        w.Write(v.Unlock_Battle_Score);
        WriteArrayLength(w, v.BattleCalculator_Step_Enemy_Count);
        if (v.BattleCalculator_Step_Enemy_Count != null) for (int i = 0; i < v.BattleCalculator_Step_Enemy_Count.Length; i++) w.Write(v.BattleCalculator_Step_Enemy_Count[i]);
        WriteArrayLength(w, v.BattleCalculator_Step_Time);
        if (v.BattleCalculator_Step_Time != null) for (int i = 0; i < v.BattleCalculator_Step_Time.Length; i++) w.Write(v.BattleCalculator_Step_Time[i]);
        WriteArrayLength(w, v.BattleCalculator_Reward_type);
        if (v.BattleCalculator_Reward_type != null) for (int i = 0; i < v.BattleCalculator_Reward_type.Length; i++) w.Write((int)v.BattleCalculator_Reward_type[i]);
        WriteArrayLength(w, v.BattleCalculator_Reward_Value);
        if (v.BattleCalculator_Reward_Value != null) for (int i = 0; i < v.BattleCalculator_Reward_Value.Length; i++) w.Write(v.BattleCalculator_Reward_Value[i]);
        WriteArrayLength(w, v.Offline_Reward_Type);
        if (v.Offline_Reward_Type != null) for (int i = 0; i < v.Offline_Reward_Type.Length; i++) w.Write((int)v.Offline_Reward_Type[i]);
        WriteArrayLength(w, v.Offline_Reward_Value);
        if (v.Offline_Reward_Value != null) for (int i = 0; i < v.Offline_Reward_Value.Length; i++) w.Write(v.Offline_Reward_Value[i]);
        WriteArrayLength(w, v.EventReward_Type);
        if (v.EventReward_Type != null) for (int i = 0; i < v.EventReward_Type.Length; i++) w.Write((int)v.EventReward_Type[i]);
        // EventReward_Percent is a single float, while EventReward_Percent_Rate right after it is
        // a length-prefixed float array.
        w.Write(v.EventReward_Percent);
        WriteArrayLength(w, v.EventReward_Percent_Rate);
        if (v.EventReward_Percent_Rate != null) for (int i = 0; i < v.EventReward_Percent_Rate.Length; i++) w.Write(v.EventReward_Percent_Rate[i]);
        w.Write(v.Reward_Treasure_Count);
        WriteArrayLength(w, v.Reward_Treasure_Id);
        if (v.Reward_Treasure_Id != null) for (int i = 0; i < v.Reward_Treasure_Id.Length; i++) w.Write(v.Reward_Treasure_Id[i]);
        WriteArrayLength(w, v.Reward_Treasure_Percent);
        if (v.Reward_Treasure_Percent != null) for (int i = 0; i < v.Reward_Treasure_Percent.Length; i++) w.Write(v.Reward_Treasure_Percent[i]);
        // Defense_Hp is read back as a double, 8 bytes, between the treasure arrays and the
        // possession arrays.
        w.Write(v.Defense_Hp);
        WriteArrayLength(w, v.Reward_Possesion_Type);
        // Reward_Possesion_Type holds Chart.Stat values rather than CostType, but it is still
        // encoded as one int per element.
        if (v.Reward_Possesion_Type != null) for (int i = 0; i < v.Reward_Possesion_Type.Length; i++) w.Write((int)v.Reward_Possesion_Type[i]);
        WriteArrayLength(w, v.Reward_Possesion_Value);
        if (v.Reward_Possesion_Value != null) for (int i = 0; i < v.Reward_Possesion_Value.Length; i++) w.Write(v.Reward_Possesion_Value[i]);
        w.Write(v.Unlock_Stat_Slot);
        w.Write(v.Damage_Sum_Value);
        w.Write(v.Recommend_Battle_Score);
        // PC_Location is the final field of a stage row; the table's next presence flag follows it
        // directly.
        WriteArrayLength(w, v.PC_Location);
        if (v.PC_Location != null) for (int i = 0; i < v.PC_Location.Length; i++) w.Write(v.PC_Location[i]);
    }
    private static Chart.EquipmentStageInfo Read_Chart_EquipmentStageInfo(System.IO.BinaryReader r)
    {
        // Builds a fresh instance and fills it field by field in the writer's order. len is reused
        // for each array, so each length is consumed immediately before its own elements.
        var v = new Chart.EquipmentStageInfo();
        v.Equipment_Count_Value = r.ReadInt32();
        int len = ReadArrayLength(r);
        // The loop count comes from the stream. For Grade_Percent [0.5, 0.3, 0.2] the reader gets
        // length 3 and then calls ReadSingle three times; a negative length leaves the field null.
        v.Grade_Percent = len >= 0 ? new float[len] : null;
        for (int i = 0; i < len; i++) v.Grade_Percent[i] = r.ReadSingle();
        len = ReadArrayLength(r);
        v.Tier_Percent = len >= 0 ? new float[len] : null;
        for (int i = 0; i < len; i++) v.Tier_Percent[i] = r.ReadSingle();
        v.Idx = r.ReadInt32();
        v.Map_Img = ReadString(r);
        v.Chapter_Info = r.ReadInt32();
        v.Main_Desc = ReadString(r);
        v.Sub_Desc = ReadString(r);
        // Casting an int to an enum keeps any value, including ones StageType does not define; no
        // range check happens here.
        v.Stage_Type = (Chart.StageType)r.ReadInt32();
        v.Stage_Limit_time = r.ReadInt32();
        v.Enemy_Count = r.ReadInt32();
        len = ReadArrayLength(r);
        v.Enemy_Id = len >= 0 ? new int[len] : null;
        for (int i = 0; i < len; i++) v.Enemy_Id[i] = r.ReadInt32();
        len = ReadArrayLength(r);
        v.Enemy_Hp = len >= 0 ? new double[len] : null;
        for (int i = 0; i < len; i++) v.Enemy_Hp[i] = r.ReadDouble();
        len = ReadArrayLength(r);
        v.Enemy_Damage = len >= 0 ? new double[len] : null;
        for (int i = 0; i < len; i++) v.Enemy_Damage[i] = r.ReadDouble();
        len = ReadArrayLength(r);
        v.Enemy_Group = len >= 0 ? new int[len] : null;
        for (int i = 0; i < len; i++) v.Enemy_Group[i] = r.ReadInt32();
        len = ReadArrayLength(r);
        v.Enemy_Group_Location_X = len >= 0 ? new float[len] : null;
        for (int i = 0; i < len; i++) v.Enemy_Group_Location_X[i] = r.ReadSingle();
        len = ReadArrayLength(r);
        v.Enemy_Group_Location_Y = len >= 0 ? new float[len] : null;
        for (int i = 0; i < len; i++) v.Enemy_Group_Location_Y[i] = r.ReadSingle();
        len = ReadArrayLength(r);
        v.Enemy_Spawn_Time = len >= 0 ? new int[len] : null;
        for (int i = 0; i < len; i++) v.Enemy_Spawn_Time[i] = r.ReadInt32();
        len = ReadArrayLength(r);
        v.Enemy_Respawn_Time = len >= 0 ? new int[len] : null;
        for (int i = 0; i < len; i++) v.Enemy_Respawn_Time[i] = r.ReadInt32();
        len = ReadArrayLength(r);
        v.Reward_Enemy_Id = len >= 0 ? new int[len] : null;
        for (int i = 0; i < len; i++) v.Reward_Enemy_Id[i] = r.ReadInt32();
        len = ReadArrayLength(r);
        v.Reward_Type = len >= 0 ? new Chart.CostType[len] : null;
        for (int i = 0; i < len; i++) v.Reward_Type[i] = (Chart.CostType)r.ReadInt32();
        len = ReadArrayLength(r);
        v.Reward_Percent = len >= 0 ? new float[len] : null;
        for (int i = 0; i < len; i++) v.Reward_Percent[i] = r.ReadSingle();
        len = ReadArrayLength(r);
        v.Reward_Value = len >= 0 ? new double[len] : null;
        for (int i = 0; i < len; i++) v.Reward_Value[i] = r.ReadDouble();
        v.Equipment_Drop_Percent = r.ReadSingle();
        len = ReadArrayLength(r);
        v.Equipment_Id = len >= 0 ? new int[len] : null;
        for (int i = 0; i < len; i++) v.Equipment_Id[i] = r.ReadInt32();
        len = ReadArrayLength(r);
        v.Equipment_Drop_Rate = len >= 0 ? new float[len] : null;
        for (int i = 0; i < len; i++) v.Equipment_Drop_Rate[i] = r.ReadSingle();
        // The read type must match the written field type; reading this double as a float would
        // leave four bytes unread and shift everything after it.
        v.Unlock_Battle_Score = r.ReadDouble();
        len = ReadArrayLength(r);
        v.BattleCalculator_Step_Enemy_Count = len >= 0 ? new int[len] : null;
        for (int i = 0; i < len; i++) v.BattleCalculator_Step_Enemy_Count[i] = r.ReadInt32();
        len = ReadArrayLength(r);
        v.BattleCalculator_Step_Time = len >= 0 ? new int[len] : null;
        for (int i = 0; i < len; i++) v.BattleCalculator_Step_Time[i] = r.ReadInt32();
        len = ReadArrayLength(r);
        v.BattleCalculator_Reward_type = len >= 0 ? new Chart.CostType[len] : null;
        for (int i = 0; i < len; i++) v.BattleCalculator_Reward_type[i] = (Chart.CostType)r.ReadInt32();
        len = ReadArrayLength(r);
        v.BattleCalculator_Reward_Value = len >= 0 ? new double[len] : null;
        for (int i = 0; i < len; i++) v.BattleCalculator_Reward_Value[i] = r.ReadDouble();
        len = ReadArrayLength(r);
        v.Offline_Reward_Type = len >= 0 ? new Chart.CostType[len] : null;
        for (int i = 0; i < len; i++) v.Offline_Reward_Type[i] = (Chart.CostType)r.ReadInt32();
        len = ReadArrayLength(r);
        v.Offline_Reward_Value = len >= 0 ? new double[len] : null;
        for (int i = 0; i < len; i++) v.Offline_Reward_Value[i] = r.ReadDouble();
        len = ReadArrayLength(r);
        v.EventReward_Type = len >= 0 ? new Chart.CostType[len] : null;
        for (int i = 0; i < len; i++) v.EventReward_Type[i] = (Chart.CostType)r.ReadInt32();
        v.EventReward_Percent = r.ReadSingle();
        len = ReadArrayLength(r);
        v.EventReward_Percent_Rate = len >= 0 ? new float[len] : null;
        for (int i = 0; i < len; i++) v.EventReward_Percent_Rate[i] = r.ReadSingle();
        v.Reward_Treasure_Count = r.ReadInt32();
        len = ReadArrayLength(r);
        v.Reward_Treasure_Id = len >= 0 ? new int[len] : null;
        for (int i = 0; i < len; i++) v.Reward_Treasure_Id[i] = r.ReadInt32();
        len = ReadArrayLength(r);
        v.Reward_Treasure_Percent = len >= 0 ? new float[len] : null;
        for (int i = 0; i < len; i++) v.Reward_Treasure_Percent[i] = r.ReadSingle();
        v.Defense_Hp = r.ReadDouble();
        len = ReadArrayLength(r);
        // These casts restore Chart.Stat, the same type the writer cast to int for this array.
        v.Reward_Possesion_Type = len >= 0 ? new Chart.Stat[len] : null;
        for (int i = 0; i < len; i++) v.Reward_Possesion_Type[i] = (Chart.Stat)r.ReadInt32();
        len = ReadArrayLength(r);
        v.Reward_Possesion_Value = len >= 0 ? new double[len] : null;
        for (int i = 0; i < len; i++) v.Reward_Possesion_Value[i] = r.ReadDouble();
        v.Unlock_Stat_Slot = r.ReadInt32();
        v.Damage_Sum_Value = r.ReadDouble();
        v.Recommend_Battle_Score = r.ReadDouble();
        len = ReadArrayLength(r);
        v.PC_Location = len >= 0 ? new float[len] : null;
        for (int i = 0; i < len; i++) v.PC_Location[i] = r.ReadSingle();
        // The row is returned only after its last field is read, so a truncated stream throws
        // before any partially filled row escapes.
        return v;
    }

    // ── EquipmentStageTable ─────────────────────────────────
    private static void Write_Chart_EquipmentStageTable(System.IO.BinaryWriter w, Chart.EquipmentStageTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null)
                    Write_Chart_EquipmentStageInfo(w, v.rows[i]);
            }
    }
    private static Chart.EquipmentStageTable Read_Chart_EquipmentStageTable(System.IO.BinaryReader r)
    {
        var t = new Chart.EquipmentStageTable();
        int len = ReadArrayLength(r);
        t.rows = len >= 0 ? new Chart.EquipmentStageInfo[len] : null;
        for (int i = 0; i < len; i++)
        {
            bool hasVal = r.ReadBoolean();
            t.rows[i] = hasVal ? Read_Chart_EquipmentStageInfo(r) : null;
        }
        return t;
    }

    // ── EventAttendanceInfo ─────────────────────────────────
    private static void Write_Chart_EventAttendanceInfo(System.IO.BinaryWriter w, Chart.EventAttendanceInfo v)
    {
        // Three ids and Date are written as ints, 16 bytes in all, ahead of the reward arrays;
        // Date is read back with ReadInt32, so it is stored as a plain number.
        w.Write(v.Event_Id);
        w.Write(v.EventAttendance_Id);
        w.Write(v.EventAttendanceTable_Id);
        w.Write(v.Date);
        // Regular and ad rewards each use a type array and a value array with separate lengths; a
        // type array of 2 and a value array of 3 are stored and restored as they are.
        WriteArrayLength(w, v.Reward_Type);
        if (v.Reward_Type != null) for (int i = 0; i < v.Reward_Type.Length; i++) w.Write((int)v.Reward_Type[i]);
        WriteArrayLength(w, v.Reward_Value);
        if (v.Reward_Value != null) for (int i = 0; i < v.Reward_Value.Length; i++) w.Write(v.Reward_Value[i]);
        WriteArrayLength(w, v.Reward_Ads_Type);
        if (v.Reward_Ads_Type != null) for (int i = 0; i < v.Reward_Ads_Type.Length; i++) w.Write((int)v.Reward_Ads_Type[i]);
        WriteArrayLength(w, v.Reward_Ads_Value);
        if (v.Reward_Ads_Value != null) for (int i = 0; i < v.Reward_Ads_Value.Length; i++) w.Write(v.Reward_Ads_Value[i]);
        // The description string closes the row, after all four arrays.
        WriteString(w, v.EventAttendance_Desc);
    }
    private static Chart.EventAttendanceInfo Read_Chart_EventAttendanceInfo(System.IO.BinaryReader r)
    {
        var v = new Chart.EventAttendanceInfo();
        v.Event_Id = r.ReadInt32();
        v.EventAttendance_Id = r.ReadInt32();
        v.EventAttendanceTable_Id = r.ReadInt32();
        v.Date = r.ReadInt32();
        // Only the first array declares len; the later arrays reuse it, each reading a new length
        // right before its elements.
        int len = ReadArrayLength(r);
        v.Reward_Type = len >= 0 ? new Chart.CostType[len] : null;
        for (int i = 0; i < len; i++) v.Reward_Type[i] = (Chart.CostType)r.ReadInt32();
        len = ReadArrayLength(r);
        v.Reward_Value = len >= 0 ? new double[len] : null;
        for (int i = 0; i < len; i++) v.Reward_Value[i] = r.ReadDouble();
        len = ReadArrayLength(r);
        v.Reward_Ads_Type = len >= 0 ? new Chart.CostType[len] : null;
        for (int i = 0; i < len; i++) v.Reward_Ads_Type[i] = (Chart.CostType)r.ReadInt32();
        len = ReadArrayLength(r);
        v.Reward_Ads_Value = len >= 0 ? new double[len] : null;
        for (int i = 0; i < len; i++) v.Reward_Ads_Value[i] = r.ReadDouble();
        v.EventAttendance_Desc = ReadString(r);
        return v;
    }

    // ── EventAttendanceTable ────────────────────────────────
    private static void Write_Chart_EventAttendanceTable(System.IO.BinaryWriter w, Chart.EventAttendanceTable v)
    {
        // Same layout as the other tables: a length, then a presence flag before each row.
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null)
                    Write_Chart_EventAttendanceInfo(w, v.rows[i]);
            }
    }
    private static Chart.EventAttendanceTable Read_Chart_EventAttendanceTable(System.IO.BinaryReader r)
    {
        var t = new Chart.EventAttendanceTable();
        int len = ReadArrayLength(r);
        t.rows = len >= 0 ? new Chart.EventAttendanceInfo[len] : null;
        for (int i = 0; i < len; i++)
        {
            bool hasVal = r.ReadBoolean();
            t.rows[i] = hasVal ? Read_Chart_EventAttendanceInfo(r) : null;
        }
        return t;
    }

    // ── EventInfoInfo ───────────────────────────────────────
    private static void Write_Chart_EventInfoInfo(System.IO.BinaryWriter w, Chart.EventInfoInfo v)
    {
        // Event_Id, EventInfoTable_Id and Category are ints; Type follows as an EventType enum
        // cast to int, so the first four fields take 16 bytes.
        w.Write(v.Event_Id);
        w.Write(v.EventInfoTable_Id);
        w.Write(v.Category);
        w.Write((int)v.Type);
        WriteString(w, v.Popup_Type);
        // Reset_Type is read with ReadBoolean, so this one-byte bool sits between the Popup_Type
        // string and the two date strings.
        w.Write(v.Reset_Type);
        // Start and end dates travel as strings through WriteString; this codec does not parse
        // them.
        WriteString(w, v.Event_Start_Date);
        WriteString(w, v.Event_End_Date);
        w.Write(v.ShopTable_Id);
    }
    private static Chart.EventInfoInfo Read_Chart_EventInfoInfo(System.IO.BinaryReader r)
    {
        // The initializer reads in written order; ShopTable_Id is the last value and an int.
        return new Chart.EventInfoInfo
        {
            Event_Id = r.ReadInt32(),
            EventInfoTable_Id = r.ReadInt32(),
            Category = r.ReadInt32(),
            Type = (Chart.EventType)r.ReadInt32(),
            Popup_Type = ReadString(r),
            Reset_Type = r.ReadBoolean(),
            Event_Start_Date = ReadString(r),
            Event_End_Date = ReadString(r),
            ShopTable_Id = r.ReadInt32(),
        };
    }

    // ── EventInfoTable ──────────────────────────────────────
    private static void Write_Chart_EventInfoTable(System.IO.BinaryWriter w, Chart.EventInfoTable v)
    {
        // Each present row here is four ints, a bool, three strings and a trailing int.
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null)
                    Write_Chart_EventInfoInfo(w, v.rows[i]);
            }
    }
    private static Chart.EventInfoTable Read_Chart_EventInfoTable(System.IO.BinaryReader r)
    {
        var t = new Chart.EventInfoTable();
        int len = ReadArrayLength(r);
        t.rows = len >= 0 ? new Chart.EventInfoInfo[len] : null;
        for (int i = 0; i < len; i++)
        {
            bool hasVal = r.ReadBoolean();
            t.rows[i] = hasVal ? Read_Chart_EventInfoInfo(r) : null;
        }
        return t;
    }

    // ── EventMinigameInfo ───────────────────────────────────
    private static void Write_Chart_EventMinigameInfo(System.IO.BinaryWriter w, Chart.EventMinigameInfo v)
    {
        // Every field of a minigame row is fixed size: six 4-byte ints, counting the three enums,
        // plus one 8-byte double, so each row body is exactly 32 bytes.
        w.Write(v.Event_Id);
        w.Write(v.EventMinigameTable_ID);
        w.Write((int)v.Slot_Type);
        w.Write((int)v.Move_Direc);
        w.Write(v.Move_Value);
        w.Write((int)v.Reward_Type);
        w.Write(v.Reward_Value);
    }
    private static Chart.EventMinigameInfo Read_Chart_EventMinigameInfo(System.IO.BinaryReader r)
    {
        // Slot_Type, Move_Direc and Reward_Type are restored by casting Int32 values, so any int
        // written earlier comes back even if the enum does not define it.
        return new Chart.EventMinigameInfo
        {
            Event_Id = r.ReadInt32(),
            EventMinigameTable_ID = r.ReadInt32(),
            Slot_Type = (Chart.EventMinigameSlotType)r.ReadInt32(),
            Move_Direc = (Chart.EventMinigameDirection)r.ReadInt32(),
            Move_Value = r.ReadInt32(),
            Reward_Type = (Chart.CostType)r.ReadInt32(),
            Reward_Value = r.ReadDouble(),
        };
    }

    // ── EventMinigameTable ──────────────────────────────────
    private static void Write_Chart_EventMinigameTable(System.IO.BinaryWriter w, Chart.EventMinigameTable v)
    {
        // With no strings, a present minigame row costs one flag byte plus 32 bytes, so ten
        // non-null rows add 330 bytes after the length.
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null)
                    Write_Chart_EventMinigameInfo(w, v.rows[i]);
            }
    }
    private static Chart.EventMinigameTable Read_Chart_EventMinigameTable(System.IO.BinaryReader r)
    {
        var t = new Chart.EventMinigameTable();
        int len = ReadArrayLength(r);
        t.rows = len >= 0 ? new Chart.EventMinigameInfo[len] : null;
        for (int i = 0; i < len; i++)
        {
            bool hasVal = r.ReadBoolean();
            t.rows[i] = hasVal ? Read_Chart_EventMinigameInfo(r) : null;
        }
        return t;
    }

    // ── EventMissionInfo ────────────────────────────────────
    private static void Write_Chart_EventMissionInfo(System.IO.BinaryWriter w, Chart.EventMissionInfo v)
    {
        // Three int ids come first, then Category and EventMission_Type as enum ints, so a mission
        // row starts with 20 fixed bytes before the Name string.
        w.Write(v.EventMissionTable_Id);
        w.Write(v.EventMission_Id);
        w.Write(v.Event_Id);
        w.Write((int)v.Category);
        w.Write((int)v.EventMission_Type);
        WriteString(w, v.Name);
        // Mission_Type, Mission_Id and Mission_Value are ints; Count_Check follows as a one-byte
        // bool read with ReadBoolean.
        w.Write((int)v.Mission_Type);
        w.Write(v.Mission_Id);
        w.Write(v.Mission_Value);
        w.Write(v.Count_Check);
        WriteArrayLength(w, v.Reward_Type);
        if (v.Reward_Type != null) for (int i = 0; i < v.Reward_Type.Length; i++) w.Write((int)v.Reward_Type[i]);
        WriteArrayLength(w, v.Reward_Value);
        if (v.Reward_Value != null) for (int i = 0; i < v.Reward_Value.Length; i++) w.Write(v.Reward_Value[i]);
        // Mission_Desc is written before Sort_Index, so the row ends with a string followed by one
        // int.
        WriteString(w, v.Mission_Desc);
        w.Write(v.Sort_Index);
    }
    private static Chart.EventMissionInfo Read_Chart_EventMissionInfo(System.IO.BinaryReader r)
    {
        // Fills the row in the writer's order; Category becomes MissionCategory, and
        // EventMission_Type and Mission_Type become their own enum types.
        var v = new Chart.EventMissionInfo();
        v.EventMissionTable_Id = r.ReadInt32();
        v.EventMission_Id = r.ReadInt32();
        v.Event_Id = r.ReadInt32();
        v.Category = (Chart.MissionCategory)r.ReadInt32();
        v.EventMission_Type = (Chart.EventMissionType)r.ReadInt32();
        v.Name = ReadString(r);
        v.Mission_Type = (Chart.MissionType)r.ReadInt32();
        v.Mission_Id = r.ReadInt32();
        v.Mission_Value = r.ReadInt32();
        v.Count_Check = r.ReadBoolean();
        // The reward type and value arrays each have their own length, exactly as in the
        // attendance rows.
        int len = ReadArrayLength(r);
        v.Reward_Type = len >= 0 ? new Chart.CostType[len] : null;
        for (int i = 0; i < len; i++) v.Reward_Type[i] = (Chart.CostType)r.ReadInt32();
        len = ReadArrayLength(r);
        v.Reward_Value = len >= 0 ? new double[len] : null;
        for (int i = 0; i < len; i++) v.Reward_Value[i] = r.ReadDouble();
        v.Mission_Desc = ReadString(r);
        v.Sort_Index = r.ReadInt32();
        return v;
    }

    // ── EventMissionTable ───────────────────────────────────
    private static void Write_Chart_EventMissionTable(System.IO.BinaryWriter w, Chart.EventMissionTable v)
    {
        // A null mission row is kept as a single false byte and read back as null at the same
        // index.
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null)
                    Write_Chart_EventMissionInfo(w, v.rows[i]);
            }
    }
    private static Chart.EventMissionTable Read_Chart_EventMissionTable(System.IO.BinaryReader r)
    {
        var t = new Chart.EventMissionTable();
        int len = ReadArrayLength(r);
        t.rows = len >= 0 ? new Chart.EventMissionInfo[len] : null;
        for (int i = 0; i < len; i++)
        {
            bool hasVal = r.ReadBoolean();
            t.rows[i] = hasVal ? Read_Chart_EventMissionInfo(r) : null;
        }
        return t;
    }

    // ── EventPurchaseInfo ───────────────────────────────────
    private static void Write_Chart_EventPurchaseInfo(System.IO.BinaryWriter w, Chart.EventPurchaseInfo v)
    {
        // Event purchase rows start with three ids, then three strings through WriteString;
        // Product_Popup_Type uses the Write overload for its field type.
        w.Write(v.Event_Id);
        w.Write(v.EventShopList_Id);
        w.Write(v.EventshopListTable_Id);
        WriteString(w, v.Product_Text);
        WriteString(w, v.Purchase_Type);
        WriteString(w, v.Price_Type);
        w.Write(v.Product_Popup_Type);
        // Product_Popup_Link is a length from WriteArrayLength followed by each element, written
        // with the overload for its element type; a reader has to use the matching Read method per
        // element.
        WriteArrayLength(w, v.Product_Popup_Link);
        if (v.Product_Popup_Link != null) for (int i = 0; i < v.Product_Popup_Link.Length; i++) w.Write(v.Product_Popup_Link[i]);
        // View_Product, Product_Unlock and Sort_Index close the row; their byte sizes depend on
        // their field types, and reading them back has to keep this order.
        w.Write(v.View_Product);
        w.Write(v.Product_Unlock);
        w.Write(v.Sort_Index);
    }
}
