/*
 * Declares a list of KnightPartsPotenInfo chart rows with no members of its own.
 */
using static Chart;

public class KnightPartsPotenRateList : CustomList<Chart.KnightPartsPotenInfo>
{
}
