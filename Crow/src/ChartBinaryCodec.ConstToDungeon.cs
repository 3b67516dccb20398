/*
 * Converts a set of chart data tables to and from a binary stream, with a writer and a reader for
 * each row type and each table type. A table writer emits the length of its rows array and then,
 * for each slot, a presence flag followed by that row's fields. The matching table reader mirrors
 * this: it allocates the array and calls the row reader only for flagged slots. Row writers and
 * readers must visit fields in exactly the same order and at the same widths, because the stream
 * carries no field names or tags. Array fields go through the shared length helpers, and enums are
 * stored as their int32 values.
 */
using System.IO;
using UnityEngine;

public static partial class ChartBinaryCodec
{
    /// <summary>
    /// Reads one constant row: an int32 id, a string through the shared string helper, then an
    /// 8-byte double. Object initializer assignments run in textual order, so moving a member here
    /// changes which bytes land in which field.
    /// </summary>
    private static Chart.ConstInfo Read_Chart_ConstInfo(BinaryReader r)
    {
        return new Chart.ConstInfo
        {
            ConstTable_Id = r.ReadInt32(),
            Const_Name = ReadString(r),
            Value = r.ReadDouble(),
        };
    }

    /// <summary>
    /// Writes the rows array as its length via WriteArrayLength, then one flag per slot and the row
    /// body only for non-null slots. Example: rows [A, null] become length 2, true, A's fields,
    /// false. A null slot costs just its one-byte flag.
    /// </summary>
    private static void Write_Chart_ConstTable(BinaryWriter w, Chart.ConstTable v)
    {
        WriteArrayLength(w, v.rows);
        // The guard keeps a null rows array from being dereferenced. For that case the length
        // written above is all the reader receives, and Read_Chart_ConstTable turns any negative
        // length into a null array.
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                // The flag must come before the body because the reader uses it to decide whether
                // to call the row reader. Writing it after the body would shift every byte that
                // follows.
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null) Write_Chart_ConstInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// Rebuilds a table from bytes produced by Write_Chart_ConstTable. A negative length yields
    /// rows = null, and because i &lt; len is false for any negative len, the loop never indexes
    /// the null array. A length of 0 yields an empty, non-null array. Each slot reads its flag and
    /// then either parses a row or stores null, so null gaps come back at the same indices.
    /// </summary>
    private static Chart.ConstTable Read_Chart_ConstTable(BinaryReader r)
    {
        var v = new Chart.ConstTable();
        int len = ReadArrayLength(r);
        v.rows = len < 0 ? null : new Chart.ConstInfo[len];
        for (int i = 0; i < len; i++)
        {
            // If the stream ends early, BinaryReader throws EndOfStreamException here or in the
            // row reader, and no partly filled table is returned.
            bool _has_i = r.ReadBoolean();
            v.rows[i] = _has_i ? Read_Chart_ConstInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes a lock row as id, Open_Type, Open_Value, Category and Sub_Category, then three flags,
    /// the description string, and two more flags. This order must match
    /// Read_Chart_ContentsLockInfo field for field, because the stream has no tags to realign on.
    /// </summary>
    private static void Write_Chart_ContentsLockInfo(BinaryWriter w, Chart.ContentsLockInfo v)
    {
        w.Write(v.ContentsLockTable_ID);
        // The enum casts select BinaryWriter's int overload, so each enum takes 4 bytes. This
        // matches ReadInt32 followed by the cast in the reader.
        w.Write((int)v.Open_Type);
        w.Write(v.Open_Value);
        w.Write((int)v.Category);
        w.Write((int)v.Sub_Category);
        w.Write(v.Lock_Show);
        w.Write(v.Lock_Type);
        w.Write(v.Default);
        WriteString(w, v.ContentsLockTable_Desc);
        w.Write(v.Dungeon_Lock);
        w.Write(v.Unlock_Popup);
    }

    /// <summary>
    /// The reader takes five int32 values, three booleans, a string and two booleans, in the
    /// writer's order. The enum casts accept any int32 without checking that it names a defined
    /// member, so an unexpected value is kept as its raw number instead of causing an exception.
    /// </summary>
    private static Chart.ContentsLockInfo Read_Chart_ContentsLockInfo(BinaryReader r)
    {
        return new Chart.ContentsLockInfo
        {
            ContentsLockTable_ID = r.ReadInt32(),
            Open_Type = (Chart.ContentsLockType)r.ReadInt32(),
            Open_Value = r.ReadInt32(),
            Category = (Chart.ContentsCategory)r.ReadInt32(),
            Sub_Category = (Chart.ContentsSubCategory)r.ReadInt32(),
            Lock_Show = r.ReadBoolean(),
            Lock_Type = r.ReadBoolean(),
            Default = r.ReadBoolean(),
            ContentsLockTable_Desc = ReadString(r),
            Dungeon_Lock = r.ReadBoolean(),
            Unlock_Popup = r.ReadBoolean(),
        };
    }

    /// <summary>
    /// Uses the same table layout as the const table: the array length, then a presence flag for
    /// each slot, and the lock row only where the flag is true.
    /// </summary>
    private static void Write_Chart_ContentsLockTable(BinaryWriter w, Chart.ContentsLockTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null) Write_Chart_ContentsLockInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// A negative stored length gives a null rows array with no iterations. Otherwise each slot is
    /// filled from its flag, leaving null where the writer saw null.
    /// </summary>
    private static Chart.ContentsLockTable Read_Chart_ContentsLockTable(BinaryReader r)
    {
        var v = new Chart.ContentsLockTable();
        int len = ReadArrayLength(r);
        v.rows = len < 0 ? null : new Chart.ContentsLockInfo[len];
        for (int i = 0; i < len; i++)
        {
            bool _has_i = r.ReadBoolean();
            v.rows[i] = _has_i ? Read_Chart_ContentsLockInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes a core row in this order: id, two strings, six grade and level scalars, the five
    /// possession-skill arrays, the five equip-skill scalars, the two limit-skill arrays, the set
    /// group id, and the two set-skill arrays. Each array is its length followed by its elements,
    /// and the elements are skipped when the array is null. The reader therefore depends only on
    /// the length to know how many elements follow. Parallel arrays such as Possesion_Skill and
    /// Possesion_Skill_Value are written independently, so nothing here makes their lengths match.
    /// </summary>
    private static void Write_Chart_CoreInfo(BinaryWriter w, Chart.CoreInfo v)
    {
        w.Write(v.CoreTable_Id);
        WriteString(w, v.Core_Desc);
        WriteString(w, v.Core_Resource);
        w.Write(v.Grade);
        w.Write(v.Tier);
        w.Write(v.Limit);
        w.Write(v.Max_Level);
        w.Write(v.Level_Up_Price);
        // The reader takes this value with ReadSingle, so the two sides stay aligned only while
        // what is written here is a 4-byte float.
        w.Write(v.Level_Up_Price_Rate);
        // Example: a Possesion_Skill array of three stats becomes the length from WriteArrayLength
        // followed by three int32 values, 12 bytes, each produced by the (int) cast.
        WriteArrayLength(w, v.Possesion_Skill);
        if (v.Possesion_Skill != null)
            for (int i = 0; i < v.Possesion_Skill.Length; i++)
                w.Write((int)v.Possesion_Skill[i]);
        WriteArrayLength(w, v.Possesion_Skill_Value);
        if (v.Possesion_Skill_Value != null)
            for (int i = 0; i < v.Possesion_Skill_Value.Length; i++)
                w.Write(v.Possesion_Skill_Value[i]);
        WriteArrayLength(w, v.Possesion_Skill_Rate_Type);
        if (v.Possesion_Skill_Rate_Type != null)
            for (int i = 0; i < v.Possesion_Skill_Rate_Type.Length; i++)
                w.Write((int)v.Possesion_Skill_Rate_Type[i]);
        WriteArrayLength(w, v.Possesion_Skill_Rate_Value);
        if (v.Possesion_Skill_Rate_Value != null)
            for (int i = 0; i < v.Possesion_Skill_Rate_Value.Length; i++)
                w.Write(v.Possesion_Skill_Rate_Value[i]);
        WriteArrayLength(w, v.Possesion_Skill_Max_Level);
        if (v.Possesion_Skill_Max_Level != null)
            for (int i = 0; i < v.Possesion_Skill_Max_Level.Length; i++)
                w.Write(v.Possesion_Skill_Max_Level[i]);
        // The equip-skill fields are single values, not arrays, so no length prefix comes before
        // them. They sit between the possession arrays and the limit-skill arrays.
        w.Write((int)v.Equip_Skill);
        w.Write(v.Equip_Skill_Value);
        w.Write((int)v.Equip_Skill_Rate_Type);
        w.Write(v.Equip_Skill_Rate_Value);
        w.Write(v.Equip_Skill_Max_Level);
        WriteArrayLength(w, v.Limit_Skill);
        if (v.Limit_Skill != null)
            for (int i = 0; i < v.Limit_Skill.Length; i++)
                w.Write((int)v.Limit_Skill[i]);
        WriteArrayLength(w, v.Limit_Skill_Value);
        if (v.Limit_Skill_Value != null)
            for (int i = 0; i < v.Limit_Skill_Value.Length; i++)
                w.Write(v.Limit_Skill_Value[i]);
        // Set_Group_Id is a plain scalar placed between the limit-skill arrays and the set-skill
        // arrays. The reader takes it as an int32 at exactly this point.
        w.Write(v.Set_Group_Id);
        WriteArrayLength(w, v.Set_Skill);
        if (v.Set_Skill != null)
            for (int i = 0; i < v.Set_Skill.Length; i++)
                w.Write((int)v.Set_Skill[i]);
        WriteArrayLength(w, v.Set_Skill_Value);
        if (v.Set_Skill_Value != null)
            for (int i = 0; i < v.Set_Skill_Value.Length; i++)
                w.Write(v.Set_Skill_Value[i]);
    }

    /// <summary>
    /// Reads a core row in the exact order Write_Chart_CoreInfo wrote it. The body is split into
    /// brace blocks so each array can declare its own local len, and any scalars that precede an
    /// array are read in the same block as that array. For each array, a negative length gives null
    /// and skips the loop, zero gives an empty array, and any other length reads exactly that many
    /// elements.
    /// </summary>
    private static Chart.CoreInfo Read_Chart_CoreInfo(BinaryReader r)
    {
        var v = new Chart.CoreInfo();
        {
            v.CoreTable_Id = r.ReadInt32();
            v.Core_Desc = ReadString(r);
            v.Core_Resource = ReadString(r);
            v.Grade = r.ReadInt32();
            v.Tier = r.ReadInt32();
            v.Limit = r.ReadInt32();
            v.Max_Level = r.ReadInt32();
            v.Level_Up_Price = r.ReadInt32();
            v.Level_Up_Price_Rate = r.ReadSingle();
            int len = ReadArrayLength(r);
            // Example: a stored length of 3 allocates Stat[3] and reads three int32 values, 12
            // bytes, each cast to Stat without range checking.
            v.Possesion_Skill = len < 0 ? null : new Chart.Stat[len];
            for (int i = 0; i < len; i++) v.Possesion_Skill[i] = (Chart.Stat)r.ReadInt32();
        }
        {
            int len = ReadArrayLength(r);
            // The possession values are 8-byte doubles, while the rate values two blocks below are
            // 4-byte floats. Changing either element width misaligns every field that follows in
            // this row and in all later rows.
            v.Possesion_Skill_Value = len < 0 ? null : new double[len];
            for (int i = 0; i < len; i++) v.Possesion_Skill_Value[i] = r.ReadDouble();
        }
        {
            int len = ReadArrayLength(r);
            v.Possesion_Skill_Rate_Type = len < 0 ? null : new Chart.CalculateType[len];
            for (int i = 0; i < len; i++) v.Possesion_Skill_Rate_Type[i] = (Chart.CalculateType)r.ReadInt32();
        }
        {
            int len = ReadArrayLength(r);
            v.Possesion_Skill_Rate_Value = len < 0 ? null : new float[len];
            for (int i = 0; i < len; i++) v.Possesion_Skill_Rate_Value[i] = r.ReadSingle();
        }
        {
            int len = ReadArrayLength(r);
            v.Possesion_Skill_Max_Level = len < 0 ? null : new int[len];
            for (int i = 0; i < len; i++) v.Possesion_Skill_Max_Level[i] = r.ReadInt32();
        }
        {
            // These five scalars are read before the limit-skill length, matching where the writer
            // placed them between the possession and limit arrays.
            v.Equip_Skill = (Chart.Stat)r.ReadInt32();
            v.Equip_Skill_Value = r.ReadDouble();
            v.Equip_Skill_Rate_Type = (Chart.CalculateType)r.ReadInt32();
            v.Equip_Skill_Rate_Value = r.ReadSingle();
            v.Equip_Skill_Max_Level = r.ReadInt32();
            int len = ReadArrayLength(r);
            v.Limit_Skill = len < 0 ? null : new Chart.Stat[len];
            for (int i = 0; i < len; i++) v.Limit_Skill[i] = (Chart.Stat)r.ReadInt32();
        }
        {
            int len = ReadArrayLength(r);
            v.Limit_Skill_Value = len < 0 ? null : new double[len];
            for (int i = 0; i < len; i++) v.Limit_Skill_Value[i] = r.ReadDouble();
        }
        {
            // Set_Group_Id is an int32 read just before the set-skill length, as in the writer.
            v.Set_Group_Id = r.ReadInt32();
            int len = ReadArrayLength(r);
            v.Set_Skill = len < 0 ? null : new Chart.Stat[len];
            for (int i = 0; i < len; i++) v.Set_Skill[i] = (Chart.Stat)r.ReadInt32();
        }
        {
            int len = ReadArrayLength(r);
            // Set_Skill_Value elements are read as floats, unlike Limit_Skill_Value above, which
            // uses doubles.
            v.Set_Skill_Value = len < 0 ? null : new float[len];
            for (int i = 0; i < len; i++) v.Set_Skill_Value[i] = r.ReadSingle();
        }
        return v;
    }

    /// <summary>
    /// Applies the same flagged-slot layout to core rows. Each present row's size depends on its
    /// own array lengths, so rows cannot be located by offset and must be read in sequence.
    /// </summary>
    private static void Write_Chart_CoreTable(BinaryWriter w, Chart.CoreTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null) Write_Chart_CoreInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// Reads core rows one after another. Because row size varies with array lengths, a single
    /// misread field in one row corrupts every row after it.
    /// </summary>
    private static Chart.CoreTable Read_Chart_CoreTable(BinaryReader r)
    {
        var v = new Chart.CoreTable();
        int len = ReadArrayLength(r);
        v.rows = len < 0 ? null : new Chart.CoreInfo[len];
        for (int i = 0; i < len; i++)
        {
            bool _has_i = r.ReadBoolean();
            v.rows[i] = _has_i ? Read_Chart_CoreInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes a bonus row as two int32 scalars, id and point, followed by the two possession
    /// arrays, each as a length and its elements.
    /// </summary>
    private static void Write_Chart_CostumeBonusInfo(BinaryWriter w, Chart.CostumeBonusInfo v)
    {
        w.Write(v.CostumeBonusTable_Id);
        w.Write(v.Costume_Point);
        WriteArrayLength(w, v.Possesion_Skill);
        if (v.Possesion_Skill != null)
            for (int i = 0; i < v.Possesion_Skill.Length; i++)
                w.Write((int)v.Possesion_Skill[i]);
        WriteArrayLength(w, v.Possesion_Skill_Value);
        if (v.Possesion_Skill_Value != null)
            for (int i = 0; i < v.Possesion_Skill_Value.Length; i++)
                w.Write(v.Possesion_Skill_Value[i]);
    }

    /// <summary>
    /// Unlike core and costume rows, this row's Possesion_Skill_Value elements are read as 4-byte
    /// floats. This block cannot be replaced by the double-based block from the core reader.
    /// </summary>
    private static Chart.CostumeBonusInfo Read_Chart_CostumeBonusInfo(BinaryReader r)
    {
        var v = new Chart.CostumeBonusInfo();
        {
            v.CostumeBonusTable_Id = r.ReadInt32();
            v.Costume_Point = r.ReadInt32();
            int len = ReadArrayLength(r);
            v.Possesion_Skill = len < 0 ? null : new Chart.Stat[len];
            for (int i = 0; i < len; i++) v.Possesion_Skill[i] = (Chart.Stat)r.ReadInt32();
        }
        {
            int len = ReadArrayLength(r);
            v.Possesion_Skill_Value = len < 0 ? null : new float[len];
            for (int i = 0; i < len; i++) v.Possesion_Skill_Value[i] = r.ReadSingle();
        }
        return v;
    }

    /// <summary>
    /// Writes bonus rows with the usual length, then a flag for each slot, then the body where the
    /// flag is true.
    /// </summary>
    private static void Write_Chart_CostumeBonusTable(BinaryWriter w, Chart.CostumeBonusTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null) Write_Chart_CostumeBonusInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// A negative length leaves rows null, and flagged-out slots stay null at their original
    /// indices.
    /// </summary>
    private static Chart.CostumeBonusTable Read_Chart_CostumeBonusTable(BinaryReader r)
    {
        var v = new Chart.CostumeBonusTable();
        int len = ReadArrayLength(r);
        v.rows = len < 0 ? null : new Chart.CostumeBonusInfo[len];
        for (int i = 0; i < len; i++)
        {
            bool _has_i = r.ReadBoolean();
            v.rows[i] = _has_i ? Read_Chart_CostumeBonusInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes a combine row in this order: id, grade, the costume part as int32, the Grade_Percent
    /// array, the pay type as int32, Pay_Count, and the Pay_Percent array.
    /// </summary>
    private static void Write_Chart_CostumeCombineInfo(BinaryWriter w, Chart.CostumeCombineInfo v)
    {
        w.Write(v.CostumeCombineTable_Id);
        w.Write(v.Grade);
        w.Write((int)v.Costume_Type);
        WriteArrayLength(w, v.Grade_Percent);
        if (v.Grade_Percent != null)
            for (int i = 0; i < v.Grade_Percent.Length; i++)
                w.Write(v.Grade_Percent[i]);
        w.Write((int)v.Pay_Type);
        w.Write(v.Pay_Count);
        WriteArrayLength(w, v.Pay_Percent);
        if (v.Pay_Percent != null)
            for (int i = 0; i < v.Pay_Percent.Length; i++)
                w.Write(v.Pay_Percent[i]);
    }

    /// <summary>
    /// Pay_Type and Pay_Count are read in the second block, after Grade_Percent, because that is
    /// where the writer put them. Pay_Count is read as a double, while both percent arrays are read
    /// as floats.
    /// </summary>
    private static Chart.CostumeCombineInfo Read_Chart_CostumeCombineInfo(BinaryReader r)
    {
        var v = new Chart.CostumeCombineInfo();
        {
            v.CostumeCombineTable_Id = r.ReadInt32();
            v.Grade = r.ReadInt32();
            v.Costume_Type = (Chart.CostumeParts)r.ReadInt32();
            int len = ReadArrayLength(r);
            v.Grade_Percent = len < 0 ? null : new float[len];
            for (int i = 0; i < len; i++) v.Grade_Percent[i] = r.ReadSingle();
        }
        {
            v.Pay_Type = (Chart.CostType)r.ReadInt32();
            v.Pay_Count = r.ReadDouble();
            int len = ReadArrayLength(r);
            v.Pay_Percent = len < 0 ? null : new float[len];
            for (int i = 0; i < len; i++) v.Pay_Percent[i] = r.ReadSingle();
        }
        return v;
    }

    /// <summary>
    /// Writes combine rows with the shared table layout: the length, and then for each slot a flag
    /// and an optional body.
    /// </summary>
    private static void Write_Chart_CostumeCombineTable(BinaryWriter w, Chart.CostumeCombineTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null) Write_Chart_CostumeCombineInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// A negative length gives null rows. Otherwise the array is sized from the stream, and each
    /// slot is either parsed or left null according to its flag.
    /// </summary>
    private static Chart.CostumeCombineTable Read_Chart_CostumeCombineTable(BinaryReader r)
    {
        var v = new Chart.CostumeCombineTable();
        int len = ReadArrayLength(r);
        v.rows = len < 0 ? null : new Chart.CostumeCombineInfo[len];
        for (int i = 0; i < len; i++)
        {
            bool _has_i = r.ReadBoolean();
            v.rows[i] = _has_i ? Read_Chart_CostumeCombineInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes a costume row. After the costume-specific header (id, set id, part, three strings,
    /// point, sort index, open type and open value), the remaining fields from Grade onward follow
    /// the same order as Write_Chart_CoreInfo.
    /// </summary>
    private static void Write_Chart_CostumeInfo(BinaryWriter w, Chart.CostumeInfo v)
    {
        w.Write(v.CostumeTable_Id);
        w.Write(v.Set_Id);
        w.Write((int)v.Costume_Type);
        WriteString(w, v.Costume_Name);
        WriteString(w, v.Costume_Desc);
        WriteString(w, v.Costume_Resource);
        w.Write(v.Costume_Point);
        w.Write(v.Sort_Index);
        // Open_Type is read back as the same ContentsLockType enum used by lock rows and coupons,
        // stored as an int32.
        w.Write((int)v.Open_Type);
        w.Write(v.Open_Value);
        w.Write(v.Grade);
        w.Write(v.Tier);
        w.Write(v.Limit);
        w.Write(v.Max_Level);
        w.Write(v.Level_Up_Price);
        w.Write(v.Level_Up_Price_Rate);
        WriteArrayLength(w, v.Possesion_Skill);
        if (v.Possesion_Skill != null)
            for (int i = 0; i < v.Possesion_Skill.Length; i++)
                w.Write((int)v.Possesion_Skill[i]);
        WriteArrayLength(w, v.Possesion_Skill_Value);
        if (v.Possesion_Skill_Value != null)
            for (int i = 0; i < v.Possesion_Skill_Value.Length; i++)
                w.Write(v.Possesion_Skill_Value[i]);
        WriteArrayLength(w, v.Possesion_Skill_Rate_Type);
        if (v.Possesion_Skill_Rate_Type != null)
            for (int i = 0; i < v.Possesion_Skill_Rate_Type.Length; i++)
                w.Write((int)v.Possesion_Skill_Rate_Type[i]);
        WriteArrayLength(w, v.Possesion_Skill_Rate_Value);
        if (v.Possesion_Skill_Rate_Value != null)
            for (int i = 0; i < v.Possesion_Skill_Rate_Value.Length; i++)
                w.Write(v.Possesion_Skill_Rate_Value[i]);
        WriteArrayLength(w, v.Possesion_Skill_Max_Level);
        if (v.Possesion_Skill_Max_Level != null)
            for (int i = 0; i < v.Possesion_Skill_Max_Level.Length; i++)
                w.Write(v.Possesion_Skill_Max_Level[i]);
        w.Write((int)v.Equip_Skill);
        w.Write(v.Equip_Skill_Value);
        w.Write((int)v.Equip_Skill_Rate_Type);
        w.Write(v.Equip_Skill_Rate_Value);
        w.Write(v.Equip_Skill_Max_Level);
        WriteArrayLength(w, v.Limit_Skill);
        if (v.Limit_Skill != null)
            for (int i = 0; i < v.Limit_Skill.Length; i++)
                w.Write((int)v.Limit_Skill[i]);
        WriteArrayLength(w, v.Limit_Skill_Value);
        if (v.Limit_Skill_Value != null)
            for (int i = 0; i < v.Limit_Skill_Value.Length; i++)
                w.Write(v.Limit_Skill_Value[i]);
        w.Write(v.Set_Group_Id);
        WriteArrayLength(w, v.Set_Skill);
        if (v.Set_Skill != null)
            for (int i = 0; i < v.Set_Skill.Length; i++)
                w.Write((int)v.Set_Skill[i]);
        WriteArrayLength(w, v.Set_Skill_Value);
        if (v.Set_Skill_Value != null)
            for (int i = 0; i < v.Set_Skill_Value.Length; i++)
                w.Write(v.Set_Skill_Value[i]);
    }

    /// <summary>
    /// Mirrors Write_Chart_CostumeInfo. The tail from Grade onward repeats the core reader's
    /// sequence and element widths, but it is a separate copy, so a change to one reader is not
    /// picked up by the other.
    /// </summary>
    private static Chart.CostumeInfo Read_Chart_CostumeInfo(BinaryReader r)
    {
        var v = new Chart.CostumeInfo();
        {
            v.CostumeTable_Id = r.ReadInt32();
            v.Set_Id = r.ReadInt32();
            v.Costume_Type = (Chart.CostumeParts)r.ReadInt32();
            v.Costume_Name = ReadString(r);
            v.Costume_Desc = ReadString(r);
            v.Costume_Resource = ReadString(r);
            v.Costume_Point = r.ReadInt32();
            v.Sort_Index = r.ReadInt32();
            v.Open_Type = (Chart.ContentsLockType)r.ReadInt32();
            v.Open_Value = r.ReadInt32();
            v.Grade = r.ReadInt32();
            v.Tier = r.ReadInt32();
            v.Limit = r.ReadInt32();
            v.Max_Level = r.ReadInt32();
            v.Level_Up_Price = r.ReadInt32();
            // As in core rows, Level_Up_Price_Rate is a 4-byte single, while the possession values
            // that follow are doubles.
            v.Level_Up_Price_Rate = r.ReadSingle();
            int len = ReadArrayLength(r);
            v.Possesion_Skill = len < 0 ? null : new Chart.Stat[len];
            for (int i = 0; i < len; i++) v.Possesion_Skill[i] = (Chart.Stat)r.ReadInt32();
        }
        {
            int len = ReadArrayLength(r);
            v.Possesion_Skill_Value = len < 0 ? null : new double[len];
            for (int i = 0; i < len; i++) v.Possesion_Skill_Value[i] = r.ReadDouble();
        }
        {
            int len = ReadArrayLength(r);
            v.Possesion_Skill_Rate_Type = len < 0 ? null : new Chart.CalculateType[len];
            for (int i = 0; i < len; i++) v.Possesion_Skill_Rate_Type[i] = (Chart.CalculateType)r.ReadInt32();
        }
        {
            int len = ReadArrayLength(r);
            v.Possesion_Skill_Rate_Value = len < 0 ? null : new float[len];
            for (int i = 0; i < len; i++) v.Possesion_Skill_Rate_Value[i] = r.ReadSingle();
        }
        {
            int len = ReadArrayLength(r);
            v.Possesion_Skill_Max_Level = len < 0 ? null : new int[len];
            for (int i = 0; i < len; i++) v.Possesion_Skill_Max_Level[i] = r.ReadInt32();
        }
        {
            v.Equip_Skill = (Chart.Stat)r.ReadInt32();
            v.Equip_Skill_Value = r.ReadDouble();
            v.Equip_Skill_Rate_Type = (Chart.CalculateType)r.ReadInt32();
            v.Equip_Skill_Rate_Value = r.ReadSingle();
            v.Equip_Skill_Max_Level = r.ReadInt32();
            int len = ReadArrayLength(r);
            v.Limit_Skill = len < 0 ? null : new Chart.Stat[len];
            for (int i = 0; i < len; i++) v.Limit_Skill[i] = (Chart.Stat)r.ReadInt32();
        }
        {
            int len = ReadArrayLength(r);
            v.Limit_Skill_Value = len < 0 ? null : new double[len];
            for (int i = 0; i < len; i++) v.Limit_Skill_Value[i] = r.ReadDouble();
        }
        {
            v.Set_Group_Id = r.ReadInt32();
            int len = ReadArrayLength(r);
            v.Set_Skill = len < 0 ? null : new Chart.Stat[len];
            for (int i = 0; i < len; i++) v.Set_Skill[i] = (Chart.Stat)r.ReadInt32();
        }
        {
            int len = ReadArrayLength(r);
            v.Set_Skill_Value = len < 0 ? null : new float[len];
            for (int i = 0; i < len; i++) v.Set_Skill_Value[i] = r.ReadSingle();
        }
        return v;
    }

    /// <summary>
    /// Writes a set-effect row as id and set id, then three separately sized arrays: stat types as
    /// int32, skill ids, and values.
    /// </summary>
    private static void Write_Chart_CostumeSetEffectInfo(BinaryWriter w, Chart.CostumeSetEffectInfo v)
    {
        w.Write(v.CostumeSetTable_Id);
        w.Write(v.Set_Id);
        WriteArrayLength(w, v.Set_Skill_Type);
        if (v.Set_Skill_Type != null)
            for (int i = 0; i < v.Set_Skill_Type.Length; i++)
                w.Write((int)v.Set_Skill_Type[i]);
        WriteArrayLength(w, v.Set_Skill_Id);
        if (v.Set_Skill_Id != null)
            for (int i = 0; i < v.Set_Skill_Id.Length; i++)
                w.Write(v.Set_Skill_Id[i]);
        WriteArrayLength(w, v.Set_Skill_Value);
        if (v.Set_Skill_Value != null)
            for (int i = 0; i < v.Set_Skill_Value.Length; i++)
                w.Write(v.Set_Skill_Value[i]);
    }

    /// <summary>
    /// Here Set_Skill_Value holds doubles, unlike the float set-skill values in core and costume
    /// rows, and Set_Skill_Id is a plain int array. Each array has its own length, so a row with
    /// two stat types but one value is read back as is, without any check.
    /// </summary>
    private static Chart.CostumeSetEffectInfo Read_Chart_CostumeSetEffectInfo(BinaryReader r)
    {
        var v = new Chart.CostumeSetEffectInfo();
        {
            v.CostumeSetTable_Id = r.ReadInt32();
            v.Set_Id = r.ReadInt32();
            int len = ReadArrayLength(r);
            v.Set_Skill_Type = len < 0 ? null : new Chart.Stat[len];
            for (int i = 0; i < len; i++) v.Set_Skill_Type[i] = (Chart.Stat)r.ReadInt32();
        }
        {
            int len = ReadArrayLength(r);
            v.Set_Skill_Id = len < 0 ? null : new int[len];
            for (int i = 0; i < len; i++) v.Set_Skill_Id[i] = r.ReadInt32();
        }
        {
            int len = ReadArrayLength(r);
            v.Set_Skill_Value = len < 0 ? null : new double[len];
            for (int i = 0; i < len; i++) v.Set_Skill_Value[i] = r.ReadDouble();
        }
        return v;
    }

    /// <summary>
    /// Writes set-effect rows using the same length and per-slot flag layout as the other tables.
    /// </summary>
    private static void Write_Chart_CostumeSetEffectTable(BinaryWriter w, Chart.CostumeSetEffectTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null) Write_Chart_CostumeSetEffectInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// Rebuilds set-effect rows. Negative length gives null rows, zero gives an empty array, and
    /// flagged-out slots become null.
    /// </summary>
    private static Chart.CostumeSetEffectTable Read_Chart_CostumeSetEffectTable(BinaryReader r)
    {
        var v = new Chart.CostumeSetEffectTable();
        int len = ReadArrayLength(r);
        v.rows = len < 0 ? null : new Chart.CostumeSetEffectInfo[len];
        for (int i = 0; i < len; i++)
        {
            bool _has_i = r.ReadBoolean();
            v.rows[i] = _has_i ? Read_Chart_CostumeSetEffectInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes costume rows with the shared table layout. A present row's size varies with its
    /// string and array lengths.
    /// </summary>
    private static void Write_Chart_CostumeTable(BinaryWriter w, Chart.CostumeTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null) Write_Chart_CostumeInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// Reads costume rows in sequence. Each row must be consumed fully before the next slot's flag
    /// can be read.
    /// </summary>
    private static Chart.CostumeTable Read_Chart_CostumeTable(BinaryReader r)
    {
        var v = new Chart.CostumeTable();
        int len = ReadArrayLength(r);
        v.rows = len < 0 ? null : new Chart.CostumeInfo[len];
        for (int i = 0; i < len; i++)
        {
            bool _has_i = r.ReadBoolean();
            v.rows[i] = _has_i ? Read_Chart_CostumeInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes a coupon row in this order: id, text and key strings, the reward type and value
    /// arrays, three more strings, then open type and open value. The start and end dates are plain
    /// strings, so no date parsing happens during encoding or decoding.
    /// </summary>
    private static void Write_Chart_CouponInfo(BinaryWriter w, Chart.CouponInfo v)
    {
        w.Write(v.Coupon_Id);
        WriteString(w, v.Coupon_Text);
        WriteString(w, v.Coupon_Key);
        // Reward_Type and Reward_Value are written as independent arrays. Pairing the two by index
        // is not enforced here.
        WriteArrayLength(w, v.Reward_Type);
        if (v.Reward_Type != null)
            for (int i = 0; i < v.Reward_Type.Length; i++)
                w.Write((int)v.Reward_Type[i]);
        WriteArrayLength(w, v.Reward_Value);
        if (v.Reward_Value != null)
            for (int i = 0; i < v.Reward_Value.Length; i++)
                w.Write(v.Reward_Value[i]);
        WriteString(w, v.Coupon_Start_Date);
        WriteString(w, v.Coupon_End_Date);
        WriteString(w, v.iOS_Coupon_Desc);
        w.Write((int)v.Open_Type);
        w.Write(v.Open_Value);
    }

    /// <summary>
    /// Reward types are read as the CostType enum, the same enum used for Pay_Type in combine rows,
    /// and reward values as doubles. The last block reads the three strings before the two int32
    /// open fields, matching the writer.
    /// </summary>
    private static Chart.CouponInfo Read_Chart_CouponInfo(BinaryReader r)
    {
        var v = new Chart.CouponInfo();
        {
            v.Coupon_Id = r.ReadInt32();
            v.Coupon_Text = ReadString(r);
            v.Coupon_Key = ReadString(r);
            int len = ReadArrayLength(r);
            v.Reward_Type = len < 0 ? null : new Chart.CostType[len];
            for (int i = 0; i < len; i++) v.Reward_Type[i] = (Chart.CostType)r.ReadInt32();
        }
        {
            int len = ReadArrayLength(r);
            v.Reward_Value = len < 0 ? null : new double[len];
            for (int i = 0; i < len; i++) v.Reward_Value[i] = r.ReadDouble();
        }
        {
            v.Coupon_Start_Date = ReadString(r);
            v.Coupon_End_Date = ReadString(r);
            v.iOS_Coupon_Desc = ReadString(r);
            v.Open_Type = (Chart.ContentsLockType)r.ReadInt32();
            v.Open_Value = r.ReadInt32();
        }
        return v;
    }

    /// <summary>
    /// Writes coupon rows as the length, then a flag for each slot and the coupon body where
    /// present.
    /// </summary>
    private static void Write_Chart_CouponTable(BinaryWriter w, Chart.CouponTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null) Write_Chart_CouponInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// A negative length gives null rows. Otherwise each slot holds a parsed coupon or null,
    /// according to its flag.
    /// </summary>
    private static Chart.CouponTable Read_Chart_CouponTable(BinaryReader r)
    {
        var v = new Chart.CouponTable();
        int len = ReadArrayLength(r);
        v.rows = len < 0 ? null : new Chart.CouponInfo[len];
        for (int i = 0; i < len; i++)
        {
            bool _has_i = r.ReadBoolean();
            v.rows[i] = _has_i ? Read_Chart_CouponInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes a dungeon row: id, then category and Reference_Data as int32, then strings and ints
    /// interleaved. Unlock_Level sits between Dungeon_Img and Category_Name, and Sort_Index sits
    /// before Dungeon_Target, and the reader depends on that exact placement.
    /// </summary>
    private static void Write_Chart_DungeonInfo(BinaryWriter w, Chart.DungeonInfo v)
    {
        w.Write(v.DungeonTable_Id);
        w.Write((int)v.Category);
        w.Write((int)v.Reference_Data);
        WriteString(w, v.Dungeon_Img);
        w.Write(v.Unlock_Level);
        WriteString(w, v.Category_Name);
        WriteString(w, v.Dungeon_Name);
        WriteString(w, v.Dungeon_Desc);
        WriteString(w, v.Unlock_Desc);
        w.Write(v.Sort_Index);
        WriteString(w, v.Dungeon_Target);
    }

    /// <summary>
    /// Reference_Data is cast to BattleManager.Type, an enum outside Chart, so the stored int32
    /// must stay in step with that enum's numbering. Initializer assignments run top to bottom,
    /// which keeps each read aligned with the writer's order.
    /// </summary>
    private static Chart.DungeonInfo Read_Chart_DungeonInfo(BinaryReader r)
    {
        return new Chart.DungeonInfo
        {
            DungeonTable_Id = r.ReadInt32(),
            Category = (Chart.DungeonCategory)r.ReadInt32(),
            Reference_Data = (BattleManager.Type)r.ReadInt32(),
            Dungeon_Img = ReadString(r),
            Unlock_Level = r.ReadInt32(),
            Category_Name = ReadString(r),
            Dungeon_Name = ReadString(r),
            Dungeon_Desc = ReadString(r),
            Unlock_Desc = ReadString(r),
            Sort_Index = r.ReadInt32(),
            Dungeon_Target = ReadString(r),
        };
    }

    /// <summary>
    /// Writes dungeon rows with the same flagged-slot table layout as every other table here.
    /// </summary>
    private static void Write_Chart_DungeonTable(BinaryWriter w, Chart.DungeonTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null) Write_Chart_DungeonInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// Reads dungeon rows. A negative length yields null rows and no iterations, and each flag
    /// decides between a parsed row and null.
    /// </summary>
    private static Chart.DungeonTable Read_Chart_DungeonTable(BinaryReader r)
    {
        var v = new Chart.DungeonTable();
        int len = ReadArrayLength(r);
        v.rows = len < 0 ? null : new Chart.DungeonInfo[len];
        for (int i = 0; i < len; i++)
        {
            bool _has_i = r.ReadBoolean();
            v.rows[i] = _has_i ? Read_Chart_DungeonInfo(r) : null;
        }
        return v;
    }

}
