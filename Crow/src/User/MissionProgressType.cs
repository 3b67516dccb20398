/*
 * Lists mission progress states; None is the default zero value.
 */
namespace User
{
    public enum MissionProgressType
    {
        None,
        Complete,
        Received,
        Failed
    }
}
