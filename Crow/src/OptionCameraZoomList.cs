/*
 * List of camera zoom choices, each holding a single integer zoom.
 */
using UnityEngine;

public class OptionCameraZoomList : CustomList<OptionCameraZoomList.Data>
{
    public class Data
    {
        public int zoom;
    }
}
