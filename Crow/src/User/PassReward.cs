namespace User
{
    /// <summary>
    /// Claim flags of one pass type, one entry per pass step: the free track, the ad track and the
    /// two bought tracks. All start unclaimed.
    /// </summary>
    public class PassReward
    {
        public bool[] free;
        public bool[] ads;
        public bool[] purchase;
        public bool[] purchase2;

        public PassReward(int count)
        {
            free = count.CreateInitializedBoolArray(false);
            ads = count.CreateInitializedBoolArray(false);
            purchase = count.CreateInitializedBoolArray(false);
            purchase2 = count.CreateInitializedBoolArray(false);
        }
    }
}
