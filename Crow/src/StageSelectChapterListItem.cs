/*
 * Labels a chapter row with "Chapter " followed by the chapter number passed through ToRoman.
 */
using UnityEngine;
using UnityEngine.UI;

public class StageSelectChapterListItem : ListItem<StageSelectChapterList.Data>
{
    [SerializeField]
    private Text chapterText;

    public override void SetData(StageSelectChapterList.Data data)
    {
        base.SetData(data);
        chapterText.text = "Chapter " + data.chapter.ToRoman();
    }
}
