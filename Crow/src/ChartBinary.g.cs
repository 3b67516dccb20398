using System.IO;

public static partial class ChartBinaryCodec
{
    public interface ICodec { void Write(BinaryWriter w, object table); object Read(BinaryReader r); }

    private sealed class Codec_Chart_StringArrayTable : ICodec
    {
        public void Write(BinaryWriter w, object table) { Write_Chart_StringArrayTable(w, (Chart.StringArrayTable)table); }
        public object Read(BinaryReader r) { return Read_Chart_StringArrayTable(r); }
    }
    private sealed class Codec_Chart_StringTable : ICodec
    {
        public void Write(BinaryWriter w, object table) { Write_Chart_StringTable(w, (Chart.StringTable)table); }
        public object Read(BinaryReader r) { return Read_Chart_StringTable(r); }
    }
    private sealed class Codec_Chart_SurpriseBoxTable : ICodec
    {
        public void Write(BinaryWriter w, object table) { Write_Chart_SurpriseBoxTable(w, (Chart.SurpriseBoxTable)table); }
        public object Read(BinaryReader r) { return Read_Chart_SurpriseBoxTable(r); }
    }
    private sealed class Codec_Chart_TimeZoneTable : ICodec
    {
        public void Write(BinaryWriter w, object table) { Write_Chart_TimeZoneTable(w, (Chart.TimeZoneTable)table); }
        public object Read(BinaryReader r) { return Read_Chart_TimeZoneTable(r); }
    }
    private sealed class Codec_Chart_TutorialTable : ICodec
    {
        public void Write(BinaryWriter w, object table) { Write_Chart_TutorialTable(w, (Chart.TutorialTable)table); }
        public object Read(BinaryReader r) { return Read_Chart_TutorialTable(r); }
    }
    private sealed class Codec_Chart_WeaponTable : ICodec
    {
        public void Write(BinaryWriter w, object table) { Write_Chart_WeaponTable(w, (Chart.WeaponTable)table); }
        public object Read(BinaryReader r) { return Read_Chart_WeaponTable(r); }
    }
}
