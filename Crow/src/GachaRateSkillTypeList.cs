/*
 * Declares a list type whose entries are GachaRateSkillTypeList.Data objects carrying no fields.
 */
using static Chart;

public class GachaRateSkillTypeList : CustomList<GachaRateSkillTypeList.Data>
{
    public class Data
    {
        
    }
}
