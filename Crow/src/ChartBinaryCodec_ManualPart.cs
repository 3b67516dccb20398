/*
 * Converts several chart tables to and from a binary stream, with one Write/Read pair for each row
 * type and each table type. A table writer emits its row array through the shared length helper,
 * then for each row a presence flag followed by that row's fields. The matching reader repeats
 * those steps to rebuild the array, leaving absent rows null. Each row codec writes its fields in
 * a fixed order with BinaryWriter, casting enums to int, and the reader must use the same order
 * and the same BinaryReader call. The stream carries no field tags or version, so a change to one
 * side of a pair must be made on the other as well.
 */
using System;
using System.IO;

public static partial class ChartBinaryCodec
{
    // ===========================================================
    // Ring_Table : RingInfo / RingTable
    // ===========================================================

    private static void Write_Chart_RingInfo(BinaryWriter w, Chart.RingInfo v)
    {
        // This field order is the wire format. Read_Chart_RingInfo reads the same fields in the
        // same order, and there Level_Up_Price is a 4-byte int and Level_Up_Price_Rate a 4-byte
        // float, so the field types here must keep those widths.
        w.Write(v.RingTable_Id);
        WriteString(w, v.Ring_Desc);
        WriteString(w, v.Ring_Resource);
        w.Write(v.Grade);
        w.Write(v.Tier);
        w.Write(v.Limit);
        w.Write(v.Max_Level);
        w.Write(v.Level_Up_Price);
        w.Write(v.Level_Up_Price_Rate);

        // Each array gets its own length prefix, so the parallel Possesion_Skill arrays are not
        // forced to the same size. For a null array the guard skips the element loop, which
        // matches the reader: it allocates nothing when the length comes back negative.
        WriteArrayLength(w, v.Possesion_Skill);
        if (v.Possesion_Skill != null)
            for (int i = 0; i < v.Possesion_Skill.Length; i++) w.Write((int)v.Possesion_Skill[i]);

        WriteArrayLength(w, v.Possesion_Skill_Value);
        if (v.Possesion_Skill_Value != null)
            for (int i = 0; i < v.Possesion_Skill_Value.Length; i++) w.Write(v.Possesion_Skill_Value[i]);

        WriteArrayLength(w, v.Possesion_Skill_Rate_Type);
        if (v.Possesion_Skill_Rate_Type != null)
            for (int i = 0; i < v.Possesion_Skill_Rate_Type.Length; i++) w.Write((int)v.Possesion_Skill_Rate_Type[i]);

        WriteArrayLength(w, v.Possesion_Skill_Rate_Value);
        if (v.Possesion_Skill_Rate_Value != null)
            for (int i = 0; i < v.Possesion_Skill_Rate_Value.Length; i++) w.Write(v.Possesion_Skill_Rate_Value[i]);

        WriteArrayLength(w, v.Possesion_Skill_Max_Level);
        if (v.Possesion_Skill_Max_Level != null)
            for (int i = 0; i < v.Possesion_Skill_Max_Level.Length; i++) w.Write(v.Possesion_Skill_Max_Level[i]);

        // The equip skill is a single entry rather than an array, so its five fields are written
        // inline with no length prefix. The Stat and CalculateType enums go out as 4-byte ints.
        w.Write((int)v.Equip_Skill);
        w.Write(v.Equip_Skill_Value);
        w.Write((int)v.Equip_Skill_Rate_Type);
        w.Write(v.Equip_Skill_Rate_Value);
        w.Write(v.Equip_Skill_Max_Level);

        WriteArrayLength(w, v.Limit_Skill);
        if (v.Limit_Skill != null)
            for (int i = 0; i < v.Limit_Skill.Length; i++) w.Write((int)v.Limit_Skill[i]);

        WriteArrayLength(w, v.Limit_Skill_Value);
        if (v.Limit_Skill_Value != null)
            for (int i = 0; i < v.Limit_Skill_Value.Length; i++) w.Write(v.Limit_Skill_Value[i]);

        // Set_Group_Id sits between two array groups. Moving it on either side would shift every
        // later read and misalign the Set_Skill arrays.
        w.Write(v.Set_Group_Id);

        WriteArrayLength(w, v.Set_Skill);
        if (v.Set_Skill != null)
            for (int i = 0; i < v.Set_Skill.Length; i++) w.Write((int)v.Set_Skill[i]);

        WriteArrayLength(w, v.Set_Skill_Value);
        if (v.Set_Skill_Value != null)
            for (int i = 0; i < v.Set_Skill_Value.Length; i++) w.Write(v.Set_Skill_Value[i]);
    }

    /// <summary>
    /// Rebuilds a RingInfo by reading exactly what Write_Chart_RingInfo wrote. Every read advances
    /// the stream, so one mismatched width corrupts this row and all the rows after it.
    /// </summary>
    private static Chart.RingInfo Read_Chart_RingInfo(BinaryReader r)
    {
        var v = new Chart.RingInfo();
        v.RingTable_Id = r.ReadInt32();
        v.Ring_Desc = ReadString(r);
        v.Ring_Resource = ReadString(r);
        v.Grade = r.ReadInt32();
        v.Tier = r.ReadInt32();
        v.Limit = r.ReadInt32();
        v.Max_Level = r.ReadInt32();
        v.Level_Up_Price = r.ReadInt32();
        v.Level_Up_Price_Rate = r.ReadSingle();

        // A negative length becomes a null array and zero becomes an empty one, so null and empty
        // stay different after a round trip. When n1 is negative the loop does not run, so the
        // null array is never indexed.
        int n1 = ReadArrayLength(r);
        v.Possesion_Skill = (n1 < 0) ? null : new Chart.Stat[n1];
        // The int is cast straight to the enum with no range check. A value that names no Stat
        // member is kept as it is.
        for (int i = 0; i < n1; i++) v.Possesion_Skill[i] = (Chart.Stat)r.ReadInt32();

        int n2 = ReadArrayLength(r);
        v.Possesion_Skill_Value = (n2 < 0) ? null : new double[n2];
        for (int i = 0; i < n2; i++) v.Possesion_Skill_Value[i] = r.ReadDouble();

        int n3 = ReadArrayLength(r);
        v.Possesion_Skill_Rate_Type = (n3 < 0) ? null : new Chart.CalculateType[n3];
        for (int i = 0; i < n3; i++) v.Possesion_Skill_Rate_Type[i] = (Chart.CalculateType)r.ReadInt32();

        int n4 = ReadArrayLength(r);
        v.Possesion_Skill_Rate_Value = (n4 < 0) ? null : new float[n4];
        for (int i = 0; i < n4; i++) v.Possesion_Skill_Rate_Value[i] = r.ReadSingle();

        int n5 = ReadArrayLength(r);
        v.Possesion_Skill_Max_Level = (n5 < 0) ? null : new int[n5];
        for (int i = 0; i < n5; i++) v.Possesion_Skill_Max_Level[i] = r.ReadInt32();

        // These reads match the five inline equip fields in order: int, double, int, float, int.
        v.Equip_Skill = (Chart.Stat)r.ReadInt32();
        v.Equip_Skill_Value = r.ReadDouble();
        v.Equip_Skill_Rate_Type = (Chart.CalculateType)r.ReadInt32();
        v.Equip_Skill_Rate_Value = r.ReadSingle();
        v.Equip_Skill_Max_Level = r.ReadInt32();

        int n6 = ReadArrayLength(r);
        v.Limit_Skill = (n6 < 0) ? null : new Chart.Stat[n6];
        for (int i = 0; i < n6; i++) v.Limit_Skill[i] = (Chart.Stat)r.ReadInt32();

        int n7 = ReadArrayLength(r);
        v.Limit_Skill_Value = (n7 < 0) ? null : new double[n7];
        for (int i = 0; i < n7; i++) v.Limit_Skill_Value[i] = r.ReadDouble();

        v.Set_Group_Id = r.ReadInt32();

        int n8 = ReadArrayLength(r);
        v.Set_Skill = (n8 < 0) ? null : new Chart.Stat[n8];
        for (int i = 0; i < n8; i++) v.Set_Skill[i] = (Chart.Stat)r.ReadInt32();

        int n9 = ReadArrayLength(r);
        v.Set_Skill_Value = (n9 < 0) ? null : new float[n9];
        for (int i = 0; i < n9; i++) v.Set_Skill_Value[i] = r.ReadSingle();

        return v;
    }

    /// <summary>
    /// Writes the row count, then one bool in front of each row: true followed by the row's fields,
    /// or false alone for a null row. For example, rows [A, null, B] become count 3, true + A,
    /// false, true + B.
    /// </summary>
    private static void Write_Chart_RingTable(BinaryWriter w, Chart.RingTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                // The presence flag is the single byte written by BinaryWriter.Write(bool).
                // Without it the reader could not tell a null row from the next row's first field.
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null) Write_Chart_RingInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// Reverses Write_Chart_RingTable. It reads a flag for each row and calls Read_Chart_RingInfo
    /// only when the flag is true, so [A, null, B] comes back as a three-element array with index 1
    /// null. If the stream ends mid-row, BinaryReader throws EndOfStreamException and no table is
    /// returned.
    /// </summary>
    private static Chart.RingTable Read_Chart_RingTable(BinaryReader r)
    {
        var v = new Chart.RingTable();
        int n = ReadArrayLength(r);
        // A negative count leaves rows null and skips the loop entirely.
        v.rows = (n < 0) ? null : new Chart.RingInfo[n];
        for (int i = 0; i < n; i++)
        {
            bool has = r.ReadBoolean();
            v.rows[i] = has ? Read_Chart_RingInfo(r) : null;
        }
        return v;
    }

    // ===========================================================
    // Shop_Table : ShopInfo / ShopTable
    // ===========================================================

    private static void Write_Chart_ShopInfo(BinaryWriter w, Chart.ShopInfo v)
    {
        // Shop rows mix enums, ints, doubles, bools and strings. Every enum is written as a 4-byte
        // int and read back by casting ReadInt32 to the enum type at the same position.
        w.Write(v.ShopTable_ID);
        WriteString(w, v.Product_Text);
        w.Write((int)v.Product_Category);
        w.Write((int)v.Product_Sub_Category);
        w.Write((int)v.Purchase_Limit_Type);
        w.Write(v.Purchase_Limit_Count);
        w.Write((int)v.Price_Type);
        w.Write(v.Price_Value);

        // Product_Reward_Type, Product_Id, Product_Type, Product_Value and
        // Product_First_Bonus_Value each carry their own length. Nothing here checks that they
        // line up index by index.
        WriteArrayLength(w, v.Product_Reward_Type);
        if (v.Product_Reward_Type != null)
            for (int i = 0; i < v.Product_Reward_Type.Length; i++) w.Write((int)v.Product_Reward_Type[i]);

        WriteArrayLength(w, v.Product_Id);
        if (v.Product_Id != null)
            for (int i = 0; i < v.Product_Id.Length; i++) w.Write(v.Product_Id[i]);

        WriteArrayLength(w, v.Product_Type);
        if (v.Product_Type != null)
            for (int i = 0; i < v.Product_Type.Length; i++) w.Write((int)v.Product_Type[i]);

        WriteArrayLength(w, v.Product_Value);
        if (v.Product_Value != null)
            for (int i = 0; i < v.Product_Value.Length; i++) w.Write(v.Product_Value[i]);

        WriteArrayLength(w, v.Product_First_Bonus_Value);
        if (v.Product_First_Bonus_Value != null)
            for (int i = 0; i < v.Product_First_Bonus_Value.Length; i++) w.Write(v.Product_First_Bonus_Value[i]);

        // Product_Mileage_Value is a single double that falls between two array groups, with no
        // length prefix.
        w.Write(v.Product_Mileage_Value);

        WriteArrayLength(w, v.Daily_Product_Type);
        if (v.Daily_Product_Type != null)
            for (int i = 0; i < v.Daily_Product_Type.Length; i++) w.Write((int)v.Daily_Product_Type[i]);

        WriteArrayLength(w, v.Daily_Product_Value);
        if (v.Daily_Product_Value != null)
            for (int i = 0; i < v.Daily_Product_Value.Length; i++) w.Write(v.Daily_Product_Value[i]);

        w.Write(v.Daily_Product_Number);
        w.Write(v.Top_Stage_Change_Value);
        // Product_Popup_Type and Product_Mail_Popup are read back with ReadBoolean, so each takes
        // one byte.
        w.Write(v.Product_Popup_Type);
        w.Write(v.Product_Mail_Popup);
        w.Write((int)v.Product_Label_Type);
        w.Write(v.Product_Label_Value);

        // Both store purchase codes go through WriteString, so their encoding and any handling of
        // null come from that shared helper, and ReadString must undo it.
        WriteString(w, v.StorePurchaseCode_AOS);
        WriteString(w, v.StorePurchaseCode_iOS);
        w.Write(v.Product_Link_StorePurchaseCode);

        WriteString(w, v.Product_Name);
        WriteString(w, v.Product_Desc1);
        WriteString(w, v.Product_Desc2);
        WriteString(w, v.Res_Name);
        w.Write(v.Category_Sort_Index);
        w.Write(v.Sort_Index);
        w.Write(v.Subsciption_Type);

        // Everything from here to the end of the row is fixed width: enums and ints take 4 bytes
        // and bools 1 byte, in exactly the order Read_Chart_ShopInfo uses.
        w.Write((int)v.Product_Open_Type);
        w.Write(v.Product_Open_Value);
        w.Write(v.Recommend_Popup);
        w.Write(v.Recommend_Pass);
        w.Write(v.Event_Time);
        w.Write(v.Event_Link_StorePurchaseCode);
        w.Write(v.Preview);
        w.Write(v.PackageId);
    }

    /// <summary>
    /// Reads the ShopInfo fields in the order Write_Chart_ShopInfo wrote them. Adding or reordering
    /// a field on only one side shifts every later read and corrupts the rest of this row and every
    /// row after it.
    /// </summary>
    private static Chart.ShopInfo Read_Chart_ShopInfo(BinaryReader r)
    {
        var v = new Chart.ShopInfo();
        v.ShopTable_ID = r.ReadInt32();
        v.Product_Text = ReadString(r);
        v.Product_Category = (Chart.ShopCategory)r.ReadInt32();
        v.Product_Sub_Category = (Chart.ShopSubCategory)r.ReadInt32();
        v.Purchase_Limit_Type = (Chart.ShopPeriod)r.ReadInt32();
        v.Purchase_Limit_Count = r.ReadInt32();
        v.Price_Type = (Chart.ShopPriceType)r.ReadInt32();
        v.Price_Value = r.ReadInt32();

        int n1 = ReadArrayLength(r);
        // The reward types are cast to CostItem.Type, while Product_Type and Daily_Product_Type
        // below use Chart.CostType. Each cast must match the enum written at the same position.
        v.Product_Reward_Type = (n1 < 0) ? null : new CostItem.Type[n1];
        for (int i = 0; i < n1; i++) v.Product_Reward_Type[i] = (CostItem.Type)r.ReadInt32();

        int n2 = ReadArrayLength(r);
        v.Product_Id = (n2 < 0) ? null : new int[n2];
        for (int i = 0; i < n2; i++) v.Product_Id[i] = r.ReadInt32();

        int n3 = ReadArrayLength(r);
        v.Product_Type = (n3 < 0) ? null : new Chart.CostType[n3];
        for (int i = 0; i < n3; i++) v.Product_Type[i] = (Chart.CostType)r.ReadInt32();

        int n4 = ReadArrayLength(r);
        v.Product_Value = (n4 < 0) ? null : new double[n4];
        for (int i = 0; i < n4; i++) v.Product_Value[i] = r.ReadDouble();

        int n5 = ReadArrayLength(r);
        v.Product_First_Bonus_Value = (n5 < 0) ? null : new double[n5];
        for (int i = 0; i < n5; i++) v.Product_First_Bonus_Value[i] = r.ReadDouble();

        v.Product_Mileage_Value = r.ReadDouble();

        int n6 = ReadArrayLength(r);
        v.Daily_Product_Type = (n6 < 0) ? null : new Chart.CostType[n6];
        for (int i = 0; i < n6; i++) v.Daily_Product_Type[i] = (Chart.CostType)r.ReadInt32();

        int n7 = ReadArrayLength(r);
        v.Daily_Product_Value = (n7 < 0) ? null : new double[n7];
        for (int i = 0; i < n7; i++) v.Daily_Product_Value[i] = r.ReadDouble();

        // Daily_Product_Number and Top_Stage_Change_Value are plain ints that follow the daily
        // arrays directly.
        v.Daily_Product_Number = r.ReadInt32();
        v.Top_Stage_Change_Value = r.ReadInt32();
        v.Product_Popup_Type = r.ReadBoolean();
        v.Product_Mail_Popup = r.ReadBoolean();
        v.Product_Label_Type = (Chart.ShopLabelType)r.ReadInt32();
        v.Product_Label_Value = r.ReadInt32();

        v.StorePurchaseCode_AOS = ReadString(r);
        v.StorePurchaseCode_iOS = ReadString(r);
        v.Product_Link_StorePurchaseCode = r.ReadInt32();

        v.Product_Name = ReadString(r);
        v.Product_Desc1 = ReadString(r);
        v.Product_Desc2 = ReadString(r);
        v.Res_Name = ReadString(r);
        v.Category_Sort_Index = r.ReadInt32();
        v.Sort_Index = r.ReadInt32();
        v.Subsciption_Type = r.ReadBoolean();

        v.Product_Open_Type = (Chart.ContentsLockType)r.ReadInt32();
        v.Product_Open_Value = r.ReadInt32();
        v.Recommend_Popup = r.ReadBoolean();
        v.Recommend_Pass = r.ReadBoolean();
        v.Event_Time = r.ReadInt32();
        v.Event_Link_StorePurchaseCode = r.ReadInt32();
        v.Preview = r.ReadBoolean();
        v.PackageId = r.ReadInt32();
        return v;
    }

    /// <summary>
    /// Uses the same framing as the ring table: the row count, then a presence bool before each row
    /// and the ShopInfo fields only when the row is non-null.
    /// </summary>
    private static void Write_Chart_ShopTable(BinaryWriter w, Chart.ShopTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null) Write_Chart_ShopInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// Rebuilds the shop row array. Null rows come back null because of the false flag, and a
    /// negative count leaves rows null.
    /// </summary>
    private static Chart.ShopTable Read_Chart_ShopTable(BinaryReader r)
    {
        var v = new Chart.ShopTable();
        int n = ReadArrayLength(r);
        v.rows = (n < 0) ? null : new Chart.ShopInfo[n];
        for (int i = 0; i < n; i++)
        {
            bool has = r.ReadBoolean();
            v.rows[i] = has ? Read_Chart_ShopInfo(r) : null;
        }
        return v;
    }

    // ===========================================================
    // SkillBonus_Table : SkillBonusInfo / SkillBonusTable
    // ===========================================================

    private static void Write_Chart_SkillBonusInfo(BinaryWriter w, Chart.SkillBonusInfo v)
    {
        w.Write(v.SkillBonusTable_Id);
        w.Write((int)v.Skill_Property);
        w.Write((int)v.Passive_Skill);
        w.Write(v.Increase_Per_BonusLevel);
        w.Write(v.Max_Level);
        w.Write(v.Level_Exp);
        w.Write(v.Level_Exp_Rate);
    }

    /// <summary>
    /// As read here, each row takes 32 bytes: three 4-byte ints or enums, an 8-byte double, a
    /// 4-byte int and two 4-byte floats. With the 1-byte presence flag, a table of 10 non-null rows
    /// takes 330 bytes after its length marker.
    /// </summary>
    private static Chart.SkillBonusInfo Read_Chart_SkillBonusInfo(BinaryReader r)
    {
        var v = new Chart.SkillBonusInfo();
        v.SkillBonusTable_Id = r.ReadInt32();
        v.Skill_Property = (Chart.SkillAttribute)r.ReadInt32();
        v.Passive_Skill = (Chart.Stat)r.ReadInt32();
        v.Increase_Per_BonusLevel = r.ReadDouble();
        v.Max_Level = r.ReadInt32();
        v.Level_Exp = r.ReadSingle();
        v.Level_Exp_Rate = r.ReadSingle();
        return v;
    }

    /// <summary>
    /// Writes the row count, then a flag for each row and, for non-null rows, the fixed 32-byte
    /// SkillBonusInfo body.
    /// </summary>
    private static void Write_Chart_SkillBonusTable(BinaryWriter w, Chart.SkillBonusTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null) Write_Chart_SkillBonusInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// Reads the flag for each row and decodes a SkillBonusInfo only when it is true. The row array
    /// has exactly the written count, with nulls where rows were absent.
    /// </summary>
    private static Chart.SkillBonusTable Read_Chart_SkillBonusTable(BinaryReader r)
    {
        var v = new Chart.SkillBonusTable();
        int n = ReadArrayLength(r);
        v.rows = (n < 0) ? null : new Chart.SkillBonusInfo[n];
        for (int i = 0; i < n; i++)
        {
            bool has = r.ReadBoolean();
            v.rows[i] = has ? Read_Chart_SkillBonusInfo(r) : null;
        }
        return v;
    }

    // ===========================================================
    // Skill_Table : SkillInfo / SkillTable
    // ===========================================================

    private static void Write_Chart_SkillInfo(BinaryWriter w, Chart.SkillInfo v)
    {
        // SkillInfo has no arrays, so apart from its three strings the layout is fixed.
        // Level_Up_Price and its rate are read as doubles here, unlike the int price in RingInfo,
        // so field handling copied between the two codecs must keep each width.
        w.Write(v.SkillTable_Id);
        w.Write(v.Skill_Id);
        w.Write(v.StringArray_Id);
        WriteString(w, v.Skill_Name);
        WriteString(w, v.Skill_Desc);
        w.Write(v.Grade);
        w.Write(v.Limit);
        w.Write(v.Max_Level);
        w.Write(v.Level_Up_Price);
        w.Write(v.Level_Up_Price_Rate);
        w.Write(v.Consume_Mp);
        w.Write(v.Consume_Mp_Rate);
        w.Write((int)v.Skill_Property);
        w.Write((int)v.Skill_Type);
        w.Write((int)v.Skill_Target);
        w.Write((int)v.Skill_Coefficient_Type);
        // The two condition types are different enums, but both are written as 4-byte ints. The
        // reader restores each one with its own cast.
        w.Write((int)v.Condition_Type_1);
        w.Write((int)v.Condition_Type_2);
        w.Write((int)v.Passive_Stat_Type);
        w.Write(v.Skill_Coefficient_Value);
        w.Write(v.Skill_Coefficient_Rate_Value);
        w.Write(v.Attack_Observe_Distance);
        w.Write(v.Attack_Range);
        w.Write(v.Attack_Count);
        w.Write(v.Attack_Action_Count);
        w.Write(v.Duration_Time);
        w.Write(v.Cool_Time);
        w.Write(v.Next_Skill_Cool_Time);
        w.Write(v.Skill_Percent);
        w.Write(v.Skill_Percent_Rate);
        w.Write(v.Skill_Count_Stack);
        // Limit_Skill here is a single Stat written as an int, not an array as in RingInfo, and
        // its value is read back as a double.
        w.Write((int)v.Limit_Skill);
        w.Write(v.Limit_Skill_Value);
        WriteString(w, v.Skill_Icon);
        w.Write(v.Sort_Index);
    }

    /// <summary>
    /// Reads the SkillInfo fields in write order. The skill name and description are strings
    /// between the ints and the first double, and Skill_Icon comes just before the final
    /// Sort_Index.
    /// </summary>
    private static Chart.SkillInfo Read_Chart_SkillInfo(BinaryReader r)
    {
        var v = new Chart.SkillInfo();
        v.SkillTable_Id = r.ReadInt32();
        v.Skill_Id = r.ReadInt32();
        v.StringArray_Id = r.ReadInt32();
        v.Skill_Name = ReadString(r);
        v.Skill_Desc = ReadString(r);
        v.Grade = r.ReadInt32();
        v.Limit = r.ReadInt32();
        v.Max_Level = r.ReadInt32();
        v.Level_Up_Price = r.ReadDouble();
        v.Level_Up_Price_Rate = r.ReadDouble();
        v.Consume_Mp = r.ReadDouble();
        v.Consume_Mp_Rate = r.ReadDouble();
        v.Skill_Property = (Chart.SkillAttribute)r.ReadInt32();
        v.Skill_Type = (Chart.SkillType)r.ReadInt32();
        v.Skill_Target = (Chart.SkillTarget)r.ReadInt32();
        v.Skill_Coefficient_Type = (Chart.SkillCoefficient)r.ReadInt32();
        v.Condition_Type_1 = (Chart.SkillPassiveConditionType1)r.ReadInt32();
        v.Condition_Type_2 = (Chart.SkillPassiveConditionType2)r.ReadInt32();
        v.Passive_Stat_Type = (Chart.Stat)r.ReadInt32();
        v.Skill_Coefficient_Value = r.ReadDouble();
        v.Skill_Coefficient_Rate_Value = r.ReadDouble();
        // From here the distance, range and timing fields are 4-byte floats, while the attack and
        // stack counts are 4-byte ints.
        v.Attack_Observe_Distance = r.ReadSingle();
        v.Attack_Range = r.ReadSingle();
        v.Attack_Count = r.ReadInt32();
        v.Attack_Action_Count = r.ReadInt32();
        v.Duration_Time = r.ReadSingle();
        v.Cool_Time = r.ReadSingle();
        v.Next_Skill_Cool_Time = r.ReadSingle();
        v.Skill_Percent = r.ReadSingle();
        v.Skill_Percent_Rate = r.ReadSingle();
        v.Skill_Count_Stack = r.ReadInt32();
        v.Limit_Skill = (Chart.Stat)r.ReadInt32();
        v.Limit_Skill_Value = r.ReadDouble();
        v.Skill_Icon = ReadString(r);
        v.Sort_Index = r.ReadInt32();
        return v;
    }

    // ---------- SkillPotentialInfo / SkillPotentialTable ----------
    private static void Write_Chart_SkillPotentialInfo(BinaryWriter w, Chart.SkillPotentialInfo v)
    {
        // Potential rows carry one float array between fixed fields. Here the unlock and reset
        // prices are read as doubles, and the limit and potential values as ints.
        w.Write(v.SkillTable_Id);
        w.Write(v.Skill_Id);
        w.Write(v.Potential_Step);
        w.Write((int)v.Potential_Price_Type);          // Enum(CostType)
        w.Write(v.Potential_Unlock_Price_Value);
        w.Write(v.Potential_Reset_Price_Value);
        w.Write(v.Potential_Skill_Limit_Value);
        w.Write(v.Potential_Value);
        w.Write((int)v.Potential_Passive_Skill_Type);

        // Potential_Passive_Skill_Rate : float[]
        WriteArrayLength(w, v.Potential_Passive_Skill_Rate);
        if (v.Potential_Passive_Skill_Rate != null)
        {
            for (int i = 0; i < v.Potential_Passive_Skill_Rate.Length; i++)
                w.Write(v.Potential_Passive_Skill_Rate[i]);
        }

        w.Write(v.Potential_Passive_Skill_Min_Value);
        w.Write(v.Potential_Passive_Skill_Max_Value);
    }

    /// <summary>
    /// Matches Write_Chart_SkillPotentialInfo: nine fixed fields, the float array, then two closing
    /// doubles.
    /// </summary>
    private static Chart.SkillPotentialInfo Read_Chart_SkillPotentialInfo(BinaryReader r)
    {
        var v = new Chart.SkillPotentialInfo();
        v.SkillTable_Id = r.ReadInt32();
        v.Skill_Id = r.ReadInt32();
        v.Potential_Step = r.ReadInt32();
        v.Potential_Price_Type = (Chart.CostType)r.ReadInt32();
        v.Potential_Unlock_Price_Value = r.ReadDouble();
        v.Potential_Reset_Price_Value = r.ReadDouble();
        v.Potential_Skill_Limit_Value = r.ReadInt32();
        v.Potential_Value = r.ReadInt32();
        v.Potential_Passive_Skill_Type = (Chart.Stat)r.ReadInt32();

        // A negative length means a null array. A length of 3, for example, reads 12 bytes of
        // floats before the two closing 8-byte doubles.
        int length = ReadArrayLength(r);
        v.Potential_Passive_Skill_Rate = (length < 0) ? null : new float[length];
        for (int i = 0; i < length; i++)
            v.Potential_Passive_Skill_Rate[i] = r.ReadSingle();

        v.Potential_Passive_Skill_Min_Value = r.ReadDouble();
        v.Potential_Passive_Skill_Max_Value = r.ReadDouble();
        return v;
    }

    /// <summary>
    /// Writes the row count, then a presence flag before each row and the potential fields after a
    /// true flag.
    /// </summary>
    private static void Write_Chart_SkillPotentialTable(BinaryWriter w, Chart.SkillPotentialTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null)
                    Write_Chart_SkillPotentialInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// Reads a flag for each row and decodes the row only after a true flag, keeping each null in
    /// its original position.
    /// </summary>
    private static Chart.SkillPotentialTable Read_Chart_SkillPotentialTable(BinaryReader r)
    {
        var v = new Chart.SkillPotentialTable();
        int length = ReadArrayLength(r);
        v.rows = (length < 0) ? null : new Chart.SkillPotentialInfo[length];
        for (int i = 0; i < length; i++)
        {
            bool has = r.ReadBoolean();
            v.rows[i] = has ? Read_Chart_SkillPotentialInfo(r) : null;
        }
        return v;
    }

    // ---------- SkillProduceInfo / SkillProduceTable ----------
    private static void Write_Chart_SkillProduceInfo(BinaryWriter w, Chart.SkillProduceInfo v)
    {
        // SkillProduce_List and SkillProduce_Percent are written with separate lengths. Nothing
        // ties a list entry to the percent at the same index.
        w.Write(v.SkillProduceTable_Id);
        w.Write(v.Grade);

        // SkillProduce_List : int[]
        WriteArrayLength(w, v.SkillProduce_List);
        if (v.SkillProduce_List != null)
        {
            for (int i = 0; i < v.SkillProduce_List.Length; i++)
                w.Write(v.SkillProduce_List[i]);
        }

        // SkillProduce_Percent : float[]
        WriteArrayLength(w, v.SkillProduce_Percent);
        if (v.SkillProduce_Percent != null)
        {
            for (int i = 0; i < v.SkillProduce_Percent.Length; i++)
                w.Write(v.SkillProduce_Percent[i]);
        }

        // SkillProduce_Value is an int and the description string comes last, so the reader must
        // finish both arrays before reaching them.
        w.Write(v.SkillProduce_Value);
        WriteString(w, v.SkillProduce_Desc);
    }

    /// <summary>
    /// Reads the two arrays with the same negative-means-null rule as the other readers, then the
    /// closing int and string.
    /// </summary>
    private static Chart.SkillProduceInfo Read_Chart_SkillProduceInfo(BinaryReader r)
    {
        var v = new Chart.SkillProduceInfo();
        v.SkillProduceTable_Id = r.ReadInt32();
        v.Grade = r.ReadInt32();

        int len1 = ReadArrayLength(r);
        v.SkillProduce_List = (len1 < 0) ? null : new int[len1];
        for (int i = 0; i < len1; i++)
            v.SkillProduce_List[i] = r.ReadInt32();

        int len2 = ReadArrayLength(r);
        v.SkillProduce_Percent = (len2 < 0) ? null : new float[len2];
        for (int i = 0; i < len2; i++)
            v.SkillProduce_Percent[i] = r.ReadSingle();

        v.SkillProduce_Value = r.ReadInt32();
        v.SkillProduce_Desc = ReadString(r);

        return v;
    }

    /// <summary>
    /// Uses the same row framing as the other tables: the count, then a flag before each row.
    /// </summary>
    private static void Write_Chart_SkillProduceTable(BinaryWriter w, Chart.SkillProduceTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null)
                    Write_Chart_SkillProduceInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// Rebuilds the produce row array from the count and the per-row flags. A false flag leaves
    /// that slot null.
    /// </summary>
    private static Chart.SkillProduceTable Read_Chart_SkillProduceTable(BinaryReader r)
    {
        var v = new Chart.SkillProduceTable();
        int length = ReadArrayLength(r);
        v.rows = (length < 0) ? null : new Chart.SkillProduceInfo[length];
        for (int i = 0; i < length; i++)
        {
            bool has = r.ReadBoolean();
            v.rows[i] = has ? Read_Chart_SkillProduceInfo(r) : null;
        }
        return v;
    }

    // ========== SkillTable 쪽 ==========
    private static void Write_Chart_SkillTable(BinaryWriter w, Chart.SkillTable v)
    {
        // Rows carry no byte-size prefix, so a reader has to decode each SkillInfo in full to
        // reach the next one. No row can be skipped without parsing it.
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null)
                    Write_Chart_SkillInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// Reverses Write_Chart_SkillTable: a negative count yields null rows, zero yields an empty
    /// array, and each true flag is followed by one full SkillInfo.
    /// </summary>
    private static Chart.SkillTable Read_Chart_SkillTable(BinaryReader r)
    {
        var v = new Chart.SkillTable();
        int length = ReadArrayLength(r);
        v.rows = (length < 0) ? null : new Chart.SkillInfo[length];
        for (int i = 0; i < length; i++)
        {
            bool has = r.ReadBoolean();
            v.rows[i] = has ? Read_Chart_SkillInfo(r) : null;
        }
        return v;
    }
}
