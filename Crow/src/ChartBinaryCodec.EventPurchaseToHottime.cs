/*
 * Converts chart tables to and from a binary stream using BinaryWriter and BinaryReader. Each
 * table method writes or reads a row count, then one presence byte per slot, and hands every
 * present row to a row method that walks that row's fields in a fixed order. Enums are written as
 * 32-bit ints and cast back on read. Strings and array lengths go through the class's
 * WriteString/ReadString and WriteArrayLength/ReadArrayLength helpers. The stream has no field
 * names, tags or version, so a reader has to consume exactly the bytes its writer produced, in the
 * same order.
 */
using System;
using System.IO;

public static partial class ChartBinaryCodec {
    /// <summary>
    /// Reads one event purchase row: three int ids, three strings, a one-byte flag, an int array,
    /// then three ints. Purchase_Type and Price_Type are strings here, while the event shop row
    /// stores its Price_Type as an enum int. Write_Chart_EventPurchaseInfo must emit exactly this
    /// layout. Otherwise every later field, and every later row of the table, is read from the
    /// wrong offset.
    /// </summary>
    static Chart.EventPurchaseInfo Read_Chart_EventPurchaseInfo(BinaryReader r) {
        var v = new Chart.EventPurchaseInfo();
        v.Event_Id = r.ReadInt32();
        v.EventShopList_Id = r.ReadInt32();
        v.EventshopListTable_Id = r.ReadInt32();
        v.Product_Text = ReadString(r);
        v.Purchase_Type = ReadString(r);
        v.Price_Type = ReadString(r);
        v.Product_Popup_Type = r.ReadBoolean();
        // A negative length means a null array and zero means an empty one. For example, a stored
        // -1 leaves Product_Popup_Link null and the loop below runs no times, so no element bytes
        // are consumed and View_Product is read right after the length.
        int Product_Popup_Link_Len = ReadArrayLength(r);
        v.Product_Popup_Link = Product_Popup_Link_Len < 0 ? null : new int[Product_Popup_Link_Len];
        for (int i0 = 0; i0 < Product_Popup_Link_Len; i0++) {
            v.Product_Popup_Link[i0] = r.ReadInt32();
        }
        v.View_Product = r.ReadInt32();
        v.Product_Unlock = r.ReadInt32();
        v.Sort_Index = r.ReadInt32();
        return v;
    }

    /// <summary>
    /// Writes the row count, then for each slot a one-byte presence flag, followed by the row body
    /// only when the row is not null. A null row costs one byte and keeps its slot, so row indexes
    /// survive the round trip. For example, rows [A, null, B] become: length 3, true, A's fields,
    /// false, true, B's fields.
    /// </summary>
    static void Write_Chart_EventPurchaseTable(BinaryWriter w, Chart.EventPurchaseTable v) {
        WriteArrayLength(w, v.rows);
        // The guard skips the loop when rows is null. The reader maps any negative length to null,
        // so a null rows array only comes back as null if WriteArrayLength writes a negative value
        // for it.
        if (v.rows != null) {
            for (int i0 = 0; i0 < v.rows.Length; i0++) {
                // The flag must come before the body, because Read_Chart_EventPurchaseTable reads
                // this bool to decide whether to parse a row at all.
                w.Write(v.rows[i0] != null);
                if (v.rows[i0] != null) {
                    Write_Chart_EventPurchaseInfo(w, v.rows[i0]);
                }
            }
        }
    }

    /// <summary>
    /// Mirrors the table writer. It allocates an array of the stored length and fills each slot
    /// with a parsed row or null, according to that slot's flag. The returned rows array keeps any
    /// null entries in their original positions.
    /// </summary>
    static Chart.EventPurchaseTable Read_Chart_EventPurchaseTable(BinaryReader r) {
        var v = new Chart.EventPurchaseTable();
        int rows_Len = ReadArrayLength(r);
        // For a negative length, rows stays null and the loop below does not run, because i0 <
        // rows_Len is false from the start.
        v.rows = rows_Len < 0 ? null : new Chart.EventPurchaseInfo[rows_Len];
        for (int i0 = 0; i0 < rows_Len; i0++) {
            bool rows_has = r.ReadBoolean();
            v.rows[i0] = rows_has ? Read_Chart_EventPurchaseInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes sixteen values in field order. Each Write call picks its overload from the field's
    /// declared type. The reader hard-codes ReadInt32 or ReadDouble for each position, so changing
    /// a field's type in the chart class changes the written bytes while the reader keeps expecting
    /// the old ones.
    /// </summary>
    static void Write_Chart_EventRewardInfo(BinaryWriter w, Chart.EventRewardInfo v) {
        w.Write(v.EventRewardTable_Id);
        w.Write(v.EevntReward_Id);
        w.Write(v.Event_Id);
        // The int cast makes each enum take four bytes whatever its underlying type, matching the
        // ReadInt32 the reader uses for it.
        w.Write((int)v.Target_Type);
        w.Write(v.Target_Value);
        w.Write((int)v.Reward_Limit_Type);
        w.Write(v.Reward_Limit_Value);
        w.Write((int)v.Normal_Product_Type);
        w.Write(v.Normal_Product_Id);
        w.Write((int)v.Normal_Reward_Type);
        w.Write(v.Normal_Reward_Value);
        w.Write((int)v.Purchase_Product_Type);
        w.Write(v.Purchase_Product_Id);
        w.Write((int)v.Purchase_Reward_Type);
        w.Write(v.Purchase_Reward_Value);
        w.Write(v.Sort_Index);
    }

    /// <summary>
    /// Reads the reward row back in the same sixteen-step order. Target_Value, Normal_Reward_Value
    /// and Purchase_Reward_Value are taken as eight-byte doubles; every other field is a four-byte
    /// int. Casting an int to an enum does no range check, so an unknown number becomes an enum
    /// value with no named member instead of an error.
    /// </summary>
    static Chart.EventRewardInfo Read_Chart_EventRewardInfo(BinaryReader r) {
        var v = new Chart.EventRewardInfo();
        v.EventRewardTable_Id = r.ReadInt32();
        v.EevntReward_Id = r.ReadInt32();
        v.Event_Id = r.ReadInt32();
        v.Target_Type = (Chart.CostType)r.ReadInt32();
        v.Target_Value = r.ReadDouble();
        v.Reward_Limit_Type = (Chart.ShopPeriod)r.ReadInt32();
        v.Reward_Limit_Value = r.ReadInt32();
        // Product types are cast to CostItem.Type and reward types to Chart.CostType, alternating
        // through the row. Swapping two casts would change only the resulting enum type, not the
        // number of bytes consumed.
        v.Normal_Product_Type = (CostItem.Type)r.ReadInt32();
        v.Normal_Product_Id = r.ReadInt32();
        v.Normal_Reward_Type = (Chart.CostType)r.ReadInt32();
        v.Normal_Reward_Value = r.ReadDouble();
        v.Purchase_Product_Type = (CostItem.Type)r.ReadInt32();
        v.Purchase_Product_Id = r.ReadInt32();
        v.Purchase_Reward_Type = (Chart.CostType)r.ReadInt32();
        v.Purchase_Reward_Value = r.ReadDouble();
        v.Sort_Index = r.ReadInt32();
        return v;
    }

    /// <summary>
    /// Same layout as the other table writers: the count, then for each slot a presence byte and,
    /// when present, the reward row body.
    /// </summary>
    static void Write_Chart_EventRewardTable(BinaryWriter w, Chart.EventRewardTable v) {
        WriteArrayLength(w, v.rows);
        if (v.rows != null) {
            for (int i0 = 0; i0 < v.rows.Length; i0++) {
                w.Write(v.rows[i0] != null);
                if (v.rows[i0] != null) {
                    Write_Chart_EventRewardInfo(w, v.rows[i0]);
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the reward table. A false flag consumes only its one byte and leaves the slot null,
    /// so the next slot's flag is read directly after it.
    /// </summary>
    static Chart.EventRewardTable Read_Chart_EventRewardTable(BinaryReader r) {
        var v = new Chart.EventRewardTable();
        int rows_Len = ReadArrayLength(r);
        v.rows = rows_Len < 0 ? null : new Chart.EventRewardInfo[rows_Len];
        for (int i0 = 0; i0 < rows_Len; i0++) {
            bool rows_has = r.ReadBoolean();
            v.rows[i0] = rows_has ? Read_Chart_EventRewardInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes eleven fields. The only string, Product_Text, sits fourth, between Category and
    /// Purchase_Limit_Type, so the length of WriteString's output decides where the remaining seven
    /// fields start.
    /// </summary>
    static void Write_Chart_EventShopInfo(BinaryWriter w, Chart.EventShopInfo v) {
        w.Write(v.Event_Id);
        w.Write(v.EventShopTable_Id);
        w.Write(v.Category);
        WriteString(w, v.Product_Text);
        w.Write((int)v.Purchase_Limit_Type);
        w.Write(v.Purchase_Limit_Count);
        // Price_Type and Product_Type both use the CostType enum, and each is followed by its
        // amount, which the reader takes back as a double.
        w.Write((int)v.Price_Type);
        w.Write(v.Price_Value);
        w.Write((int)v.Product_Type);
        w.Write(v.Product_Value);
        w.Write(v.Sort_Index);
    }

    /// <summary>
    /// Reads the shop row. Price_Value and Product_Value are eight-byte doubles, while Category,
    /// Purchase_Limit_Count and Sort_Index are four-byte ints.
    /// </summary>
    static Chart.EventShopInfo Read_Chart_EventShopInfo(BinaryReader r) {
        var v = new Chart.EventShopInfo();
        v.Event_Id = r.ReadInt32();
        v.EventShopTable_Id = r.ReadInt32();
        v.Category = r.ReadInt32();
        v.Product_Text = ReadString(r);
        v.Purchase_Limit_Type = (Chart.ShopPeriod)r.ReadInt32();
        v.Purchase_Limit_Count = r.ReadInt32();
        v.Price_Type = (Chart.CostType)r.ReadInt32();
        v.Price_Value = r.ReadDouble();
        v.Product_Type = (Chart.CostType)r.ReadInt32();
        v.Product_Value = r.ReadDouble();
        v.Sort_Index = r.ReadInt32();
        return v;
    }

    /// <summary>
    /// Writes the shop table as a count followed by flagged rows. A null slot is written as a
    /// single false byte with no body.
    /// </summary>
    static void Write_Chart_EventShopTable(BinaryWriter w, Chart.EventShopTable v) {
        WriteArrayLength(w, v.rows);
        if (v.rows != null) {
            for (int i0 = 0; i0 < v.rows.Length; i0++) {
                w.Write(v.rows[i0] != null);
                if (v.rows[i0] != null) {
                    Write_Chart_EventShopInfo(w, v.rows[i0]);
                }
            }
        }
    }

    /// <summary>
    /// Reads the shop table. The stored length alone sizes the array, and each slot is then filled
    /// or left null by its flag.
    /// </summary>
    static Chart.EventShopTable Read_Chart_EventShopTable(BinaryReader r) {
        var v = new Chart.EventShopTable();
        int rows_Len = ReadArrayLength(r);
        v.rows = rows_Len < 0 ? null : new Chart.EventShopInfo[rows_Len];
        for (int i0 = 0; i0 < rows_Len; i0++) {
            bool rows_has = r.ReadBoolean();
            v.rows[i0] = rows_has ? Read_Chart_EventShopInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes an int id followed by the word string. For example, a table holding one such row is
    /// encoded as the array length, one true byte, four id bytes, then whatever WriteString emits
    /// for the word.
    /// </summary>
    static void Write_Chart_ForbiddenWordInfo(BinaryWriter w, Chart.ForbiddenWordInfo v) {
        w.Write(v.ForbiddednWordTable_Id);
        WriteString(w, v.Forbidden_Word);
    }

    /// <summary>
    /// Reads the id as four bytes and then the word through ReadString, the reverse of the writer's
    /// order.
    /// </summary>
    static Chart.ForbiddenWordInfo Read_Chart_ForbiddenWordInfo(BinaryReader r) {
        var v = new Chart.ForbiddenWordInfo();
        v.ForbiddednWordTable_Id = r.ReadInt32();
        v.Forbidden_Word = ReadString(r);
        return v;
    }

    /// <summary>
    /// Writes the forbidden word rows in the usual count, flag, body form.
    /// </summary>
    static void Write_Chart_ForbiddenWordTable(BinaryWriter w, Chart.ForbiddenWordTable v) {
        WriteArrayLength(w, v.rows);
        if (v.rows != null) {
            for (int i0 = 0; i0 < v.rows.Length; i0++) {
                w.Write(v.rows[i0] != null);
                if (v.rows[i0] != null) {
                    Write_Chart_ForbiddenWordInfo(w, v.rows[i0]);
                }
            }
        }
    }

    /// <summary>
    /// Reads the forbidden word rows; slots whose flag is false stay null in the result.
    /// </summary>
    static Chart.ForbiddenWordTable Read_Chart_ForbiddenWordTable(BinaryReader r) {
        var v = new Chart.ForbiddenWordTable();
        int rows_Len = ReadArrayLength(r);
        v.rows = rows_Len < 0 ? null : new Chart.ForbiddenWordInfo[rows_Len];
        for (int i0 = 0; i0 < rows_Len; i0++) {
            bool rows_has = r.ReadBoolean();
            v.rows[i0] = rows_has ? Read_Chart_ForbiddenWordInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes the id, the name string, the gacha type as an int, the level, the rate table id and
    /// Rate_Up. BinaryWriter stores a bool as a single byte.
    /// </summary>
    static void Write_Chart_GachaCatalogInfo(BinaryWriter w, Chart.GachaCatalogInfo v) {
        w.Write(v.GachaCatalog_Id);
        WriteString(w, v.Probability_Name);
        w.Write((int)v.Gacha_Type);
        w.Write(v.Gacha_Level);
        w.Write(v.GachaRateTable_Id);
        w.Write(v.Rate_Up);
    }

    /// <summary>
    /// Reads the six catalog fields. GachaRateTable_Id is read as a plain int, and nothing here
    /// checks that it matches a row of the rate table.
    /// </summary>
    static Chart.GachaCatalogInfo Read_Chart_GachaCatalogInfo(BinaryReader r) {
        var v = new Chart.GachaCatalogInfo();
        v.GachaCatalog_Id = r.ReadInt32();
        v.Probability_Name = ReadString(r);
        v.Gacha_Type = (Chart.GachaType)r.ReadInt32();
        v.Gacha_Level = r.ReadInt32();
        v.GachaRateTable_Id = r.ReadInt32();
        v.Rate_Up = r.ReadBoolean();
        return v;
    }

    /// <summary>
    /// Writes the catalog rows; an empty rows array writes only its length.
    /// </summary>
    static void Write_Chart_GachaCatalogTable(BinaryWriter w, Chart.GachaCatalogTable v) {
        WriteArrayLength(w, v.rows);
        if (v.rows != null) {
            for (int i0 = 0; i0 < v.rows.Length; i0++) {
                w.Write(v.rows[i0] != null);
                if (v.rows[i0] != null) {
                    Write_Chart_GachaCatalogInfo(w, v.rows[i0]);
                }
            }
        }
    }

    /// <summary>
    /// Reads the catalog rows, with a null slot for every false flag.
    /// </summary>
    static Chart.GachaCatalogTable Read_Chart_GachaCatalogTable(BinaryReader r) {
        var v = new Chart.GachaCatalogTable();
        int rows_Len = ReadArrayLength(r);
        v.rows = rows_Len < 0 ? null : new Chart.GachaCatalogInfo[rows_Len];
        for (int i0 = 0; i0 < rows_Len; i0++) {
            bool rows_has = r.ReadBoolean();
            v.rows[i0] = rows_has ? Read_Chart_GachaCatalogInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes six leading fields, the variable-length Tier_Percent array, six tier values and exp.
    /// Because the array sits in the middle, its length decides where Common begins. For example,
    /// with 3 tiers, 3 × 4 = 12 bytes of singles follow the length prefix before Common.
    /// </summary>
    static void Write_Chart_GachaRateInfo(BinaryWriter w, Chart.GachaRateInfo v) {
        w.Write(v.GachaRateTable_ID);
        w.Write((int)v.Gacha_Type);
        w.Write(v.Gacha_Level);
        // Gacha_Reward_Type is written as an int and cast back to Chart.GachaType by the reader,
        // the same enum Gacha_Type uses.
        w.Write((int)v.Gacha_Reward_Type);
        w.Write(v.Gacha_Reward_Id);
        w.Write(v.Gacha_Reward_Value);
        WriteArrayLength(w, v.Tier_Percent);
        // A null array skips this loop. Array elements carry no presence flags of their own,
        // unlike table rows.
        if (v.Tier_Percent != null) {
            for (int i0 = 0; i0 < v.Tier_Percent.Length; i0++) {
                w.Write(v.Tier_Percent[i0]);
            }
        }
        w.Write(v.Common);
        w.Write(v.Uncommon);
        w.Write(v.Rare);
        w.Write(v.Heroic);
        w.Write(v.Legendary);
        w.Write(v.Mythic);
        w.Write(v.exp);
    }

    /// <summary>
    /// Reads the rate row. Tier_Percent is rebuilt as a float array of the stored length, and a
    /// negative length leaves it null without consuming any element bytes before Common is read.
    /// </summary>
    static Chart.GachaRateInfo Read_Chart_GachaRateInfo(BinaryReader r) {
        var v = new Chart.GachaRateInfo();
        v.GachaRateTable_ID = r.ReadInt32();
        v.Gacha_Type = (Chart.GachaType)r.ReadInt32();
        v.Gacha_Level = r.ReadInt32();
        v.Gacha_Reward_Type = (Chart.GachaType)r.ReadInt32();
        v.Gacha_Reward_Id = r.ReadInt32();
        v.Gacha_Reward_Value = r.ReadDouble();
        int Tier_Percent_Len = ReadArrayLength(r);
        v.Tier_Percent = Tier_Percent_Len < 0 ? null : new float[Tier_Percent_Len];
        for (int i0 = 0; i0 < Tier_Percent_Len; i0++) {
            v.Tier_Percent[i0] = r.ReadSingle();
        }
        v.Common = r.ReadSingle();
        v.Uncommon = r.ReadSingle();
        v.Rare = r.ReadSingle();
        v.Heroic = r.ReadSingle();
        v.Legendary = r.ReadSingle();
        v.Mythic = r.ReadSingle();
        // exp is the only int after the six singles, so it must stay last in both methods.
        v.exp = r.ReadInt32();
        return v;
    }

    /// <summary>
    /// Writes the rate rows as a count followed by flagged bodies.
    /// </summary>
    static void Write_Chart_GachaRateTable(BinaryWriter w, Chart.GachaRateTable v) {
        WriteArrayLength(w, v.rows);
        if (v.rows != null) {
            for (int i0 = 0; i0 < v.rows.Length; i0++) {
                w.Write(v.rows[i0] != null);
                if (v.rows[i0] != null) {
                    Write_Chart_GachaRateInfo(w, v.rows[i0]);
                }
            }
        }
    }

    /// <summary>
    /// Reads the rate rows in stored order; the array index of each row matches its position in the
    /// stream.
    /// </summary>
    static Chart.GachaRateTable Read_Chart_GachaRateTable(BinaryReader r) {
        var v = new Chart.GachaRateTable();
        int rows_Len = ReadArrayLength(r);
        v.rows = rows_Len < 0 ? null : new Chart.GachaRateInfo[rows_Len];
        for (int i0 = 0; i0 < rows_Len; i0++) {
            bool rows_has = r.ReadBoolean();
            v.rows[i0] = rows_has ? Read_Chart_GachaRateInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes thirteen fields, with the two name strings just before Sort_Index. The reader takes
    /// Increase_Per_Traning and the three Stat_Count values as singles and the remaining numbers as
    /// ints.
    /// </summary>
    static void Write_Chart_GrowthLevelInfo(BinaryWriter w, Chart.GrowthLevelInfo v) {
        w.Write(v.StatGrow_Id);
        w.Write((int)v.Passive_Skill);
        w.Write(v.Increase_Per_Traning);
        w.Write(v.Max_Stat_Level_Count);
        w.Write((int)v.StatGrow_Price_Type);
        w.Write(v.Stat_Count_A);
        w.Write(v.Stat_Count_B);
        w.Write(v.Stat_Count_C);
        w.Write(v.Unlock_Stat_Id);
        w.Write(v.Unlock_Stat_Level);
        WriteString(w, v.StatName_Title);
        WriteString(w, v.StatName_Desc);
        w.Write(v.Sort_Index);
    }

    /// <summary>
    /// Reads the growth level row. Passive_Skill and StatGrow_Price_Type are cast from ints without
    /// validation.
    /// </summary>
    static Chart.GrowthLevelInfo Read_Chart_GrowthLevelInfo(BinaryReader r) {
        var v = new Chart.GrowthLevelInfo();
        v.StatGrow_Id = r.ReadInt32();
        v.Passive_Skill = (Chart.Stat)r.ReadInt32();
        v.Increase_Per_Traning = r.ReadSingle();
        v.Max_Stat_Level_Count = r.ReadInt32();
        v.StatGrow_Price_Type = (Chart.CostType)r.ReadInt32();
        v.Stat_Count_A = r.ReadSingle();
        v.Stat_Count_B = r.ReadSingle();
        v.Stat_Count_C = r.ReadSingle();
        v.Unlock_Stat_Id = r.ReadInt32();
        v.Unlock_Stat_Level = r.ReadInt32();
        v.StatName_Title = ReadString(r);
        v.StatName_Desc = ReadString(r);
        v.Sort_Index = r.ReadInt32();
        return v;
    }

    /// <summary>
    /// Writes the growth level rows as a count followed by flagged bodies.
    /// </summary>
    static void Write_Chart_GrowthLevelTable(BinaryWriter w, Chart.GrowthLevelTable v) {
        WriteArrayLength(w, v.rows);
        if (v.rows != null) {
            for (int i0 = 0; i0 < v.rows.Length; i0++) {
                w.Write(v.rows[i0] != null);
                if (v.rows[i0] != null) {
                    Write_Chart_GrowthLevelInfo(w, v.rows[i0]);
                }
            }
        }
    }

    /// <summary>
    /// Reads the growth level rows; a false flag leaves that slot null.
    /// </summary>
    static Chart.GrowthLevelTable Read_Chart_GrowthLevelTable(BinaryReader r) {
        var v = new Chart.GrowthLevelTable();
        int rows_Len = ReadArrayLength(r);
        v.rows = rows_Len < 0 ? null : new Chart.GrowthLevelInfo[rows_Len];
        for (int i0 = 0; i0 < rows_Len; i0++) {
            bool rows_has = r.ReadBoolean();
            v.rows[i0] = rows_has ? Read_Chart_GrowthLevelInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes two separate float arrays with Data_Round between them. Each array carries its own
    /// length, so the codec neither requires nor checks that Possesion_Value and
    /// Possesion_Value_Percent have the same length.
    /// </summary>
    static void Write_Chart_GrowthOptionInfo(BinaryWriter w, Chart.GrowthOptionInfo v) {
        w.Write(v.JobPossesionGacha_Id);
        w.Write((int)v.PossesionList);
        w.Write(v.Possesion_Percent);
        WriteArrayLength(w, v.Possesion_Value);
        if (v.Possesion_Value != null) {
            for (int i0 = 0; i0 < v.Possesion_Value.Length; i0++) {
                w.Write(v.Possesion_Value[i0]);
            }
        }
        // Data_Round is written between the two arrays, so the reader has to finish the first
        // array before it can reach this int.
        w.Write(v.Data_Round);
        WriteArrayLength(w, v.Possesion_Value_Percent);
        if (v.Possesion_Value_Percent != null) {
            for (int i0 = 0; i0 < v.Possesion_Value_Percent.Length; i0++) {
                w.Write(v.Possesion_Value_Percent[i0]);
            }
        }
    }

    /// <summary>
    /// Reads the option row. For example, lengths 2 and 3 consume two singles after the first
    /// length, then the Data_Round int, then three singles after the second length. A negative
    /// length makes just that array null.
    /// </summary>
    static Chart.GrowthOptionInfo Read_Chart_GrowthOptionInfo(BinaryReader r) {
        var v = new Chart.GrowthOptionInfo();
        v.JobPossesionGacha_Id = r.ReadInt32();
        v.PossesionList = (Chart.Stat)r.ReadInt32();
        v.Possesion_Percent = r.ReadSingle();
        int Possesion_Value_Len = ReadArrayLength(r);
        v.Possesion_Value = Possesion_Value_Len < 0 ? null : new float[Possesion_Value_Len];
        for (int i0 = 0; i0 < Possesion_Value_Len; i0++) {
            v.Possesion_Value[i0] = r.ReadSingle();
        }
        v.Data_Round = r.ReadInt32();
        int Possesion_Value_Percent_Len = ReadArrayLength(r);
        v.Possesion_Value_Percent = Possesion_Value_Percent_Len < 0 ? null : new float[Possesion_Value_Percent_Len];
        for (int i0 = 0; i0 < Possesion_Value_Percent_Len; i0++) {
            v.Possesion_Value_Percent[i0] = r.ReadSingle();
        }
        return v;
    }

    /// <summary>
    /// Writes the option rows as a count followed by flagged bodies.
    /// </summary>
    static void Write_Chart_GrowthOptionTable(BinaryWriter w, Chart.GrowthOptionTable v) {
        WriteArrayLength(w, v.rows);
        if (v.rows != null) {
            for (int i0 = 0; i0 < v.rows.Length; i0++) {
                w.Write(v.rows[i0] != null);
                if (v.rows[i0] != null) {
                    Write_Chart_GrowthOptionInfo(w, v.rows[i0]);
                }
            }
        }
    }

    /// <summary>
    /// Reads the option rows; each present row reads its two arrays in turn.
    /// </summary>
    static Chart.GrowthOptionTable Read_Chart_GrowthOptionTable(BinaryReader r) {
        var v = new Chart.GrowthOptionTable();
        int rows_Len = ReadArrayLength(r);
        v.rows = rows_Len < 0 ? null : new Chart.GrowthOptionInfo[rows_Len];
        for (int i0 = 0; i0 < rows_Len; i0++) {
            bool rows_has = r.ReadBoolean();
            v.rows[i0] = rows_has ? Read_Chart_GrowthOptionInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes thirteen fields. The strings Treasure_Name and Res_Image sit between
    /// Decrease_Percent_Min and Sort_Index, and three more ints follow them.
    /// </summary>
    static void Write_Chart_GrowthRuneInfo(BinaryWriter w, Chart.GrowthRuneInfo v) {
        w.Write(v.TreasureTable_Id);
        w.Write((int)v.Passive_Skill);
        w.Write(v.Increase_Per_Treasure);
        w.Write(v.Treasure_Max_Level);
        w.Write(v.Decrease_Percent);
        w.Write(v.Decrease_Percent_Level_Count);
        w.Write(v.Decrease_Percent_Min);
        WriteString(w, v.Treasure_Name);
        WriteString(w, v.Res_Image);
        w.Write(v.Sort_Index);
        w.Write(v.Unlock_Treasure_Id);
        w.Write(v.Unlock_Treasure_Level);
        w.Write(v.TreasureTable_Price_Id);
    }

    /// <summary>
    /// Reads the rune row. Decrease_Percent is read as a single but Decrease_Percent_Min as an int,
    /// so the two related fields use different encodings and must not be swapped.
    /// </summary>
    static Chart.GrowthRuneInfo Read_Chart_GrowthRuneInfo(BinaryReader r) {
        var v = new Chart.GrowthRuneInfo();
        v.TreasureTable_Id = r.ReadInt32();
        v.Passive_Skill = (Chart.Stat)r.ReadInt32();
        v.Increase_Per_Treasure = r.ReadSingle();
        v.Treasure_Max_Level = r.ReadInt32();
        v.Decrease_Percent = r.ReadSingle();
        v.Decrease_Percent_Level_Count = r.ReadInt32();
        v.Decrease_Percent_Min = r.ReadInt32();
        v.Treasure_Name = ReadString(r);
        v.Res_Image = ReadString(r);
        v.Sort_Index = r.ReadInt32();
        v.Unlock_Treasure_Id = r.ReadInt32();
        v.Unlock_Treasure_Level = r.ReadInt32();
        v.TreasureTable_Price_Id = r.ReadInt32();
        return v;
    }

    /// <summary>
    /// Writes the rune rows as a count followed by flagged bodies.
    /// </summary>
    static void Write_Chart_GrowthRuneTable(BinaryWriter w, Chart.GrowthRuneTable v) {
        WriteArrayLength(w, v.rows);
        if (v.rows != null) {
            for (int i0 = 0; i0 < v.rows.Length; i0++) {
                w.Write(v.rows[i0] != null);
                if (v.rows[i0] != null) {
                    Write_Chart_GrowthRuneInfo(w, v.rows[i0]);
                }
            }
        }
    }

    /// <summary>
    /// Reads the rune rows, leaving null slots where the flag is false.
    /// </summary>
    static Chart.GrowthRuneTable Read_Chart_GrowthRuneTable(BinaryReader r) {
        var v = new Chart.GrowthRuneTable();
        int rows_Len = ReadArrayLength(r);
        v.rows = rows_Len < 0 ? null : new Chart.GrowthRuneInfo[rows_Len];
        for (int i0 = 0; i0 < rows_Len; i0++) {
            bool rows_has = r.ReadBoolean();
            v.rows[i0] = rows_has ? Read_Chart_GrowthRuneInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes the id, Passive_Skill as an int and Increase_Per_Traning, then the
    /// Max_Stat_Level_Step int array, then five more fields. The reader takes StatGrow_Price_Value
    /// as a four-byte int.
    /// </summary>
    static void Write_Chart_GrowthUpgradeInfo(BinaryWriter w, Chart.GrowthUpgradeInfo v) {
        w.Write(v.LevelStatGrow_Id);
        w.Write((int)v.Passive_Skill);
        w.Write(v.Increase_Per_Traning);
        WriteArrayLength(w, v.Max_Stat_Level_Step);
        if (v.Max_Stat_Level_Step != null) {
            for (int i0 = 0; i0 < v.Max_Stat_Level_Step.Length; i0++) {
                w.Write(v.Max_Stat_Level_Step[i0]);
            }
        }
        w.Write((int)v.StatGrow_Price_Type);
        w.Write(v.StatGrow_Price_Value);
        w.Write(v.Unlock_Stat_Id);
        w.Write(v.Unlock_Stat_Level);
        w.Write(v.Sort_Index);
    }

    /// <summary>
    /// Reads the upgrade row. Max_Stat_Level_Step is an int array of the stored length, null when
    /// that length is negative.
    /// </summary>
    static Chart.GrowthUpgradeInfo Read_Chart_GrowthUpgradeInfo(BinaryReader r) {
        var v = new Chart.GrowthUpgradeInfo();
        v.LevelStatGrow_Id = r.ReadInt32();
        v.Passive_Skill = (Chart.Stat)r.ReadInt32();
        v.Increase_Per_Traning = r.ReadSingle();
        int Max_Stat_Level_Step_Len = ReadArrayLength(r);
        v.Max_Stat_Level_Step = Max_Stat_Level_Step_Len < 0 ? null : new int[Max_Stat_Level_Step_Len];
        for (int i0 = 0; i0 < Max_Stat_Level_Step_Len; i0++) {
            v.Max_Stat_Level_Step[i0] = r.ReadInt32();
        }
        v.StatGrow_Price_Type = (Chart.CostType)r.ReadInt32();
        v.StatGrow_Price_Value = r.ReadInt32();
        v.Unlock_Stat_Id = r.ReadInt32();
        v.Unlock_Stat_Level = r.ReadInt32();
        v.Sort_Index = r.ReadInt32();
        return v;
    }

    /// <summary>
    /// Writes the upgrade rows as a count followed by flagged bodies.
    /// </summary>
    static void Write_Chart_GrowthUpgradeTable(BinaryWriter w, Chart.GrowthUpgradeTable v) {
        WriteArrayLength(w, v.rows);
        if (v.rows != null) {
            for (int i0 = 0; i0 < v.rows.Length; i0++) {
                w.Write(v.rows[i0] != null);
                if (v.rows[i0] != null) {
                    Write_Chart_GrowthUpgradeInfo(w, v.rows[i0]);
                }
            }
        }
    }

    /// <summary>
    /// Reads the upgrade rows; the array length equals the stored count even when some slots are
    /// null.
    /// </summary>
    static Chart.GrowthUpgradeTable Read_Chart_GrowthUpgradeTable(BinaryReader r) {
        var v = new Chart.GrowthUpgradeTable();
        int rows_Len = ReadArrayLength(r);
        v.rows = rows_Len < 0 ? null : new Chart.GrowthUpgradeInfo[rows_Len];
        for (int i0 = 0; i0 < rows_Len; i0++) {
            bool rows_has = r.ReadBoolean();
            v.rows[i0] = rows_has ? Read_Chart_GrowthUpgradeInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes twelve fields. Count_Check is a one-byte bool in the middle, and Reward_Type and
    /// Reward_Stat are two separate enum ints written back to back.
    /// </summary>
    static void Write_Chart_GuideMissionInfo(BinaryWriter w, Chart.GuideMissionInfo v) {
        w.Write(v.GuideMission_Id);
        w.Write(v.Step);
        w.Write((int)v.Mission_Type);
        w.Write(v.Mission_Id);
        w.Write(v.Mission_Value);
        w.Write(v.Count_Check);
        w.Write((int)v.Reward_Type);
        w.Write((int)v.Reward_Stat);
        w.Write(v.Reward_Value);
        w.Write((int)v.Mission_Completion_Type);
        WriteString(w, v.Mission_Desc);
        w.Write(v.Sort_Index);
    }

    /// <summary>
    /// Reads the guide mission row. Mission_Value and Reward_Value are doubles, and the four enum
    /// casts accept any int without checking.
    /// </summary>
    static Chart.GuideMissionInfo Read_Chart_GuideMissionInfo(BinaryReader r) {
        var v = new Chart.GuideMissionInfo();
        v.GuideMission_Id = r.ReadInt32();
        v.Step = r.ReadInt32();
        v.Mission_Type = (Chart.MissionType)r.ReadInt32();
        v.Mission_Id = r.ReadInt32();
        v.Mission_Value = r.ReadDouble();
        v.Count_Check = r.ReadBoolean();
        v.Reward_Type = (Chart.CostType)r.ReadInt32();
        v.Reward_Stat = (Chart.Stat)r.ReadInt32();
        v.Reward_Value = r.ReadDouble();
        v.Mission_Completion_Type = (Chart.GuideMissionCompletionType)r.ReadInt32();
        v.Mission_Desc = ReadString(r);
        v.Sort_Index = r.ReadInt32();
        return v;
    }

    /// <summary>
    /// Writes the guide mission rows as a count followed by flagged bodies.
    /// </summary>
    static void Write_Chart_GuideMissionTable(BinaryWriter w, Chart.GuideMissionTable v) {
        WriteArrayLength(w, v.rows);
        if (v.rows != null) {
            for (int i0 = 0; i0 < v.rows.Length; i0++) {
                w.Write(v.rows[i0] != null);
                if (v.rows[i0] != null) {
                    Write_Chart_GuideMissionInfo(w, v.rows[i0]);
                }
            }
        }
    }

    /// <summary>
    /// Reads the guide mission rows in stored order, keeping null slots.
    /// </summary>
    static Chart.GuideMissionTable Read_Chart_GuideMissionTable(BinaryReader r) {
        var v = new Chart.GuideMissionTable();
        int rows_Len = ReadArrayLength(r);
        v.rows = rows_Len < 0 ? null : new Chart.GuideMissionInfo[rows_Len];
        for (int i0 = 0; i0 < rows_Len; i0++) {
            bool rows_has = r.ReadBoolean();
            v.rows[i0] = rows_has ? Read_Chart_GuideMissionInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes nine fields with no strings or arrays. The reader consumes exactly 36 bytes per
    /// present row: six ints and three singles of four bytes each.
    /// </summary>
    static void Write_Chart_HighLevelInfo(BinaryWriter w, Chart.HighLevelInfo v) {
        w.Write(v.HighStatGrowTable_Id);
        w.Write((int)v.Passive_Skill);
        w.Write(v.Increase_Per_Traning);
        w.Write(v.Max_Stat_Level_Count);
        w.Write((int)v.Upgrade_Price_Type);
        w.Write(v.Upgrade_Price_Value);
        w.Write(v.Upgrade_Price_Rate);
        w.Write(v.Unlock_Stat_Id);
        w.Write(v.Unlock_Stat_Level);
    }

    /// <summary>
    /// Reads the high level row. Upgrade_Price_Value and Upgrade_Price_Rate are singles, unlike the
    /// int price value of the upgrade row.
    /// </summary>
    static Chart.HighLevelInfo Read_Chart_HighLevelInfo(BinaryReader r) {
        var v = new Chart.HighLevelInfo();
        v.HighStatGrowTable_Id = r.ReadInt32();
        v.Passive_Skill = (Chart.Stat)r.ReadInt32();
        v.Increase_Per_Traning = r.ReadSingle();
        v.Max_Stat_Level_Count = r.ReadInt32();
        v.Upgrade_Price_Type = (Chart.CostType)r.ReadInt32();
        v.Upgrade_Price_Value = r.ReadSingle();
        v.Upgrade_Price_Rate = r.ReadSingle();
        v.Unlock_Stat_Id = r.ReadInt32();
        v.Unlock_Stat_Level = r.ReadInt32();
        return v;
    }

    /// <summary>
    /// Writes the high level rows. For example, ten present rows take the length prefix plus 10 ×
    /// (1 flag byte + 36) = 370 bytes.
    /// </summary>
    static void Write_Chart_HighLevelTable(BinaryWriter w, Chart.HighLevelTable v) {
        WriteArrayLength(w, v.rows);
        if (v.rows != null) {
            for (int i0 = 0; i0 < v.rows.Length; i0++) {
                w.Write(v.rows[i0] != null);
                if (v.rows[i0] != null) {
                    Write_Chart_HighLevelInfo(w, v.rows[i0]);
                }
            }
        }
    }

    /// <summary>
    /// Reads the high level rows; a false flag leaves that slot null.
    /// </summary>
    static Chart.HighLevelTable Read_Chart_HighLevelTable(BinaryReader r) {
        var v = new Chart.HighLevelTable();
        int rows_Len = ReadArrayLength(r);
        v.rows = rows_Len < 0 ? null : new Chart.HighLevelInfo[rows_Len];
        for (int i0 = 0; i0 < rows_Len; i0++) {
            bool rows_has = r.ReadBoolean();
            v.rows[i0] = rows_has ? Read_Chart_HighLevelInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Writes the id, three strings for the day and start and end times, then the coin type and
    /// coin value arrays. The strings are stored as they are, with no date or time parsing. Each
    /// array has its own length, so nothing here keeps the two the same size.
    /// </summary>
    static void Write_Chart_HottimeInfo(BinaryWriter w, Chart.HottimeInfo v) {
        w.Write(v.HotTimeTable_ID);
        WriteString(w, v.Event_Day);
        WriteString(w, v.Event_Time_Start);
        WriteString(w, v.Event_Time_End);
        WriteArrayLength(w, v.Event_Coin_Type);
        if (v.Event_Coin_Type != null) {
            for (int i0 = 0; i0 < v.Event_Coin_Type.Length; i0++) {
                // Each CostType element is cast to int, giving four bytes per entry that the
                // reader turns back into Chart.CostType.
                w.Write((int)v.Event_Coin_Type[i0]);
            }
        }
        WriteArrayLength(w, v.Event_Coin_Value);
        if (v.Event_Coin_Value != null) {
            for (int i0 = 0; i0 < v.Event_Coin_Value.Length; i0++) {
                w.Write(v.Event_Coin_Value[i0]);
            }
        }
    }

    /// <summary>
    /// Reads the hottime row. For example, two coin types and two values read a length and two enum
    /// ints, then a second length and two singles. A negative length for either array leaves only
    /// that array null.
    /// </summary>
    static Chart.HottimeInfo Read_Chart_HottimeInfo(BinaryReader r) {
        var v = new Chart.HottimeInfo();
        v.HotTimeTable_ID = r.ReadInt32();
        v.Event_Day = ReadString(r);
        v.Event_Time_Start = ReadString(r);
        v.Event_Time_End = ReadString(r);
        int Event_Coin_Type_Len = ReadArrayLength(r);
        v.Event_Coin_Type = Event_Coin_Type_Len < 0 ? null : new Chart.CostType[Event_Coin_Type_Len];
        for (int i0 = 0; i0 < Event_Coin_Type_Len; i0++) {
            v.Event_Coin_Type[i0] = (Chart.CostType)r.ReadInt32();
        }
        int Event_Coin_Value_Len = ReadArrayLength(r);
        v.Event_Coin_Value = Event_Coin_Value_Len < 0 ? null : new float[Event_Coin_Value_Len];
        for (int i0 = 0; i0 < Event_Coin_Value_Len; i0++) {
            v.Event_Coin_Value[i0] = r.ReadSingle();
        }
        return v;
    }

    /// <summary>
    /// Writes the hottime rows as a count followed by flagged bodies.
    /// </summary>
    static void Write_Chart_HottimeTable(BinaryWriter w, Chart.HottimeTable v) {
        WriteArrayLength(w, v.rows);
        if (v.rows != null) {
            for (int i0 = 0; i0 < v.rows.Length; i0++) {
                w.Write(v.rows[i0] != null);
                if (v.rows[i0] != null) {
                    Write_Chart_HottimeInfo(w, v.rows[i0]);
                }
            }
        }
    }

    /// <summary>
    /// Reads the hottime rows and returns a new table whose rows array has the stored length.
    /// </summary>
    static Chart.HottimeTable Read_Chart_HottimeTable(BinaryReader r) {
        var v = new Chart.HottimeTable();
        int rows_Len = ReadArrayLength(r);
        v.rows = rows_Len < 0 ? null : new Chart.HottimeInfo[rows_Len];
        for (int i0 = 0; i0 < rows_Len; i0++) {
            bool rows_has = r.ReadBoolean();
            v.rows[i0] = rows_has ? Read_Chart_HottimeInfo(r) : null;
        }
        return v;
    }

}
