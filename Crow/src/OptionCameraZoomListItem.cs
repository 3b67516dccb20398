/*
 * Shows one camera zoom choice, writing the same zoom number into both of its text fields.
 */
using UnityEngine;
using UnityEngine.UI;

public class OptionCameraZoomListItem : ListItem<OptionCameraZoomList.Data>
{
    [SerializeField]
    private Text zoomText1;
    [SerializeField]
    private Text zoomText2;

    public override void SetData(OptionCameraZoomList.Data data)
    {
        base.SetData(data);

        zoomText1.text = data.zoom.ToString();
        zoomText2.text = data.zoom.ToString();
    }
}
