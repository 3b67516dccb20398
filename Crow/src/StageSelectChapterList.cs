
/// <summary>
/// List model whose rows carry only a chapter number.
/// </summary>
public class StageSelectChapterList : CustomList<StageSelectChapterList.Data>
{
    public class Data
    {
        public int chapter;
    }
}
